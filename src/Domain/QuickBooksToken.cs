namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>
/// OAuth token pair that can be persisted in the scoped runtime state.
/// </summary>
public class QuickBooksToken
{
    /// <summary>Gets or sets the OAuth access token returned by Intuit.</summary>
    public string AccessToken { get; set; }
    /// <summary>Gets or sets the refresh token returned by Intuit.</summary>
    public string RefreshToken { get; set; }
    /// <summary>Gets or sets the bounded OAuth failure message shown after a failed callback.</summary>
    public string ErrorMessage { get; set; }
}
