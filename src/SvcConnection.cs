using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Security;

using CVVSWrapperLibManaged;
using Vim25Api;

namespace VISDKWrapper
{
    /// <summary>
    /// Provides an interface to connect to VI API services.
    /// </summary>
    public class SvcConnection
    {
        protected EvDebugWrapper _logger;

        /// <summary>
        /// Connection current state.
        /// </summary>
        public enum ConnectionState
        {
            Connected,
            Disconnected
        }

        /// <summary>
        /// Event to indicate a connection opened.
        /// </summary>
        public event ConnectionEventHandler AfterConnect;
        /// <summary>
        /// Event to indicate a connection closed.
        /// </summary>
        public event ConnectionEventHandler AfterDisconnect;
        /// <summary>
        /// Event to indicate a connection is about to be closed.
        /// </summary>
        public event ConnectionEventHandler BeforeDisconnect;

        public string LastErrorString
        {
            get { return m_lastErrorString; }
        }

        public string Url
        {
            get { return _url; }
        }

        /// <summary>
        /// Creates an instance of SvcConnection and initializes the End Point Reference for the service
        /// </summary>
        /// <param name="svcRefVal">Service Reference Key like "ServiceInstance"</param>
        /// <param name="logger">Debug logger provided by the client</param>
        public SvcConnection(string svcRefVal, EvDebugWrapper logger)
        {
            // The certificate callback registered below is process-wide through
            // ServicePointManager. Each instance adds another handler, and this class never
            // removes one.
            _logger = logger;

            // Set the connection state to disconnected
            _state = ConnectionState.Disconnected;

            // Register certification validation handler
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ServerCertificateValidationCallback);

            // Create a reference that will be used to access the service content.
            _svcRef = new ManagedObjectReference();
            // The same string is used as both type and value, e.g. "ServiceInstance".
            _svcRef.type = svcRefVal;
            _svcRef.Value = svcRefVal;

            // Get any client side registry values
            _logSessionDetails = false;
            // Session details are logged only when this registry value is set; otherwise
            // _logSessionDetails stays false.
            CVPIWrapper clientIntf = new CVPIWrapper();
            clientIntf.getRegistryValue("bLogVCenterSessions", ref _logSessionDetails);
        }

        private ServiceTimerMode _serviceTimerMode = ServiceTimerMode.CloseIdle;
        private int timerMinutes = 0;
        private int timerPeriod = 0;
        /// Valiation Map - map for storing connections for certificate verification
        private static Dictionary<string, System.Security.Cryptography.X509Certificates.X509Certificate2> c_certificateValidationMap = new Dictionary<string, System.Security.Cryptography.X509Certificates.X509Certificate2>();

        /// <summary>
        /// URL that caller passed in the login method.
        /// </summary>
        private string _url = "";
        /// <summary>
        /// Username that caller passed in the login method.
        /// </summary>
        private string _username = "";
        /// <summary>
        /// Password that caller passed in the login method.
        /// </summary>
        private string _password = "";

        private string m_lastErrorString = "";

        // REST API support
        private RestConnection m_restConnection = null;

        private bool IsHostNameIPv6Address(string hostName)
        {
            return (Uri.CheckHostName(hostName) == UriHostNameType.IPv6);
        }

        public int ReadServiceTimeout()
        {
            // Default SOAP timeout is 600000 ms, i.e. 10 minutes. A registry failure leaves this
            // default in place.
            int timeout = 600000;
            try
            {
                CVPIWrapper clientIntf = new CVPIWrapper();
                // Any Int32 is accepted from the registry, so no range is enforced here.
                clientIntf.getRegistryValue("nViSDKTimeout", ref timeout, Int32.MinValue, Int32.MaxValue);
            }
            catch
            {
            }

            return timeout;
        }
        
        public void GetCredentials(out string server, out string userName, out string password)
        {
            // Throws UriFormatException while _url is still empty, before any Connect or
            // LoadSession.
            Uri uri = new Uri(_url);
            server = uri.Host;
            userName = _username;
            password = _password;
        }

        /// <summary>
        /// Reads the sessionId from VC and set it as a cookie in this connection.
        /// </summary>
        /// <param name="url">VI client URL</param>
        /// <param name="sessionId">VC Connection Session Id</param>
        /// <returns></returns>
        public bool LoadSession(string url, string sessionId)
        {
            // Attaches to an existing session by cookie instead of logging in. _username is not
            // set here, so on a fresh instance Logout skips the server-side logout and leaves the
            // borrowed session open.
            try
            {
                // If there is already a connection, close it.
                if (_service != null)
                {
                    Disconnect();
                }

                // Setup security policy to use for TLS
                CVVSWrapperUtils.SetSecurityProtocol("ViSDKSecurityProtocol");

                // Create service object for the service attributes
                _service = new VimService();
                _service.Url = url;
                _service.Timeout = ReadServiceTimeout();
                _service.CookieContainer = new System.Net.CookieContainer();
                System.Net.Cookie authCookie = new System.Net.Cookie();

                // Read the domain from the URL: its host, without the port
                string vcDomain = new Uri(url).Host;

                // Make sure the session id is quoted.
                string quotedSessionId = "";
                // Quotes are added only where missing: abc becomes "abc", and "abc" is left as is.
                if (!sessionId.StartsWith("\""))
                    quotedSessionId += "\"";
                quotedSessionId += sessionId;
                if (!sessionId.EndsWith("\""))
                    quotedSessionId += "\"";

                // Set the authentication cookie.
                authCookie.Version = 0;
                // vmware_soap_session is the cookie the SOAP service reads the session from;
                // GetSessionCookie looks up the same name.
                authCookie.Name = "vmware_soap_session";
                authCookie.Value = quotedSessionId;
                authCookie.Path = "/";
                authCookie.Domain = vcDomain;
                authCookie.Discard = true;
                authCookie.Expired = false;
                _logger.Debug("LoadSession", "Cookie:[{0}] Domain:[{1}]", authCookie.Name, authCookie.Domain);
                _service.CookieContainer = new System.Net.CookieContainer();
                _service.CookieContainer.Add(authCookie);

                // Get service content
                _sic = _service.RetrieveServiceContent(_svcRef);
                // Both contents are fetched with the injected cookie, so a stale session id fails
                // here and lands in the catch.
                _isic = _service.RetrieveInternalContent(_svcRef);

                // Set connection state to connected
                _state = ConnectionState.Connected;

                // Fire after connect event.
                if (AfterConnect != null)
                {
                    AfterConnect(this, new ConnectionEventArgs());
                }

                // Save connection URL
                _url = url;

                // No timer is started for a borrowed session, so it is neither kept alive nor
                // closed when idle. This call still creates _serviceLock, which the Service getter
                // needs.
                InitServiceTimer(ServiceTimerMode.None);

                return true;
            }
            catch (Exception e)
            {
                _logger.Error(MethodBase.GetCurrentMethod().Name, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Calls on the VirtualCenter server to generate a connection base on the URL, login name, password
        /// </summary>
        /// <param name="url">VI SDK Server URL (like https://servername/sdk/webservice</param>
        /// <param name="username"> Username to login </param>
        /// <param name="password"> Password to login </param>
        /// <returns> Return result </returns>
        public bool Connect(string url, string username, string password)
        {
            // The TLS protocol is set before any request so the SOAP calls in _Connect use it.
            CVVSWrapperUtils.SetSecurityProtocol("ViSDKSecurityProtocol");
            return _Connect(url, username, password);
        }

        public bool _Connect(string url, string username, string password)
        {
            try
            {
                // If there is already a connection, close it.
                if (_service != null)
                {
                    Disconnect();
                }

                // Create service object for the service attributes
                _service = new VimService();

                // Uri.CheckHostName sees the whole string, so only a bare IPv6 literal matches.
                // "fe80::1" becomes "[fe80::1]", while a full URL is left untouched.
                if (IsHostNameIPv6Address(url) && url[0] != '[')
                    url = "[" + url + "]";
                _service.Url = url;
                _service.Timeout = ReadServiceTimeout();
                _service.CookieContainer = new System.Net.CookieContainer();

                // Get service content
                _sic = _service.RetrieveServiceContent(_svcRef);
                // Service content must be loaded before Login, which needs _sic.sessionManager.
                _isic = _service.RetrieveInternalContent(_svcRef);

                // Save connection params
                _url = url;
                // Login reads the credentials from these fields, so they must be stored first.
                // Reconnect and RestConnect reuse them later.
                _username = username;
                _password = password;

                // Login
                if (Login() == false)
                    return false;

                // Fire after connect event.
                if (AfterConnect != null)
                {
                    AfterConnect(this, new ConnectionEventArgs());
                }

                // KeepAlive pings the server every five minutes of inactivity. The registry value
                // nServiceTimerMode can override the mode.
                InitServiceTimer(ServiceTimerMode.KeepAlive);

                return true;
            }
            catch (Exception e)
            {
                _logger.Error(MethodBase.GetCurrentMethod().Name, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Disconnect from the VC service
        /// </summary>
        public void Disconnect()
        {
            // If the _service object is initialized, then we were able to connect at one time.
            if (_service != null)
            {
                // Stop timer
                if (_serviceTimer != null)
                {
                    // Disposing the timer does not wait for a tick that is already running.
                    _serviceTimer.Dispose();
                    // Empty lock: blocks until a running TimerCallback, or a caller holding
                    // LockService, releases _serviceLock.
                    lock (_serviceLock) { }
                    _serviceTimer = null;
                }

                // Fire before disconnect event.
                if (BeforeDisconnect != null)
                {
                    BeforeDisconnect(this, new ConnectionEventArgs());
                }

                // If login was called, there will be session manager reference in the ServiceContent object.
                Logout();
                // Logout runs first so the session manager in _sic is still available. _isic is
                // not cleared here.
                _service.Dispose();
                _service = null;
                _sic = null;

                // Fire after disconnect event.
                if (AfterDisconnect != null)
                {
                    AfterDisconnect(this, new ConnectionEventArgs());
                }
            }
        }

        #region Private helpers

        /// <summary>
        /// Perform login on the VC server.
        /// </summary>
        /// <returns></returns>
        private bool Login()
        {
            // Login fails if the service content object does not have the reference to session manager.
            if (_sic.sessionManager == null)
                return false;

            // Login
            try
            {
                // Throws on bad credentials; the catch turns that into false and records the
                // message in LastErrorString.
                _session = _service.Login(_sic.sessionManager, _username, _password, null);
                LogSessionDetails(_session, SessionAction.Login);
            }
            catch (Exception e)
            {
                _logger.Error(MethodBase.GetCurrentMethod().Name, "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            // Only a successful login marks the connection as Connected. A failure leaves _state
            // unchanged.
            _state = ConnectionState.Connected;
            return true;
        }

        // Debug data 
        private UserSession _session;
        private bool _logSessionDetails;

        /// <summary>
        /// Logout the VC server.
        /// </summary>
        private void Logout()
        {
            String CLASSNAME = "Logout";

            try
            {
                // Already logged out, e.g. by the idle timer, so no second server call is made.
                if (_state == ConnectionState.Disconnected)
                    return;

                // An empty username means the session was attached through LoadSession, so the
                // server-side logout is skipped.
                if (_username.Length > 0)
                {
                    LogSessionDetails(_session, SessionAction.Logout);
                    _service.Logout(_sic.sessionManager);
                }
                else
                {
                    _logger.Debug(CLASSNAME, "Username is empty.");
                }
            }
            catch (Exception lge)
            {
                // Will throw exception when trying to close a session already expired.
                _logger.Debug(CLASSNAME, "Exception - [{0}]", lge.ToString());
            }
            // Reached even when the server call throws, for example on an expired session.
            // Afterwards the Service getter will log in again.
            _state = ConnectionState.Disconnected;
        }

        public bool Reconnect()
        {
            try
            {
                // Connect reports failure by returning false rather than throwing. The result is
                // therefore judged by CheckConnection below.
                Connect(this._url, this._username, this._password);
            }
            catch
            {
                return false;
            }

            return CheckConnection();
        }

        public bool isConnected()
        {
            return (_state == ConnectionState.Connected) ? true : false;
        }

        public bool wasConnected()
        {
            // Stays true after Disconnect, since _url is never cleared.
            return _url.Length > 0;
        }

        /// <summary>
        /// Throws while ServiceContent is null, i.e. before connecting or after Disconnect.
        /// </summary>
        public bool IsVCenterConnection()
        {
            // Check the APIType to see if we have been connected to a Virtual Center server.
            if (ServiceContent.about.apiType == "VirtualCenter")
                return true;
            return false;
        }

        #endregion

        /// <summary>
        /// Returns null when no TLS connection to _url has been made yet, or on any exception.
        /// </summary>
        System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificateFromServicePoint()
        {
            String CLASSNAME = "GetCertificateFromServicePoint";

            try
            {
                ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(_url));
                if (sp == null)
                {
                    _logger.Error(CLASSNAME, "Service point was not found for [{0}]", _url);
                    return (null);
                }

                // A service point has no certificate until a TLS handshake has happened on it.
                if (sp.Certificate == null)
                {
                    _logger.Error(CLASSNAME, "Service point certificate was not found for [{0}] [{1}] [{2}].", _url, sp.Address, sp.ConnectionName);
                    return (null);
                }

                System.Security.Cryptography.X509Certificates.X509Certificate2 c = new System.Security.Cryptography.X509Certificates.X509Certificate2(sp.Certificate);
                if (c == null)
                {
                    _logger.Error(CLASSNAME, "Unable to create X509Certificate");
                    return (null);
                }

                return (c);
            }
            catch
            {
                return (null);
            }
        }

        /// <summary>
        /// Fallback lookup in the map filled by ServerCertificateValidationCallback. It matches
        /// only when the request address equals _url once both are lower-cased.
        /// </summary>
        System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificateFromValidationMap()
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 c;
            // The key is lower-cased on both sides so that casing differences in the URL still
            // match.
            if (c_certificateValidationMap.TryGetValue(_url.ToLower(), out c) == true)
                return (c);
            else
                return (null);
        }

        /// <summary>
        /// Returns the thumbprint as colon-separated hex pairs, "AB12CD" -&gt; "AB:12:CD", or ""
        /// when no certificate is found or an exception occurs.
        /// </summary>
        public string GetCertificateThumbprint()
        {
            String CLASSNAME = "GetCertificateThumbprint";

            String Thumbprint;

            try
            {
                CVPIWrapper clientIntf = new CVPIWrapper();

                // A thumbprint set in the registry is returned as is, without colon formatting.
                String ForcedThumbprint = clientIntf.getRegistryValue("nViSDKCertificateThumbprint", "");
                if (String.IsNullOrEmpty(ForcedThumbprint) == false)
                    return (ForcedThumbprint);

                System.Security.Cryptography.X509Certificates.X509Certificate2 c = GetCertificateFromServicePoint();
                if (c == null)
                    c = GetCertificateFromValidationMap();
                if (c == null)
                    return ("");

                StringBuilder sb = new StringBuilder();
                // Steps two characters at a time, so an even-length hex string is assumed. A SHA-1
                // thumbprint of 40 characters gives 20 pairs.
                for (int i = 0; i < c.Thumbprint.Length; i += 2)
                {
                    if (i > 0)
                        sb.Append(':');
                    sb.Append(c.Thumbprint[i]);
                    sb.Append(c.Thumbprint[i + 1]);
                }
                Thumbprint = sb.ToString();
            }
            catch (Exception e)
            {
                _logger.Error(CLASSNAME, "Exception - {0}", e.ToString());
                return ("");
            }

            return (Thumbprint);
        }

        /// <summary>
        /// Packs "major.minor.patch" into one integer: "6.7.0" -&gt; ((6*10)+7)*10+0 = 670. Any
        /// component count other than three gives 0.
        /// </summary>
        public int GetConnectionVersion()
        {
            String CLASSNAME = "GetConnectionVersion";

            Int32 version = 0;
            try
            {
                string[] Components = this.ServiceContent.about.version.Split('.');
                if (Components.Length != 3)
                {
                    _logger.Error(CLASSNAME, "version {0} contains {1} components", this.ServiceContent.about.version, Components.Length);
                    return (0);
                }

                // Each component is weighted as one decimal digit.
                foreach (string Value in Components)
                {
                    version *= 10;
                    version += Int32.Parse(Value);
                }
            }
            catch (Exception e)
            {
                _logger.Error(CLASSNAME, "Exception - {0}", e.ToString());
                return (0);
            }


            return (version);
        }

        public int GetConnectionApiVersion()
        {
            String CLASSNAME = "GetConnectionApiVersion";

            Int32 version = 0;
            try
            {
                List<string> Components = this.ServiceContent.about.apiVersion.Split('.').ToList();
                // Components beyond the third are dropped.
                if (Components.Count > 3)
                {
                    _logger.DebugLvl(CLASSNAME, 2, "version {0} contains {1} components", this.ServiceContent.about.apiVersion, Components.Count);
                    Components.RemoveRange(3, Components.Count - 3);
                }

                // Missing components count as zero.
                while (Components.Count < 3)
                    Components.Add("0");

                foreach (string Value in Components)
                {
                    version *= 10;
                    version += Int32.Parse(Value);
                }
            }
            catch (Exception e)
            {
                _logger.Error(CLASSNAME, "Exception - {0}", e.ToString());
                return (0);
            }


            return (version);
        }

        public string GetSessionCookie()
        {
            string retSessionCookie = "";
            // Goes through the Service getter, which may log in again and refreshes the idle time.
            // Returns the last matching value, or "" if none; a value set by LoadSession keeps its
            // quotes.
            foreach (Cookie cookie in this.Service.CookieContainer.GetCookies(new Uri(this.Url)))
            {
                if (cookie.Name == "vmware_soap_session")
                    retSessionCookie = cookie.Value;
            }

            return (retSessionCookie);
        }

        /// <summary>
        /// Checks whether the connection is still valid.
        /// </summary>
        /// <returns> Connection Status </returns>
        public bool CheckConnection()
        {
            try
            {
                // Calls the server directly, bypassing the Service getter, so it neither logs in
                // again nor resets the idle clock.
                _CurrentServerTime();
            }
            catch
            {
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// Logs out of the service session.
        /// </summary>
        public void ReleaseConnection()
        {
            Logout();
        }

        /// <summary>
        /// This function goes and locks the service connection to ensure that
        /// the service is still open
        /// </summary>
        public void LockService()
        {
            // Only CloseIdle takes the lock. While a caller holds it, the timer's TryEnter fails,
            // so the session cannot be logged out mid-use. Each call must be paired with
            // UnlockService.
            if (_serviceTimerMode == ServiceTimerMode.CloseIdle)
                Monitor.Enter(_serviceLock);
        }

        /// <summary>
        /// This function unlocks the service connection
        /// </summary>
        public void UnlockService()
        {
            // Checks the same mode as LockService, so it exits only a lock that LockService took.
            if (_serviceTimerMode == ServiceTimerMode.CloseIdle)
                Monitor.Exit(_serviceLock);
        }

        /// <summary>
        /// Exposes the API services as a Service object.
        /// </summary>
        public VimService Service
        {
            get
            {
                // _serviceLock is created only by InitServiceTimer, so this getter needs a prior
                // successful Connect or LoadSession.
                lock(_serviceLock) {
                    if (_state != ConnectionState.Connected)
                    {
                        _logger.Debug("GetService", "Reopening connection");
                        // Restores a session closed by the idle timer. If Login fails, the call
                        // still returns _service, still disconnected.
                        Login();
                    }
                    // Resets the idle and keep-alive clock checked in TimerCallback.
                    _serviceAccessTime = DateTime.Now;
                }
                return _service;
            }
        }

        /// <summary>
        /// Provides a handle to the ServiceContent.
        /// </summary>
        public ServiceContent ServiceContent
        {
            get
            {
                return _sic;
            }
        }

        /// <summary>
        /// Provides a handle to the InternalServiceContent.
        /// </summary>
        public InternalServiceInstanceContent InternalContent
        {
            get
            {
                return _isic;
            }
        }

        /// <summary>
        /// Provides a handle to the ServiceReference.
        /// </summary>
        public ManagedObjectReference ServiceReference
        {
            get
            {
                return _svcRef;
            }
        }

        /// <summary>
        /// Provides a handle to the PropertyCollector.
        /// </summary>
        public ManagedObjectReference PropCol
        {
            get
            {
                return _sic.propertyCollector;
            }
        }

        /// <summary>
        /// Provides a handle to the RootFolder.
        /// </summary>
        public ManagedObjectReference Root
        {
            get
            {
                return _sic.rootFolder;
            }
        }

        public string GetHost()
        {
            // Extract host name from the url.
            Uri uri = new Uri(_url);
            // Unescaped host only, without scheme or port.
            return uri.GetComponents(UriComponents.Host, UriFormat.Unescaped);
        }

        // Service connection object
        protected VimService _service = null;

        protected ConnectionState _state = ConnectionState.Disconnected; // Connection Status
        protected ServiceContent _sic = null;                            // Service Content
        protected InternalServiceInstanceContent _isic = null;           // Internal Service Content
        protected ManagedObjectReference _svcRef = null;                 // Service Reference

        /// <summary>
        /// No relogin and no access-time update. The timer and CheckConnection use this so they do
        /// not count as activity.
        /// </summary>
        private DateTime _CurrentServerTime()
        {
            DateTime serverTime = _service.CurrentTime(_svcRef);
            return serverTime;
        }

        public DateTime GetCurrentServerTime()
        {
            // Goes through Service, so a connection closed while idle is logged in again first.
            return Service.CurrentTime(ServiceReference);
        }

        /// <summary>
        /// Enums for different ways of staying attached to the service
        /// </summary>
        private enum ServiceTimerMode
        {
            None,        // No longer monitoring the connection
            KeepAlive,   // This keeps the session alive
            CloseIdle    // This lets the service be closed during idle
        };

        protected object _serviceLock;
        protected DateTime _serviceAccessTime;
        protected System.Threading.Timer _serviceTimer = null;

        /// <summary>
        /// Creates _serviceLock and, unless the mode is None, a timer. The registry value
        /// nServiceTimerMode overrides the mode passed in.
        /// </summary>
        private void InitServiceTimer(ServiceTimerMode mode)
        {
            String CLASSNAME = "InitServiceTimer";

            try
            {
                // Get any client side registry values
                CVPIWrapper clientIntf = new CVPIWrapper();
                int iMode = (int)mode;
                // The integer read is cast straight back to ServiceTimerMode.
                clientIntf.getRegistryValue("nServiceTimerMode", ref iMode, Int32.MinValue, Int32.MaxValue);
                mode = (ServiceTimerMode)iMode;
            }
            catch
            {
            }

            // Setup GC avoidance on the service connection
            _serviceLock = new object();
            // Mode None returns right below, but still gets a lock and access time so the Service
            // getter works.
            _serviceAccessTime = DateTime.Now;

            _serviceTimerMode = mode;
            switch (_serviceTimerMode)
            {
                case ServiceTimerMode.None:
                    return;
                case ServiceTimerMode.CloseIdle:
                    // CloseIdle: checks every 15 s and logs out once more than 1 minute has passed
                    // since the last Service access.
                    timerMinutes = 1;
                    timerPeriod = 15 * 1000;
                    break;
                case ServiceTimerMode.KeepAlive:
                    // KeepAlive: checks every 5 minutes (300000 ms) and pings once more than 5
                    // minutes have passed since the last access.
                    timerMinutes = 5;
                    timerPeriod = 60 * 1000 * timerMinutes;
                    break;
            }

            // Setup GC avoidance on the service connection
            _serviceLock = new object();
            _serviceAccessTime = DateTime.Now;

            // The first tick comes one period after start, not immediately.
            _serviceTimer = new System.Threading.Timer(TimerCallbackStatic, this, timerPeriod, timerPeriod);
            if (_serviceTimer == null)
            {
                _logger.Debug(CLASSNAME, "Failed to start timer for service connection");
            }
        }

        static void TimerCallbackStatic(Object state)
        {
            // The state object is the instance passed when the timer was created.
            SvcConnection Connection = (SvcConnection)state;
            Connection.TimerCallback();
        }

        /// <summary>
        /// Each tick runs on a thread-pool thread and is skipped when _serviceLock is already held,
        /// so it never blocks a caller.
        /// </summary>
        void TimerCallback()
        {
            String CLASSNAME = "TimerCallback";

            // If we don't already have a lock we will check if we have TimerMinutes since our last use of the service
            if (Monitor.TryEnter(_serviceLock))
            {
                try
                {
                    // Only do anything if we're connected
                    if (_state == ConnectionState.Connected)
                    {
                        // The idle window is measured from the last Service access, or from the
                        // last keep-alive ping.
                        DateTime accessTimer = _serviceAccessTime.AddMinutes(timerMinutes);
                        DateTime timeNow = DateTime.Now;
                        if (timeNow > accessTimer)
                        {
                            switch (_serviceTimerMode)
                            {
                                case ServiceTimerMode.KeepAlive:
                                    // Access our CurrentServerTime to stay alive.
                                    try
                                    {
                                        DateTime serverTime = _CurrentServerTime();
                                        _logger.DebugLvl(CLASSNAME, 2, "Service Time {0}", serverTime.ToString());
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.Error(CLASSNAME, "Exception - {0}", e.Message);
                                    }

                                    // The clock is reset even when the ping failed, so the next
                                    // attempt waits another full interval.
                                    _serviceAccessTime = DateTime.Now;
                                    break;
                                case ServiceTimerMode.CloseIdle:
                                    // Logout marks the state Disconnected, and the next Service
                                    // access logs in again.
                                    _logger.Debug(CLASSNAME, "Closing Idle connection");
                                    // Logout so the service will start automatically when needed
                                    Logout();
                                    break;
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_serviceLock);
                }
            }
        }

        /// <summary>
        /// This function provides validation of the server SSL certificate for the current
        /// VI Server URL. Ideally we should just grab from a local certificate store 
        /// because we would have had to import the VI Server certificate. This would require
        /// that during login we provide the certificate string or thumbprint and install it
        /// into our process. For the current certificate approach - we assume that we have 
        /// already done some out of band approval of the VI Server certificate.
        /// </summary>
        /// <param name="sender">Sender of the HTTP Web Request</param>
        /// <param name="certificate">Certificate passed by client</param>
        /// <param name="chain">Certificate chain passed by client</param>
        /// <param name="sslPolicyErrors">Specifies errors if any on the validation</param>
        /// <returns></returns>
        public bool ServerCertificateValidationCallback(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            _logger.debugLvl(2, "Verifying {0}", certificate.ToString());

            // Only HttpWebRequest senders are recorded. The key is the lower-cased request
            // address, which GetCertificateFromValidationMap looks up.
            if (sender is HttpWebRequest)
            {
                HttpWebRequest request = sender as HttpWebRequest;
                lock (c_certificateValidationMap)
                {
                    // Later certificates for the same address replace earlier ones. The map is
                    // static, so it is shared by all instances.
                    c_certificateValidationMap[request.Address.ToString().ToLower()] = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
                }
            }

            return true;
        }

        private enum SessionAction
        {
            Login,
            Logout
        };

        /// <summary>
        /// Log Session details
        /// </summary>
        /// <param name="session">Session information</param>
        private void LogSessionDetails(UserSession session, SessionAction sessionaction)
        {
            // bLogVCenterSessions does not exist or is 0 so just return
            if (_logSessionDetails == false)
                return;

            string CLASSNAME = "LogSessionDetails";

            // Logs nothing when the session is null or has no key.
            if (null != session && !string.IsNullOrEmpty(session.key))
            {
                _logger.Debug(CLASSNAME,
                                        "Logging {0} Session ID: [{1}] Last Active Time: [{2}] Login Time: [{3}]",
                                        sessionaction.ToString(),
                                        session.key,
                                        session.lastActiveTime.ToString(),
                                        session.loginTime.ToString());
            }
        }

        private bool RestConnect()
        {
            // The REST connection is created once and cached. A failed Connect leaves it null, so
            // the next call tries again.
            if (m_restConnection == null)
            {
                // Establish connection
                RestConnection newConn = new RestConnection(_logger);
                string baseUrl = _url.Substring(0, _url.LastIndexOf('/'));
                if (newConn.Connect(baseUrl, _username, _password) == false)
                    return false;
                // Cached only after a successful login, so a failed attempt is never reused.
                m_restConnection = newConn;
            }
            return true;
        }

        public bool RestGet(string uri, out string response)
        {
            response = "";
            // Returns false with response "" when no REST session can be opened.
            if (RestConnect() == false)
                return false;

            return m_restConnection.Get(uri, out response);
        }


        public bool RestGet<T>(string uri, out T response)
        {
            response = default(T);
            if (RestConnect() == false)
                return false;

            return m_restConnection.Get<T>(uri, out response);
        }

        public bool RestPut<T>(string uri, T request)
        {
            if (RestConnect() == false)
                return false;

            return m_restConnection.Put<T>(uri, request);
        }

        public F RestPost<T, F>(string uri, T body)
        {
            if(RestConnect() == false)
                return default(F);

            return m_restConnection.Post<T, F>(uri, body);
        }
    };
}
