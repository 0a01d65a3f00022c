/*
 * Opens a REST session by posting basic-auth credentials to the session endpoint, taking the
 * session id from the response cookie of the same name, and adding it as a default header so later
 * GET, PUT and POST calls on the client carry it. Connect must succeed first, because m_client is
 * null until Connect runs. Get and Put report success as a bool and log failures. Post returns a
 * deserialized object or default on exception. Disconnect deletes the session through the same
 * endpoint.
 */
using System;
using System.Web;
using System.Web.Script.Serialization;
using System.Net;
using RestSharp;
using RestSharp.Authenticators;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    public class RestConnection
    {
        protected EvDebugWrapper m_logger;

        private const string LOGIN_URL = "/rest/com/vmware/cis/session";
        /// <summary>
        /// The same name serves as the cookie read from the login response and as the header sent
        /// on later requests.
        /// </summary>
        private const string SESSION_HEADER = "vmware-api-session-id";

        protected RestClient m_client = null;
        protected JavaScriptSerializer m_parser = new JavaScriptSerializer();

        public RestConnection(EvDebugWrapper logger)
        {
            m_logger = logger;
        }

        // Destructor for cleaning up Rest Client
        ~RestConnection()
        {
            // m_client is assigned before the login POST, so even a failed Connect leads to a
            // DELETE here at finalization.
            if (m_client != null)
                Disconnect();
        }

        public bool Connect(string baseUrl, string userName, string password)
        {
            // Create Rest Client
            m_client = new RestClient(baseUrl);
            // The authenticator stays on the client, so basic credentials accompany every later
            // request as well as the session header.
            m_client.Authenticator = new HttpBasicAuthenticator(userName, password);
            RestRequest request = new RestRequest(LOGIN_URL);
            var response = m_client.Post(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                m_logger.error("Rest Connection failed - {0} {1}", response.StatusCode, response.Content);
                return false;
            }

            string session_id = "";
            // If several cookies carry this name, the last one seen wins.
            foreach (var resp_cookie in response.Cookies)
            {
                if (resp_cookie.Name == SESSION_HEADER)
                    session_id = resp_cookie.Value.ToString();
            }

            // An empty id means no matching cookie arrived, even with a 200 status.
            if (string.IsNullOrEmpty(session_id))
            {
                m_logger.error("Failed to find session header");
                return false;
            }

            // Set the session id for all subsequent Rest requests
            m_client.AddDefaultHeader(SESSION_HEADER, session_id);

            m_logger.error("Established REST API connection to [{0}]", m_client.BaseUrl);
            return true;
        }

        public void Disconnect()
        {
            RestRequest request = new RestRequest(LOGIN_URL);
            // Requires a prior Connect, and the DELETE response is not inspected.
            var response = m_client.Delete(request);
        }

        public bool Get(string uri, out string resp)
        {
            resp = "";
            try
            {
                RestRequest request = new RestRequest(uri);
                var response = m_client.Get(request);
                // Any status outside 200 to 299 counts as failure. For example, 204 succeeds with
                // empty content and 404 fails.
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                {
                    m_logger.error("GET request for {0} failed - {1} {2}", uri, response.StatusCode, response.Content);
                    return false;
                }
                resp = response.Content;
                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception submitting GET request for {0} - {1}", uri, e.ToString());
                return false;
            }
        }

        public bool Get<T>(string uri, out T resp)
        {
            resp = default(T);
            try
            {
                RestRequest request = new RestRequest(uri);
                var response = m_client.Get(request);
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                {
                    m_logger.error("GET request for {0} failed - {1} {2}", uri, response.StatusCode, response.Content);
                    return false;
                }
                // A JSON parse error throws into the catch below, leaving resp at default(T) and
                // returning false.
                resp = m_parser.Deserialize<T>(response.Content);
                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception submitting GET request for {0} - {1}", uri, e.ToString());
                return false;
            }
        }

        public bool Put<T>(string uri, T req)
        {
            try
            {
                RestRequest request = new RestRequest(uri);
                // The body is serialized by RestSharp's own JSON support, not by m_parser.
                request.AddJsonBody(req);
                var response = m_client.Put(request);
                m_logger.debug("PUT response for {0} = {1}", uri, response.StatusCode.ToString());
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                {
                    m_logger.error("PUT request for {0} failed - {1} {2}", uri, response.StatusCode, response.Content);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception submitting PUT request for {0} - {1}", uri, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unlike Get and Put, no status check is made. Whatever content comes back is deserialized
        /// into F, and an exception from the request or parsing yields default(F).
        /// </summary>
        public F Post<T, F>(string uri, T body)
        {
            F resp;
            resp = default(F);

            try
            {
                RestRequest request = new RestRequest(uri);
                request.AddJsonBody(body);
                var response = m_client.Post(request);
                resp = m_parser.Deserialize<F>(response.Content);
                m_logger.debug("Post response for {0} = {1}", uri, response.StatusCode.ToString());
                return resp;
            }
            catch (Exception e)
            {
                m_logger.error("Exception submitting Post request for {0} - {1}", uri, e.ToString());
                return resp;
            }
        }
    }
}
