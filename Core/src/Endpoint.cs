/*
 * Builds request URLs for the sync and API services from identifiers fixed at construction. Each
 * constructor fills a different set of fields. Fields it leaves unset stay null, and string.Format
 * renders them as empty text in the URL, so the caller needs the constructor that supplies what a
 * given property uses.
 */
namespace Core
{
    public class Endpoint
    {
        public const string DefaultSyncDomain = "sync.hydra.pririren.com";

        /// <summary>
        /// Placeholder 0 is the scheme and placeholder 1 is the host; SyncRoot always passes https.
        /// </summary>
        private const string RootFormat = "{0}://{1}/v3/";
        private const string APIRoot  = "https://api.pririren.com/v3/";
        public const string APIKey = "API_KEY_PLACEHOLDER";

        private readonly string _apiKey;
        private readonly string _deviceId;
        private readonly string _organizationId;
        private readonly string _orgFingerprint;
        private readonly string _userId;
        private readonly string _syncHost;
        private static ILogging _logger;

        public static ILogging logger
        {
            get { return _logger; }
            set { _logger = value; }
        }
        
        public Endpoint(string organizationId, string deviceId)
        {
            _apiKey = APIKey;
            _organizationId = organizationId;
            _deviceId = deviceId;
        }

        public Endpoint(string organizationId, string deviceId, string syncHost)
        {
            _apiKey = APIKey;
            _organizationId = organizationId;
            _deviceId = deviceId;
            _syncHost = syncHost;
        }

        public Endpoint(string organizationId, string deviceId, string fingerprint, string userId)
        {
            _apiKey = APIKey;
            _organizationId = organizationId;
            _deviceId = deviceId;
            _orgFingerprint = fingerprint;
            _userId = userId;
        }

        public static string ApiRoot
        {
            get
            {
                return Endpoint.APIRoot;
            }
        }

        public string SyncRoot
        {
            get
            {
                // Only the three-argument constructor sets _syncHost. With the other constructors,
                // or with a null or empty host, the default sync domain is used.
                string syncHost = _syncHost;
                if(string.IsNullOrEmpty(syncHost))
                {
                    syncHost = DefaultSyncDomain;
                }
                return string.Format(RootFormat, "https", syncHost);
            }
        }

        public string Sync
        {
            get 
            {
                string uriString = string.Format("organizations/{0}/roamingdevices/{1}/sync?api-key={2}", _organizationId, _deviceId, _apiKey);
                return this.SyncRoot + uriString;
            }
        }

        public string InstallFail
        {
            get
            {
                // Built on the fixed API root rather than SyncRoot, and needs only the
                // organization id; the word unregistered takes the place of a device id.
                string relativeUri = string.Format("organizations/{0}/roamingdevices/unregistered/messages?api-key={1}", _organizationId, _apiKey);
                return Endpoint.APIRoot + relativeUri;
            }
        }

        public string OnPremLog
        {
            get
            {
                // Fingerprint and userId are set only by the four-argument constructor; with the
                // others, both query values come out empty.
                string relativeUri = string.Format("organizations/{0}/onpremlogentry?api-key={1}&fingerprint={2}&userId={3}", _organizationId, _apiKey, _orgFingerprint, _userId);
                return Endpoint.APIRoot + relativeUri;
            }
        }
    }
}
