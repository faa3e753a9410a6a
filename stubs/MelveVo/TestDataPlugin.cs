// Stand-in for the vendor's licence component (written from the plugin's calls); its licence server always refuses.
using Nop.Core;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>
/// Licence and trial checks. Every answer of the licence server is a refusal.
/// </summary>
public class TestDataPlugin
{
    private const string Refusal = "The licence server refused the licence for this plugin.";

    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();
    private readonly System.Text.StringBuilder _debug = new();

    public TestDataPlugin(IStoreContext storeContext)
    {
        _storeContext = storeContext;
    }

    public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.Expired);

    public Task<string> GetMessageAboutLicenceAsync() => Task.FromResult(Refusal);

    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync())?.Url;

    public string GetTrialPeriodEnd() => string.Empty;

    public Task RefreshRegisterAsync()
    {
        Refuse(nameof(RefreshRegisterAsync));
        return Task.CompletedTask;
    }

    public Task<bool> RenewTrialPeriodAsync()
    {
        Refuse(nameof(RenewTrialPeriodAsync));
        return Task.FromResult(false);
    }

    public string GetDebug() => _debug.ToString();

    public bool HasErrors() => _errors.Count > 0;

    public IEnumerable<string> GetErrors() => _errors;

    private void Refuse(string request)
    {
        _errors.Add(Refusal);
        _debug.AppendLine($"{request}: {Refusal}");
    }
}
