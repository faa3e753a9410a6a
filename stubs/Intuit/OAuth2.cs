// Stand-in for Intuit's SDK and the QuickBooks company: the OAuth 2 client and Intuit's sign-in server (consent implied).
namespace Intuit.Ipp.OAuth2PlatformClient;

public enum OidcScopes { Accounting }

public enum ResponseErrorType { None, Protocol, Http, Exception, PolicyViolation }

public class TokenResponse
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public long RefreshTokenExpiresIn { get; set; }
    public string Error { get; set; }
    public string ErrorDescription { get; set; }
    public ResponseErrorType ErrorType { get; set; }
}

public class OAuth2Client
{
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _redirectUri;
    private readonly string _environment;

    public OAuth2Client(string clientId, string clientSecret, string redirectUri, string environment)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _redirectUri = redirectUri;
        _environment = environment;
    }

    /// <summary>Signs in at once and returns the redirect URI carrying a fresh one-time code, the realmId and state.</summary>
    public string GetAuthorizationURL(List<OidcScopes> scopes)
    {
        if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
            throw new ArgumentException("invalid_client: client id and client secret are required.");
        if (string.IsNullOrWhiteSpace(_redirectUri))
            throw new ArgumentException("invalid_request: redirect uri is required.");
        if (scopes == null || !scopes.Contains(OidcScopes.Accounting))
            throw new ArgumentException("invalid_scope: the accounting scope is required.");

        var (code, realmId) = Intuit.Ipp.QboCompany.IssueCode(_clientId, _redirectUri, _environment);
        var state = Guid.NewGuid().ToString("N");
        return _redirectUri + (_redirectUri.Contains('?') ? "&" : "?") +
            $"code={Uri.EscapeDataString(code)}&realmId={Uri.EscapeDataString(realmId)}&state={state}";
    }

    /// <summary>Trades a live authorization code for an access and a refresh token.</summary>
    public Task<TokenResponse> GetBearerTokenAsync(string code)
    {
        return Task.FromResult(Answer(() => Intuit.Ipp.QboCompany.RedeemCode(_clientId, _redirectUri, code)));
    }

    /// <summary>Trades a known refresh token for a new access token and refresh token.</summary>
    public Task<TokenResponse> RefreshTokenAsync(string refreshToken)
    {
        return Task.FromResult(Answer(() => Intuit.Ipp.QboCompany.Refresh(_clientId, refreshToken)));
    }

    private TokenResponse Answer(Func<TokenResponse> grant)
    {
        if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
            return new TokenResponse { Error = "invalid_client", ErrorDescription = "Client authentication failed", ErrorType = ResponseErrorType.Protocol };

        return grant() ?? new TokenResponse { Error = "invalid_grant", ErrorDescription = "Incorrect or invalid grant", ErrorType = ResponseErrorType.Protocol };
    }
}
