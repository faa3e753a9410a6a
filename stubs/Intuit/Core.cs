// Stand-in for Intuit's SDK and the QuickBooks company: service context, request validator and faults.
using System.Collections.ObjectModel;

namespace Intuit.Ipp.Core
{
    using Intuit.Ipp.Core.Configuration;
    using Intuit.Ipp.Security;

    public enum IntuitServicesType { QBO }

    public class ServiceContext
    {
        /// <summary>
        /// The serviceType argument is dropped here, whereas the SDK's ServiceContext keeps it as
        /// its ServiceType.
        /// </summary>
        public ServiceContext(string realmId, IntuitServicesType serviceType, OAuth2RequestValidator requestValidator)
        {
            RealmId = realmId;
            RequestValidator = requestValidator;
        }

        public string RealmId { get; }
        public OAuth2RequestValidator RequestValidator { get; }
        public IppConfiguration IppConfiguration { get; } = new IppConfiguration();
    }
}

namespace Intuit.Ipp.Core.Configuration
{
    public class IppConfiguration
    {
        public MinorVersion MinorVersion { get; set; } = new MinorVersion();
        public BaseUrl BaseUrl { get; set; } = new BaseUrl();
    }

    public class MinorVersion
    {
        public string Qbo { get; set; }
    }

    public class BaseUrl
    {
        public string Qbo { get; set; }
    }
}

namespace Intuit.Ipp.Security
{
    public class OAuth2RequestValidator
    {
        public OAuth2RequestValidator(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}

namespace Intuit.Ipp.Exception
{
    /// <summary>A fault answered by QuickBooks; Message carries the first detail, as the SDK's does.</summary>
    public class IdsException : System.Exception
    {
        public IdsException(string message, int statusCode, IList<IdsError> innerExceptions)
            : base(innerExceptions?.Count > 0 ? message + "Details:" + innerExceptions[0].Detail : message)
        {
            HResult = statusCode;
            InnerExceptions = innerExceptions?.Count > 0 ? new ReadOnlyCollection<IdsError>(innerExceptions) : null;
        }

        public ReadOnlyCollection<IdsError> InnerExceptions { get; }
    }

    public class IdsError : System.Exception
    {
        public IdsError(string errorMessage, string errorCode, string detail) : base(errorMessage)
        {
            Detail = detail;
            if (int.TryParse(errorCode, out var code))
                HResult = code;
        }

        public string Detail { get; }
    }
}
