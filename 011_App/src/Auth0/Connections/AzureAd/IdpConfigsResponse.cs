using Newtonsoft.Json;

namespace Auth0.Connections.AzureAd
{
    /// <summary>
    /// Every field comes from the identity platform reply. Missing keys leave strings and arrays
    /// null and Enabled false.
    /// </summary>
    public class AzureAdConnection
    {
        private string _connectionName;

        /// <summary>
        /// Gets or sets ConnectionName
        /// </summary>
        [JsonProperty("connectionName")]
        public string ConnectionName
        {
            get => _connectionName;
            set => _connectionName = value;
        }

        private bool _enabled;

        /// <summary>
        /// Gets or sets Enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        private string _domain;

        /// <summary>
        /// Gets or sets Domain
        /// </summary>
        [JsonProperty("domain")]
        public string Domain
        {
            get => _domain;
            set => _domain = value;
        }

        /// <summary>
        /// Null when the key is absent. Callers matching domains must handle a null array as well
        /// as an empty one.
        /// </summary>
        private string[] _domainAliases;

        /// <summary>
        /// Gets or sets DomainAliases
        /// </summary>
        [JsonProperty("domainAliases")]
        public string[] DomainAliases
        {
            get => _domainAliases;
            set => _domainAliases = value;
        }

        /// <summary>
        /// Null when the connection has no "scim" object.
        /// </summary>
        private Auth0.Scim.ScimSettings _scim;

        /// <summary>
        /// Gets or sets Scim
        /// </summary>
        [JsonProperty("scim")]
        public Auth0.Scim.ScimSettings Scim
        {
            get => _scim;
            set => _scim = value;
        }
    }
}

namespace Auth0.Connections.Database
{
    /// <summary>
    /// DatabaseIdpResponse
    /// </summary>
    public class DatabaseConnection
    {
        private bool _enabled;

        /// <summary>
        /// Gets or sets Enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        private string _connectionName;

        /// <summary>
        /// Gets or sets ConnectionName
        /// </summary>
        [JsonProperty("connectionName")]
        public string ConnectionName
        {
            get => _connectionName;
            set => _connectionName = value;
        }
    }
}

namespace Auth0.DeviceFlow
{
    /// <summary>
    /// The JSON names are snake_case, as sent by the device authorization endpoint. Renaming an
    /// attribute breaks binding silently, leaving the property at its default.
    /// </summary>
    public class DeviceCodeResponse
    {
        private string _deviceCode;

        /// <summary>
        /// Gets or sets DeviceCode
        /// </summary>
        [JsonProperty("device_code")]
        public string DeviceCode
        {
            get => _deviceCode;
            set => _deviceCode = value;
        }

        private string _userCode;

        /// <summary>
        /// Gets or sets UserCode
        /// </summary>
        [JsonProperty("user_code")]
        public string UserCode
        {
            get => _userCode;
            set => _userCode = value;
        }

        private string _verificationUri;

        /// <summary>
        /// Gets or sets VerificationUri
        /// </summary>
        [JsonProperty("verification_uri")]
        public string VerificationUri
        {
            get => _verificationUri;
            set => _verificationUri = value;
        }

        /// <summary>
        /// Unlike VerificationUri, this is null when the server does not send the combined link.
        /// </summary>
        private string _verificationUriComplete;

        /// <summary>
        /// Gets or sets VerificationUriComplete
        /// </summary>
        [JsonProperty("verification_uri_complete")]
        public string VerificationUriComplete
        {
            get => _verificationUriComplete;
            set => _verificationUriComplete = value;
        }

        /// <summary>
        /// Not nullable, so a reply missing "expires_in" deserializes as 0.
        /// </summary>
        private int _expiresIn;

        /// <summary>
        /// Gets or sets ExpiresIn
        /// </summary>

        [JsonProperty("expires_in")]
        public int ExpiresIn
        {
            get => _expiresIn;
            set => _expiresIn = value;
        }

        /// <summary>
        /// Not nullable, so an absent "interval" reads as 0. A caller that polls on this value gets
        /// no wait unless it sets its own minimum.
        /// </summary>
        private int _interval;

        /// <summary>
        /// Gets or sets Interval
        /// </summary>
        [JsonProperty("interval")]
        public int Interval
        {
            get => _interval;
            set => _interval = value;
        }
    }
}

namespace Auth0.Tokens
{
    public class TokenResponse
    {
        private string _accessToken;

        /// <summary>
        /// Gets or sets AccessToken
        /// </summary>
        [JsonProperty("access_token")]
        public string AccessToken
        {
            get => _accessToken;
            set => _accessToken = value;
        }

        private string _refreshToken;

        /// <summary>
        /// Gets or sets RefreshToken
        /// </summary>
        [JsonProperty("refresh_token")]
        public string RefreshToken
        {
            get => _refreshToken;
            set => _refreshToken = value;
        }

        private string _idToken;

        /// <summary>
        /// Gets or sets IdToken
        /// </summary>
        [JsonProperty("id_token")]
        public string IdToken
        {
            get => _idToken;
            set => _idToken = value;
        }

        private string _tokenType;

        /// <summary>
        /// Gets or sets TokenType
        /// </summary>
        [JsonProperty("token_type")]
        public string TokenType
        {
            get => _tokenType;
            set => _tokenType = value;
        }

        /// <summary>
        /// Nullable, so a reply without "expires_in" stays null and is not read as zero seconds.
        /// </summary>
        private int? _expiresIn;

        /// <summary>
        /// Gets or sets ExpiresIn
        /// </summary>
        [JsonProperty("expires_in")]
        public int? ExpiresIn
        {
            get => _expiresIn;
            set => _expiresIn = value;
        }

        /// <summary>
        /// A failed token request fills Error and ErrorDescription and leaves the token fields
        /// null. Check Error before using AccessToken.
        /// </summary>
        private string _error;

        /// <summary>
        /// Gets or sets Error
        /// </summary>
        [JsonProperty("error")]
        public string Error
        {
            get => _error;
            set => _error = value;
        }

        private string _errorDescription;

        /// <summary>
        /// Gets or sets ErrorDescription
        /// </summary>
        [JsonProperty("error_description")]
        public string ErrorDescription
        {
            get => _errorDescription;
            set => _errorDescription = value;
        }
    }
}

namespace Auth0.Connections.Okta
{
    /// <summary>
    /// OktaIdpResponse
    /// </summary>
    public class OktaConnection
    {
        private string _connectionName;

        /// <summary>
        /// Gets or sets ConnectionName
        /// </summary>
        [JsonProperty("connectionName")]
        public string ConnectionName
        {
            get => _connectionName;
            set => _connectionName = value;
        }

        private bool _enabled;

        /// <summary>
        /// Gets or sets Enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        private string[] _domainAliases;

        /// <summary>
        /// Gets or sets DomainAliases
        /// </summary>
        [JsonProperty("domainAliases")]
        public string[] DomainAliases
        {
            get => _domainAliases;
            set => _domainAliases = value;
        }

        private Auth0.Scim.ScimSettings _scim;

        /// <summary>
        /// Gets or sets Scim
        /// </summary>
        [JsonProperty("scim")]
        public Auth0.Scim.ScimSettings Scim
        {
            get => _scim;
            set => _scim = value;
        }
    }
}

namespace Auth0.Scim
{
    /// <summary>
    /// ScimConfig
    /// </summary>
    public class ScimSettings
    {
        /// <summary>
        /// Defaults to false when the key is missing.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Gets or sets Enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        /// <summary>
        /// Holds a provisioning credential as received. It is kept in memory as a plain string.
        /// </summary>
        private string _token;

        /// <summary>
        /// Gets or sets Token
        /// </summary>
        [JsonProperty("token")]
        public string Token
        {
            get => _token;
            set => _token = value;
        }

        /// <summary>
        /// Null when absent. The stored unit is whatever the server sends. Compare it only with
        /// TokenExpiresAt, which comes from the same source.
        /// </summary>
        private long? _tokenCreatedAt;

        /// <summary>
        /// Gets or sets TokenCreatedAt
        /// </summary>
        [JsonProperty("tokenCreatedAt")]
        public long? TokenCreatedAt
        {
            get => _tokenCreatedAt;
            set => _tokenCreatedAt = value;
        }

        /// <summary>
        /// Null means the reply carried no expiry, which is different from 0.
        /// </summary>
        private long? _tokenExpiresAt;

        /// <summary>
        /// Gets or sets TokenExpiresAt
        /// </summary>
        [JsonProperty("tokenExpiresAt")]
        public long? TokenExpiresAt
        {
            get => _tokenExpiresAt;
            set => _tokenExpiresAt = value;
        }
    }
}

namespace Auth0.Clients
{
    /// <summary>
    /// The two ids are kept apart. WebClientId is for the browser client, AppClientId for the
    /// installed application.
    /// </summary>
    public class Auth0Clients
    {
        private string _webClientId;

        /// <summary>
        /// Gets or sets WebClientId
        /// </summary>
        [JsonProperty("webClientId")]
        public string WebClientId
        {
            get => _webClientId;
            set => _webClientId = value;
        }

        private string _appClientId;

        /// <summary>
        /// Gets or sets AppClientId
        /// </summary>
        [JsonProperty("appClientId")]
        public string AppClientId
        {
            get => _appClientId;
            set => _appClientId = value;
        }
    }
}

namespace Auth0.Tenants
{
    public class Tenant
    {
        private string _id;

        /// <summary>
        /// Gets or sets Id
        /// </summary>
        [JsonProperty("id")]
        public string Id
        {
            get => _id;
            set => _id = value;
        }

        private string _objectId;

        /// <summary>
        /// Gets or sets ObjectId
        /// </summary>
        [JsonProperty("objectId")]
        public string ObjectId
        {
            get => _objectId;
            set => _objectId = value;
        }

        /// <summary>
        /// The qualifier is needed because this property is named Auth0, the same as the root
        /// namespace. Inside the class, an unqualified Auth0 would resolve to the property.
        /// </summary>
        private global::Auth0.Clients.Auth0Clients _auth0;

        /// <summary>
        /// Gets or sets Auth0
        /// </summary>
        [JsonProperty("auth0")]
        public global::Auth0.Clients.Auth0Clients Auth0
        {
            get => _auth0;
            set => _auth0 = value;
        }

        private string _tenantId;

        /// <summary>
        /// Gets or sets TenantId
        /// </summary>
        [JsonProperty("tenantId")]
        public string TenantId
        {
            get => _tenantId;
            set => _tenantId = value;
        }

        /// <summary>
        /// Holds every sign-in connection kind configured for this tenant. Null when the reply has
        /// no "idProvider" key.
        /// </summary>
        private global::Auth0.Connections.ConnectionSettings _idProvider;

        /// <summary>
        /// Gets or sets IdProvider
        /// </summary>
        [JsonProperty("idProvider")]
        public global::Auth0.Connections.ConnectionSettings IdProvider
        {
            get => _idProvider;
            set => _idProvider = value;
        }

        /// <summary>
        /// Defaults to false when the reply omits the key, so a missing field looks like an active
        /// tenant.
        /// </summary>
        private bool _isTerminated;

        /// <summary>
        /// Gets or sets IsTerminated
        /// </summary>
        [JsonProperty("isTerminated")]
        public bool IsTerminated
        {
            get => _isTerminated;
            set => _isTerminated = value;
        }
    }
}

namespace Auth0.Api
{
    /// <summary>
    /// Status and Code are ints, so a missing key reads as 0. Data is the tenant and is null when
    /// absent.
    /// </summary>
    public class ApiResponse
    {
        private int _status;

        /// <summary>
        /// Gets or sets Status
        /// </summary>
        [JsonProperty("status")]
        public int Status
        {
            get => _status;
            set => _status = value;
        }

        private int _code;

        /// <summary>
        /// Gets or sets Code
        /// </summary>
        [JsonProperty("code")]
        public int Code
        {
            get => _code;
            set => _code = value;
        }

        private global::Auth0.Tenants.Tenant _data;

        /// <summary>
        /// Gets or sets Data
        /// </summary>
        [JsonProperty("data")]
        public global::Auth0.Tenants.Tenant Data
        {
            get => _data;
            set => _data = value;
        }
    }
}

namespace Auth0.Connections
{
    /// <summary>
    /// Each provider kind lives under its own JSON key. Any key not sent leaves its property null.
    /// </summary>
    public class ConnectionSettings
    {
        private global::Auth0.Connections.Database.DatabaseConnection _database;

        /// <summary>
        /// Gets or sets Database
        /// </summary>
        [JsonProperty("database")]
        public global::Auth0.Connections.Database.DatabaseConnection Database
        {
            get => _database;
            set => _database = value;
        }

        /// <summary>
        /// Elements stay untyped. Newtonsoft.Json fills them with JSON token objects, not typed
        /// models, so callers must read them field by field.
        /// </summary>
        private object[] _adLdap;

        /// <summary>
        /// Gets or sets AdLdap
        /// </summary>
        [JsonProperty("adLdap")]
        public object[] AdLdap
        {
            get => _adLdap;
            set => _adLdap = value;
        }

        /// <summary>
        /// The JSON key is "azureAD" with capital letters. This differs from the C# name, so the
        /// attribute must keep that exact casing.
        /// </summary>
        private global::Auth0.Connections.AzureAd.AzureAdConnection[] _azureAd;

        /// <summary>
        /// Gets or sets AzureAD
        /// </summary>
        [JsonProperty("azureAD")]
        public global::Auth0.Connections.AzureAd.AzureAdConnection[] AzureAd
        {
            get => _azureAd;
            set => _azureAd = value;
        }

        /// <summary>
        /// The JSON key is lowercase "gsuite", while the property is GSuite. Elements stay untyped,
        /// like AdLdap.
        /// </summary>
        private object[] _gSuite;

        /// <summary>
        /// Gets or sets Gsuite
        /// </summary>
        [JsonProperty("gsuite")]
        public object[] GSuite
        {
            get => _gSuite;
            set => _gSuite = value;
        }

        /// <summary>
        /// Null when the key is absent and empty when the server sends []. Check both before
        /// iterating.
        /// </summary>
        private global::Auth0.Connections.Okta.OktaConnection[] _okta;

        /// <summary>
        /// Gets or sets Okta
        /// </summary>
        [JsonProperty("okta")]
        public global::Auth0.Connections.Okta.OktaConnection[] Okta
        {
            get => _okta;
            set => _okta = value;
        }

        /// <summary>
        /// Untyped like AdLdap. A missing key leaves this null rather than empty.
        /// </summary>
        private object[] _saml;

        /// <summary>
        /// Gets or sets Saml
        /// </summary>
        [JsonProperty("saml")]
        public object[] Saml
        {
            get => _saml;
            set => _saml = value;
        }
    }
}
