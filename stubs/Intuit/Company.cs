// Stand-in for Intuit's SDK and the QuickBooks company: the companies (per realm, in memory), tokens and company rules.
using System.Security.Cryptography;
using System.Text;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Intuit.Ipp;

/// <summary>Process-wide state of the QuickBooks Online stand-in: companies, codes and tokens.</summary>
internal static class QboCompany
{
    private const long AccessTokenSeconds = 3600, RefreshTokenSeconds = 8726400, CodeSeconds = 300;

    private sealed class Grant
    {
        public string ClientId, RedirectUri, RealmId;
        public DateTime ExpiresUtc;
    }

    private sealed class Realm
    {
        public readonly List<IntuitEntity> Entities = new();
        public int NextId = 1;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Realm> Realms = new();
    private static readonly Dictionary<string, Grant> Codes = new();
    private static readonly Dictionary<string, Grant> RefreshTokens = new();
    private static readonly Dictionary<string, Grant> AccessTokens = new();

    private static readonly JsonSerializerSettings CopySettings = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        FloatParseHandling = FloatParseHandling.Decimal,
        ContractResolver = new DefaultContractResolver { IgnoreIsSpecifiedMembers = true }
    };

    #region Sign-in

    public static (string code, string realmId) IssueCode(string clientId, string redirectUri, string environment)
    {
        var realmId = RealmIdFor(clientId, environment);
        var code = "AB11" + NewSecret();
        lock (Gate)
            Codes[code] = new Grant { ClientId = clientId, RedirectUri = redirectUri, RealmId = realmId, ExpiresUtc = DateTime.UtcNow.AddSeconds(CodeSeconds) };
        return (code, realmId);
    }

    public static TokenResponse RedeemCode(string clientId, string redirectUri, string code)
    {
        lock (Gate)
        {
            if (code == null || !Codes.Remove(code, out var grant) || grant.ClientId != clientId
                || grant.RedirectUri != redirectUri || grant.ExpiresUtc < DateTime.UtcNow)
                return null;

            if (!Realms.ContainsKey(grant.RealmId))
                Realms[grant.RealmId] = Seed();
            return IssueTokens(clientId, grant.RealmId);
        }
    }

    public static TokenResponse Refresh(string clientId, string refreshToken)
    {
        lock (Gate)
        {
            // a refresh answers a new refresh token; the old one stays valid until it expires
            if (refreshToken == null || !RefreshTokens.TryGetValue(refreshToken, out var grant)
                || grant.ClientId != clientId || grant.ExpiresUtc < DateTime.UtcNow)
                return null;
            return IssueTokens(clientId, grant.RealmId);
        }
    }

    private static TokenResponse IssueTokens(string clientId, string realmId)
    {
        var response = new TokenResponse
        {
            AccessToken = "eyJ" + NewSecret() + NewSecret(),
            RefreshToken = "RT1-" + NewSecret(),
            RefreshTokenExpiresIn = RefreshTokenSeconds,
            ErrorType = ResponseErrorType.None
        };
        AccessTokens[response.AccessToken] = new Grant { ClientId = clientId, RealmId = realmId, ExpiresUtc = DateTime.UtcNow.AddSeconds(AccessTokenSeconds) };
        RefreshTokens[response.RefreshToken] = new Grant { ClientId = clientId, RealmId = realmId, ExpiresUtc = DateTime.UtcNow.AddSeconds(RefreshTokenSeconds) };
        return response;
    }

    private static string RealmIdFor(string clientId, string environment)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(clientId + "|" + environment));
        return "9130" + (BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12");
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    #endregion

    #region Company

    public static void CheckToken(ServiceContext context)
    {
        lock (Gate)
            Authorize(context);
    }

    /// <summary>Copies of the realm's entities of one type, in the order they were created.</summary>
    public static List<IntuitEntity> Rows(ServiceContext context, Type entityType)
    {
        lock (Gate)
            return Authorize(context).Entities.Where(e => e.GetType() == entityType).Select(Copy).ToList();
    }

    public static T Add<T>(ServiceContext context, T entity) where T : IEntity
    {
        lock (Gate)
        {
            var realm = Authorize(context);
            if (entity is not IntuitEntity source)
                throw Fault(400, "ValidationException", "Request has invalid or unsupported property", "2010", "An entity is required.");

            var added = Copy(source);
            switch (added)
            {
                // Only other customers are checked for a clashing DisplayName, although the
                // message, as in QuickBooks, names vendors and employees too.
                case Customer customer when Find<Customer>(realm, c => SameName(c.DisplayName, customer.DisplayName)) != null:
                    throw DuplicateName("Another customer, vendor or employee is already using this name.");
                case Item item when Find<Item>(realm, i => SameName(i.Name, item.Name)) != null:
                    throw DuplicateName("Another product or service is already using this name.");
                case Payment payment:
                    ApplyPayment(realm, payment);
                    break;
                case SalesTransaction document:
                    CheckItemRefs(realm, document.Line);
                    break;
            }

            added.Id = (realm.NextId++).ToString();
            added.SyncToken = "0";
            realm.Entities.Add(added);
            return (T)(object)Copy(added);
        }
    }

    // every line linked to an invoice lowers that invoice's Balance by the line's Amount
    private static void ApplyPayment(Realm realm, Payment payment)
    {
        var links = (payment.Line ?? Array.Empty<Line>())
            .SelectMany(l => (l?.LinkedTxn ?? Array.Empty<LinkedTxn>()).Where(t => string.Equals(t?.TxnType, "Invoice", StringComparison.OrdinalIgnoreCase))
                .Select(t => (line: l, invoice: Find<Invoice>(realm, i => i.Id == t.TxnId), t.TxnId)))
            .ToList();

        var missing = links.FirstOrDefault(l => l.invoice == null);
        if (missing.line != null)
            throw Fault(400, "ValidationException", "Invalid Reference Id", "2500", $"Invalid Reference Id : Invoice {missing.TxnId} does not exist.");

        foreach (var (line, invoice, _) in links)
        {
            invoice.Balance -= line.Amount;
            invoice.BalanceSpecified = true;
            invoice.SyncToken = (int.Parse(invoice.SyncToken ?? "0") + 1).ToString();
        }
    }

    // every item line names an item of the company, or the company's shipping item
    private static void CheckItemRefs(Realm realm, Line[] lines)
    {
        foreach (var line in lines ?? Array.Empty<Line>())
        {
            if (line?.AnyIntuitObject is GroupLineDetail group)
                CheckItemRefs(realm, group.Line);
            else if (line?.AnyIntuitObject is SalesItemLineDetail { ItemRef.Value: var id } && id != "SHIPPING_ITEM_ID" && Find<Item>(realm, i => i.Id == id) == null)
                throw Fault(400, "ValidationException", "Invalid Reference Id", "2500", $"Invalid Reference Id : Item {id} does not exist.");
        }
    }

    private static T Find<T>(Realm realm, Func<T, bool> match) => realm.Entities.OfType<T>().FirstOrDefault(match);

    private static bool SameName(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static Realm Authorize(ServiceContext context)
    {
        var token = context?.RequestValidator?.AccessToken;
        if (token != null && AccessTokens.TryGetValue(token, out var grant) && grant.ExpiresUtc > DateTime.UtcNow
            && grant.RealmId == context.RealmId && Realms.TryGetValue(grant.RealmId, out var realm))
            return realm;

        throw Fault(401, "InvalidTokenException", "AuthenticationFailed", "100",
            "message=AuthenticationFailed; errorCode=003200; statusCode=401: the access token is invalid or expired, or not for this company.");
    }

    public static IdsException Fault(int statusCode, string faultType, string error, string code, string detail) =>
        new($"{faultType} was thrown.", statusCode, new List<IdsError> { new(error, code, detail) });

    private static IdsException DuplicateName(string detail) =>
        Fault(400, "ValidationException", "Duplicate Name Exists Error", "6240", "The name provided already exists. " + detail);

    private static IntuitEntity Copy(IntuitEntity entity) =>
        JsonConvert.DeserializeObject<IntuitEntity>(JsonConvert.SerializeObject(entity, typeof(IntuitEntity), CopySettings), CopySettings);

    // a new company from company.json (entity type name -> list of entities)
    private static Realm Seed()
    {
        var folder = Path.GetDirectoryName(typeof(QboCompany).Assembly.Location);
        var path = Path.Combine(string.IsNullOrEmpty(folder) ? AppContext.BaseDirectory : folder, "company.json");
        if (!File.Exists(path))
            path = Path.Combine(AppContext.BaseDirectory, "company.json");

        var realm = new Realm();
        foreach (var (name, rows) in JObject.Parse(File.ReadAllText(path)))
        {
            var type = typeof(IEntity).Assembly.GetType("Intuit.Ipp.Data." + name, true);
            foreach (var row in (JArray)rows)
            {
                var entity = (IntuitEntity)row.ToObject(type);
                entity.SyncToken = "0";
                realm.Entities.Add(entity);
                if (int.TryParse(entity.Id, out var id) && id >= realm.NextId)
                    realm.NextId = id + 1;
            }
        }
        return realm;
    }

    #endregion
}
