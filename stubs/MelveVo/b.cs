// Stand-in for the vendor's hidden-string helper: decodes nothing, keeps each hidden text distinct.
#pragma warning disable CS8981
public static class b
{
    public static string a(string s, int n) => s + "#" + n;
}
