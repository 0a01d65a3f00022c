/*
 * Moves files between local disk and remote datastores over HTTPS, building datastore folder URLs
 * and then sending a PUT to upload or a GET to download through HttpWebRequest. Requests
 * authenticate with the stored user name and password plus the cookie container of the service
 * connection held by VMUtils, or with a per-request service ticket cookie obtained from that
 * connection's session manager. The constructor reads timeout and URI-parsing settings from the
 * registry, and Connect must run before any transfer because it sets the host and credentials and
 * registers the certificate callback. The nested VMWebClient is a WebClient-based PUT upload that
 * uses the same credentials.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    public class VMHttpClient
    {
        /// <summary>
        /// Builds a client without a VMUtils instance and only calls Connect, which parses the host
        /// and stores credentials without contacting any server.
        /// </summary>
        public static void Test(EvDebugWrapper logger)
        {
            VMHttpClient host = new VMHttpClient(logger, null);
            host.Connect("", "admin", "<password>");
        }


        // Helper data.
        private string m_host;
        private string m_userName;
        private string m_password;

        private EvDebugWrapper m_logger;
        private VMUtils m_utils;
        /// <summary>
        /// Created in the constructor and held by DownloadFileUsingTicket while a ticket is
        /// acquired and then used.
        /// </summary>
        private Object m_ticketLock = null;
        /// <summary>
        /// Starts at 100, may be raised from the registry, and is never left below 100.
        /// CreateHttpWebRequest multiplies it by 1000 to get milliseconds.
        /// </summary>
        private int m_nWebRequestTimeoutInSeconds;

        public VMHttpClient(EvDebugWrapper logger, VMUtils utils)
        {
            m_host = "";
            m_userName = "";
            m_password = "";
            m_logger = null;
            m_utils = null;
            m_ticketLock = null;
            m_nWebRequestTimeoutInSeconds = 100;
            string tracePrefix = "VMHttpClient";

            m_logger = logger;
            m_utils = utils;
            m_ticketLock = new object();
            // Stays 1 when the registry has no such value, so the UriParser change below runs by
            // default and is skipped only when the value is set to zero.
            int nEnableFix = 1;

            CVPIWrapper cvpiWrap = new CVPIWrapper();
            cvpiWrap.getRegistryValue("nEnableHTTPUriFix", ref nEnableFix);
            if (nEnableFix != 0)
            {
                // Copied from https://stackoverflow.com/questions/27116706/the-uri-prefix-is-not-recognized-on-windows-server-2008-r2
                // This will fix the issue where http:// is automatically converted into http:/
                var getSyntaxMethod = typeof(UriParser)
                    .GetMethod("GetSyntax", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var flagsField = typeof(UriParser)
                    .GetField("m_Flags", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Both members are found by reflection on non-public framework internals, so when
                // either is absent on the running framework the whole change is skipped without an
                // error.
                if (getSyntaxMethod != null && flagsField != null)
                {
                    foreach (string scheme in new[] { "http", "https" })
                    {
                        // GetSyntax returns the parser registered for the scheme. Changing its
                        // flags affects every http and https Uri parsed afterwards in the process,
                        // not only those built by this class.
                        UriParser parser = (UriParser)getSyntaxMethod.Invoke(null, new object[] { scheme });
                        if (parser != null)
                        {
                            int flagsValue = (int)flagsField.GetValue(parser);
                            // Clear the CanonicalizeAsFilePath attribute
                            if ((flagsValue & (int)0x1000000) != 0)
                                flagsField.SetValue(parser, flagsValue & ~(int)0x1000000);
                        }
                    }
                }
            }

            // A larger registry value replaces the default. A value below 100, such as 30, is
            // raised back to 100 by the check that follows.
            cvpiWrap.getRegistryValue("nWebRequestTimeoutInSeconds", ref m_nWebRequestTimeoutInSeconds);
            // Set it to a minimum of 100 to cover for http timeouts where 100 is the value used when the timeout registry was missing.
            if (m_nWebRequestTimeoutInSeconds < 100)
                m_nWebRequestTimeoutInSeconds = 100;
            m_logger.Debug(tracePrefix, "Web Request Timeout: [{0}]", m_nWebRequestTimeoutInSeconds);
        }

        ~VMHttpClient()
        {
            Disconnect();
        }

        /// <summary>
        /// Keeps only the host part of url; the path is dropped. It always returns true and
        /// performs no network I/O. The certificate callback is added to the process-wide
        /// ServicePointManager, so it applies to every HTTPS request in the process, and each call
        /// adds it again.
        /// </summary>
        public bool Connect(string url, string user, string password)
        {
            int hostStart = 0;
            int hostEnd = 0;

            hostStart = url.IndexOf("://");
            if (hostStart >= 0)
            {
                hostStart += "://".Length;
            }
            else
            {
                hostStart = 0;
            }

            hostEnd = url.IndexOf("/", hostStart);
            if (hostEnd < 0)
                hostEnd = url.Length;

            m_host = url.Substring(hostStart, hostEnd - hostStart);

            m_userName = user;
            m_password = password;
            // Perform the initialization for web services that we skip by using userNameTokens.
            System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                                            ValidateRemoteCertificate;
            return true;
        }

        public void Disconnect()
        {
            try
            {
            }
            catch (System.Exception ex)
            {
                m_logger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception - {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Addresses the datastore through the host given to Connect and the named datacenter,
        /// using the session cookies of the service connection. It returns false after logging when
        /// the transfer fails.
        /// </summary>
        public bool DownloadFile(string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName, string localFile)
        {
            // Download a file from a datastore
            string url = FormURL(strFileName, strVMFolderName, strDatastoreName, strDatacenterName);
            if (!_DownloadFile(localFile, url))
            {
                m_logger.error("Failed to download file {0} from {1}", localFile, url);
                return false;
            }
            return true;
        }

        // Gets the url for downloading/uploading a file to/from a datastore
        public bool GetDownloadFileUrl(string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName, out string url)
        {
            // Produces the same URL that DownloadFile and UploadFile request, so a caller can pass
            // it elsewhere, for example to getSessionTicket.
            url = FormURL(strFileName, strVMFolderName, strDatastoreName, strDatacenterName);
            return true;
        }

        /// <summary>
        /// Targets a host directly with the fixed datacenter path used by FormHostURL, and
        /// authenticates only with credentials and the shared session cookies.
        /// </summary>
        public bool DownloadFileFromHost(string esxHostName, string strFileName, string strVMFolderName, string strDatastoreName, string localFile)
        {
            string url = FormHostURL(esxHostName, strFileName, strVMFolderName, strDatastoreName);
            if (!_DownloadFile(localFile, url))
            {
                m_logger.error("Failed to download file {0} from {1}", localFile, url);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The lock spans acquiring the ticket and the whole download, so two ticketed downloads in
        /// this instance never overlap. An empty ticket means acquisition failed, and
        /// getSessionTicket has already logged the exception.
        /// </summary>
        public bool DownloadFileUsingTicket(string esxHostName,
                                            string strFileName,
                                            string strVMFolderName,
                                            string strDatastoreName,
                                            string localFile)
        {
            string url = FormHostURL(esxHostName, strFileName, strVMFolderName, strDatastoreName);
            lock(m_ticketLock)
            {
                string ticketID = getSessionTicket(url, "httpGet");
                if (string.IsNullOrEmpty(ticketID))
                {
                    m_logger.error("Failed to get the ticket for the ESX Host {0}", esxHostName);
                    return false;
                }
                // The ticket is bound to this exact URL and to the GET method, so the URL passed
                // to the download must be the same string that was sent when the ticket was
                // requested.
                Cookie cookie = CreateTicketCookie(url, ticketID);
                return _DownloadFile(localFile, url, cookie);
            }
        }

        public bool UploadFile(string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName, string localFile)
        {
            // Upload a file to a datastore
            string url = FormURL(strFileName, strVMFolderName, strDatastoreName, strDatacenterName);
            if (!_UploadFile(localFile, url))
            {
                m_logger.error("Failed to upload file {0} to {1}", localFile, url);
                return false;
            }
            return true;
        }
       
        public bool UploadFileToHost(string esxHostName, string strFileName, string strVMFolderName, string strDatastoreName, string source)
        {
            string url = FormHostURL(esxHostName, strFileName, strVMFolderName, strDatastoreName);
            if (!_UploadFile(source, url))
            {
                m_logger.error("Failed to download file {0} from {1}", source, url);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks for a ticket valid for PUT on the built URL. Because a cookie is passed on,
        /// _UploadFile_HttpWebRequest skips its preliminary session request.
        /// </summary>
        public bool UploadFileUsingTicket(string esxHostName,
                                            string strFileName,
                                            string strVMFolderName,
                                            string strDatastoreName,
                                            string source)
        {
            string url = FormHostURL(esxHostName, strFileName, strVMFolderName, strDatastoreName);
            string ticketID = getSessionTicket(url, "httpPut");
            if (string.IsNullOrEmpty(ticketID))
            {
                m_logger.error("Failed to get the ticket for the ESX Host {0}", esxHostName);
                return false;
            }
            Cookie cookie = CreateTicketCookie(url, ticketID);
            bool retval =  _UploadFile(source, url, cookie);
            return retval;
        }

        private Cookie CreateTicketCookie(string url, string ticketID)
        {
            Cookie cookieObj = new Cookie();
            cookieObj.Version = 0;
            cookieObj.Path = "/";
            string cookieName = "vmware_cgi_ticket";
            int hostNameStart = url.IndexOf("https://") + "https://".Length;
            int hostNameEnd = url.IndexOf("/", hostNameStart + 1);
            string hostName = url.Substring(hostNameStart, hostNameEnd - hostNameStart);
            // For an IPv6 host, the cookie is returned with only a name and value. Its domain is
            // supplied later by AddCookieToIPv6AddressedHost, which adds it against a
            // bracketed-address Uri.
            if (IsHostNameIPv6Address(hostName))
            {
                return new Cookie(cookieName, ticketID);
            }

            // Discard makes it a session cookie, so it is not kept beyond the container's
            // lifetime.
            cookieObj.Domain = hostName;
            cookieObj.Discard = true;
            cookieObj.Expired = false;
            cookieObj.Name = cookieName;
            cookieObj.Value = ticketID;
            return cookieObj;
        }
        /// <summary>
        /// Sends url and httpMethod ("httpGet" or "httpPut" in this class) to the session manager
        /// of the live service connection and returns the ticket id. On any exception it logs at
        /// debug level and returns an empty string, which callers treat as failure.
        /// </summary>
        public string getSessionTicket(string url, string httpMethod)
        {
            string tracePrefix = "getSessionTicket";
            Vim25Api.SessionManagerHttpServiceRequestSpec spec = new Vim25Api.SessionManagerHttpServiceRequestSpec();
            spec.url = url;
            spec.method = httpMethod;
            Vim25Api.ManagedObjectReference _sessionMgr = m_utils._mconnection.ServiceContent.sessionManager;
            try
            {
                Vim25Api.SessionManagerGenericServiceTicket ticket = m_utils._mconnection.Service.AcquireGenericServiceTicket(_sessionMgr, spec);
                return ticket.id;
            }
            catch (Exception e)
            {
                m_logger.Debug(tracePrefix, "Exception in AcquireGenericServiceTicket - {0}",e.Message);
                return "";
            }
        }

        // Forms the url for a file on a datastore
        public string FormURL(string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName)
        {
            // Compares the version of the connection from Connect, not of a specific host, against
            // 670.
            bool doubleEncodeUrl = false;
            // For Hosts version less than 6.7 we need to double encode, if the version is mixed
            if (m_utils._mconnection.GetConnectionVersion() < 670)
                doubleEncodeUrl = true;
            return _FormURL(m_host, strFileName, strVMFolderName, strDatastoreName, strDatacenterName, doubleEncodeUrl);
        }

        /// <summary>
        /// Used for direct host access. The datacenter name is always "ha-datacenter", and the
        /// encoding choice depends on the version reported for this particular host.
        /// </summary>
        private string FormHostURL(string strHostName, string strFileName, string strVMFolderName, string strDatastoreName)
        {
            string strDatacenterName = "ha-datacenter";
            bool doubleEncodeUrl = false;
            // For Hosts version less than 6.7 we need to double encode, if we are directly connecting to the host.
            if (m_utils.GetHostVersion(strHostName) < 670)
                doubleEncodeUrl = true;
            return _FormURL(strHostName, strFileName, strVMFolderName, strDatastoreName, strDatacenterName, doubleEncodeUrl);
        }

        /// <summary>
        /// Shared by FormURL and FormHostURL. Folder and file names are escaped exactly once, while
        /// the datacenter and datastore query values may be escaped twice.
        /// </summary>
        private string _FormURL(string hostName, string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName, bool doubleEncodeUrl)
        {
            // A bare IPv6 literal must be bracketed to be valid in a URL. A host that already
            // starts with '[' is left as it is.
            if (IsHostNameIPv6Address(hostName) && hostName[0] != '[')
                hostName = '[' + hostName + ']';
            // EscapeDataString also escapes "/", so a folder name such as "a/b" becomes the single
            // path segment "a%2Fb".
            string strEncodedDS = Uri.EscapeDataString(strDatastoreName);
            string strEncodedDC = Uri.EscapeDataString(strDatacenterName);
            // Re-escaping every "%" double-encodes the value. The datastore "ds 1" becomes
            // "ds%201" and then "ds%25201", while "ha-datacenter" has no "%" and stays unchanged.
            if (doubleEncodeUrl)
            {
                strEncodedDS = strEncodedDS.Replace("%", "%25");
                strEncodedDC = strEncodedDC.Replace("%", "%25");
            }
            string url = String.Format("https://{0}/folder/{1}/{2}?dcPath={3}&dsName={4}",
                                       hostName,
                                       Uri.EscapeDataString(strVMFolderName),
                                       Uri.EscapeDataString(strFileName),
                                       strEncodedDC, // We are assuming that the user is able to spell / escape for Datacenter (due to the use of EscapeDataString)
                                       strEncodedDS);
            return url;
        }

        /// <summary>
        /// Every request made through this method shares the service connection's cookie container
        /// object. A ticket cookie added to a request is therefore added to that shared container,
        /// which is why SubmitHttpRequest locks on it.
        /// </summary>
        private HttpWebRequest CreateHttpWebRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = new NetworkCredential(m_userName, m_password);
            request.CookieContainer = m_utils._mconnection.Service.CookieContainer;
            // The default floor of 100 seconds gives 100000 ms. Uploads override this with -1.
            request.Timeout = m_nWebRequestTimeoutInSeconds * 1000;
            return request;
        }
        /// <summary>
        /// An empty source sends a PUT with no body. _UploadFile_HttpWebRequest uses that form to
        /// open a session, and the debug message is logged only for a real file.
        /// </summary>
        public bool _UploadFile(string source, string url, Cookie cookie = null)
        {
            bool useWebClient = false;

            if (!string.IsNullOrEmpty(source))
                m_logger.debug("Uploading file {0} to {1}", source, url);
            if (useWebClient)
                return _UploadFile_WebClient(source, url, cookie);
            else
                return _UploadFile_HttpWebRequest(source, url, cookie);

        }

        /// <summary>
        /// Uses the ticket cookie in a fresh container when one is given, otherwise the shared
        /// session container, then times the synchronous upload. Any exception, including an HTTP
        /// error status, is logged and returns false.
        /// </summary>
        public bool _UploadFile_WebClient(string source, string url, Cookie cookie=null)
        {
            try
            {
                using (VMWebClient webClient = new VMWebClient())
                {
                    if (cookie != null)
                    {
                        // Concrete cookie specified, put it at its own cookie container and use than for the request
                        CookieContainer cookieContainer = new CookieContainer();
                        cookieContainer.Add(cookie);
                        webClient.SetCredentials(m_userName, m_password, cookieContainer);
                    }
                    else
                    {
                        // Use the global cookie container with the session cookie
                        webClient.SetCredentials(m_userName, m_password, m_utils._mconnection.Service.CookieContainer);
                    }
                    // Stop receives the file length in bytes, so Speed reports throughput for the
                    // whole file across the single upload call.
                    ThroughputStopwatch watch = new ThroughputStopwatch();
                    System.IO.FileInfo fileInfo = new FileInfo(@source);
                    watch.Start();
                    webClient.DoUploadFile(url, source);
                    watch.Stop(fileInfo.Length);
                    m_logger.debugLvl(2, "Total {0} bytes in {1} @ {2:0.00} MB/Sec", fileInfo.Length, watch.Elapsed.ToString(@"hh\:mm\:ss"), watch.Speed());
                }
            }
            catch (Exception e)
            {
                m_logger.error("exception uploading file {0} - {1} {2}", source, e.Message, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Streams the file as a chunked PUT body, then reads the response. An empty source sends a
        /// bodiless PUT. Both streams opened here are closed in the finally block on every return
        /// path, and a missing or unopenable file returns false before any request is made.
        /// </summary>
        public bool _UploadFile_HttpWebRequest(string source, string url, Cookie cookie = null)
        {

            FileStream stream = null;
            Stream fileStream = null;
            try
            {

                HttpWebResponse httpResponse = null;
                HttpWebRequest httpRequest = null;
                if (source.Length > 0)
                {
                    if (!File.Exists(source))
                    {
                        m_logger.error("File {0} source does not exist", source);
                        return false;
                    }
                    try
                    {
                        stream = new FileStream(source, FileMode.Open, FileAccess.Read);
                    }
                    catch (System.Exception ex)
                    {
                        m_logger.error("Failed to open file {0} - {1}", source, ex.Message);
                        return false;
                    }
                    // The nested call takes the empty-source path, sending a bodiless PUT with the
                    // shared session cookies. Its result is ignored, and it runs only for
                    // uncookied uploads of a real file.
                    if (cookie == null)
                        _UploadFile("", url);// Create a invalid request to create a session with the vm. Else the communication would fail in case of 503 
                }
                httpRequest = CreateHttpWebRequest(url);
                if(cookie != null)
                {
                    // Host is the URL authority, which is bracketed for IPv6. Removing the first
                    // and last characters turns "[fe80::1]" into "fe80::1". Any other host yields
                    // a string that is not IPv6, so the else branch adds the cookie normally.
                    string hostName = httpRequest.Host.Substring(1, httpRequest.Host.Length - 2);
                    if(IsHostNameIPv6Address(hostName))
                        AddCookieToIPv6AddressedHost(ref httpRequest, cookie, hostName);
                    else
                        httpRequest.CookieContainer.Add(cookie);
                }
                httpRequest.Method = "PUT";
                httpRequest.PreAuthenticate = true;
                httpRequest.KeepAlive = false;
                httpRequest.Proxy = null;
                // -1 lets the transfer run with no time limit, replacing the registry-based
                // timeout set in CreateHttpWebRequest.
                httpRequest.Timeout = -1;
                if (source.Length > 0)
                {
                    // With buffering off and chunked encoding, the file is sent as it is read
                    // instead of being held in memory first, so the length need not be known in
                    // advance.
                    httpRequest.AllowWriteStreamBuffering = false;
                    httpRequest.SendChunked = true;
                    httpRequest.ContentType = "application/octet-stream";
                    fileStream = httpRequest.GetRequestStream();
                    // After the request stream is obtained, the code pauses one second before
                    // writing the first byte.
                    System.Threading.Thread.Sleep(1000);
                    if (!CopyStream(stream, fileStream))
                    {
                        return false;
                    }
                    fileStream.Close(); // ends the chunked body; the response comes only after it
                }

                // Send a request
                if (!SubmitHttpRequest(httpRequest, out httpResponse))
                {
                    return false;
                }
                httpResponse.Close(); // frees the connection for the next request
                return true;
            }
            finally
            {
                if (stream != null) stream.Close();
                if (fileStream != null) fileStream.Close();
            }
        }

        /// <summary>
        /// Sends a GET and, when destination is non-empty, writes the body to that file, creating
        /// or truncating it. With an empty destination, only the request's success is checked. The
        /// response is always closed in the outer finally block.
        /// </summary>
        public bool _DownloadFile(string destination, string url, Cookie cookie = null)
        {
            HttpWebResponse httpResponse = null;
            HttpWebRequest httpRequest = CreateHttpWebRequest(url);

            httpRequest.Method = "GET";
            if (cookie != null)
            {
                string hostName = httpRequest.Host.Substring(1, httpRequest.Host.Length - 2);
                if (IsHostNameIPv6Address(hostName))
                    AddCookieToIPv6AddressedHost(ref httpRequest, cookie, hostName);
                else
                    httpRequest.CookieContainer.Add(cookie);
            }
            try
            {
                if (!SubmitHttpRequest(httpRequest, out httpResponse))
                {
                    return false;
                }
                // Only a successful HttpWebResponse reaches this point, because SubmitHttpRequest
                // returns false for error statuses and exceptions.
                if (destination.Length > 0)
                {
                    Stream stream = null;
                    FileStream fileStream = null;
                    try
                    {
                        stream = httpResponse.GetResponseStream();
                        try
                        {
                            // The file is opened only after the server has answered, so a failed
                            // request leaves an existing file at destination untouched.
                            fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write);
                        }
                        catch (System.Exception ex)
                        {
                            m_logger.error("Failed to open file {0} - {1}", destination, ex.Message);
                            return false;
                        }
                        if (!CopyStream(stream, fileStream))
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        if (stream != null) stream.Close();
                        if (fileStream != null) fileStream.Close();
                    }
                }
            }
            finally
            {
                // The response is closed even when opening or copying the file fails, which
                // releases the connection for later requests.
                if (httpResponse != null) httpResponse.Close();
            }


            return true;
        }

        /// <summary>
        /// Copies input to output until Read returns 0 and returns false if any read or write
        /// throws. Neither stream is closed here. The callers close them.
        /// </summary>
        private bool CopyStream(Stream input, Stream output)
        {
            bool success = false;

            ThroughputStopwatch stopWatchInput = new ThroughputStopwatch();
            ThroughputStopwatch stopWatchOutput = new ThroughputStopwatch();
            ThroughputStopwatch total = new ThroughputStopwatch();
            Int64 numberOfBytesTransferred = 0;

            total.Start();
            try
            {
                // A 1 MB buffer means each loop moves at most 1048576 bytes.
                int bufferSize = 1048576;   // Use a 1MB Buffer
                byte[] buffer = new byte[bufferSize];
                int bytesToCopy = 0;
                do
                {
                    stopWatchInput.Start();
                    // Read may return fewer bytes than requested. Only a return of 0 ends the
                    // loop, so short reads do not end the copy early.
                    bytesToCopy = input.Read(buffer, 0, buffer.Length);
                    stopWatchInput.Stop(bytesToCopy);
                    if (bytesToCopy > 0)
                    {
                        stopWatchOutput.Start();
                        output.Write(buffer, 0, bytesToCopy);
                        stopWatchOutput.Stop(bytesToCopy);
                        numberOfBytesTransferred += bytesToCopy;
                    }
                }
                while (bytesToCopy > 0);
                success = true;
            }
            catch (Exception e)
            {
                m_logger.error("Failed copy file with error {0}", e.Message.ToString());
            }

            // This runs on both success and failure, so the log shows how many bytes were moved
            // before any error.
            total.Stop(numberOfBytesTransferred);
            m_logger.debugLvl(2, "Transferred {0} bytes in {1} @ {2:0.00} MB/Sec", numberOfBytesTransferred, total.Elapsed.ToString(@"hh\:mm\:ss"), total.Speed());
            return success;
        }

        /// <summary>
        /// Returns true only with a usable HttpWebResponse, which the caller must close. Error HTTP
        /// statuses such as 404 or 503 arrive from GetResponse as WebException and return false,
        /// with the URI logged.
        /// </summary>
        private bool SubmitHttpRequest(HttpWebRequest httpRequest, out HttpWebResponse httpResponse)
        {
            WebResponse response = null;
            httpResponse = null;
            try
            {
                // Submit cookie container value under the lock to avoid data loss and ticket mixups.
                lock (httpRequest.CookieContainer)
                {
                    // Requests built by CreateHttpWebRequest share one container, so this lock
                    // serializes the response phase of all of them, ticketed or not. Downloads
                    // read the body after the lock is released.
                    response = httpRequest.GetResponse();
                }
            }
            catch (WebException webException)
            {
                m_logger.error("Failed to submit request {0}, {1}", httpRequest.RequestUri, webException.Message);
                return false;
            }
            catch (Exception e)
            {
                m_logger.error("Exception sending Request - {0}", e.ToString());
                return false;
            }

            // WebRequest.Create can return other response types for non-HTTP schemes, and this
            // check rejects them.
            if (!(response is HttpWebResponse))
            {
                m_logger.error("Received a response that is not a HttpWebResponse");
                return false;
            }
            httpResponse = (HttpWebResponse)response;
            return true;
        }

        /// <summary>
        /// Registered by Connect. It returns true whatever the chain or policy errors are, so every
        /// server certificate is accepted.
        /// </summary>
        private static Boolean ValidateRemoteCertificate(
           object sender,
           X509Certificate certificate,
           X509Chain chain,
           SslPolicyErrors policyErrors)
        {
            // Allow self-signed certificates.
            return true;
        }

        /// <summary>
        /// Uri.CheckHostName classifies the string. A DNS name or IPv4 address returns false.
        /// </summary>
        private bool IsHostNameIPv6Address(string hostName)
        {
            return Uri.CheckHostName(hostName) == UriHostNameType.IPv6;
        }

        /// <summary>
        /// The cookie is registered under a bracketed https Uri for the address, and the container
        /// derives the cookie's domain from it. This is needed because CreateTicketCookie leaves
        /// the domain unset for IPv6 hosts.
        /// </summary>
        private void AddCookieToIPv6AddressedHost(ref HttpWebRequest request, Cookie cookietoAdd, String domain)
        {
            request.CookieContainer.Add(new Uri("https://["+ domain + "]"), cookietoAdd);
        }
    }

    /// <summary>
    /// Customizes each WebRequest that WebClient creates so that it carries the stored credentials
    /// and cookie container and bypasses any proxy.
    /// </summary>
    class VMWebClient : WebClient
    {
        string m_userName;
        string m_password;
        CookieContainer m_cookieContainer;
        /// <summary>
        /// Must be called before any upload, because GetWebRequest copies these fields into every
        /// request it creates.
        /// </summary>
        public void SetCredentials(string userName, string password, CookieContainer cookieContainer)
        {
            m_userName = userName;
            m_password = password;
            m_cookieContainer = cookieContainer;
        }
        /// <summary>
        /// Returns true whenever UploadFile returns. A failed upload surfaces as an exception,
        /// which _UploadFile_WebClient catches.
        /// </summary>
        public bool DoUploadFile(string url, string source)
        {
            Uri address = new Uri(url);
            // Using the UploadFile API also sets the Expect Header (used as workaround for 503 error) but with Content-Type as application/octet-stream
            // The Expect header with Content type sometimes causes a 503
            UploadFile(address, "PUT", source);
            return true;
        }
        /// <summary>
        /// The base request is replaced only when it is an HttpWebRequest, and requests for other
        /// schemes pass through unchanged.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // Overriden to customize the credentials and Headers
            HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;
            if (request != null)
            {
                // Update the credentials
                request.Credentials = new NetworkCredential(m_userName, m_password);
                request.CookieContainer = m_cookieContainer;
                request.Proxy = null;
                // The proxy can be disabled at system level by using the command netsh winhttp set proxy proxy-server="direct" bypass-list="*"
            }
            return request;
        }

        protected override void OnUploadFileCompleted(
                UploadFileCompletedEventArgs e)
        {
            // Overriden to indicate the event end
            base.OnUploadFileCompleted(e);

            // When an upload finishes with an EventWaitHandle as its user state, the handle is
            // signalled so a thread waiting on it can continue. Any other user state is ignored.
            if (e.UserState is System.Threading.EventWaitHandle)
            {
                System.Threading.EventWaitHandle eventEnd =
                e.UserState as System.Threading.EventWaitHandle;
                eventEnd.Set();
            }
        }

        protected override void OnUploadProgressChanged(UploadProgressChangedEventArgs e)
        {
            base.OnUploadProgressChanged(e);
        }
    }
}
