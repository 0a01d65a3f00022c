/*
 * Routes storage policy calls for one vCenter connection to one of two backends. The SOAP client
 * is created in the constructor. A REST client is added by Connect only when the connection
 * version is at least 700 and its own Connect succeeds. Lookups (profile for a VM or disk, profile
 * by name, name by id, compatible datastores) go to REST when it exists and to SOAP otherwise,
 * while create, delete and capability checks always use SOAP. Connect must run before any other
 * call, since it hands the session cookie to the SOAP client. Profile names looked up by id are
 * cached here for the object's lifetime.
 */
using CVVSWrapperLibManaged;
using RestSharp;
using System;
using System.Collections.Generic;

namespace VISDKWrapper
{
    internal class PbmWrapper
    {
        EvDebugWrapper m_logger;
        SvcConnection m_connection;
        PbmWrapper_Soap m_soapWrapper;
        PbmWrapper_Rest m_restWrapper;
        /// <summary>
        /// Set once SOAP connects, even when REST fails, so later Connect calls return true at once
        /// and never retry the REST connection.
        /// </summary>
        private bool m_connected = false;
        /// <summary>
        /// Maps a profile id to its name; entries are never removed, and ClearCachedProfiles does
        /// not touch this cache.
        /// </summary>
        Dictionary<string, string> m_profileNameCache = new Dictionary<string, string>();

        public PbmWrapper(EvDebugWrapper logger, SvcConnection connection)
        {
            m_logger = logger;
            m_connection = connection;
            m_soapWrapper = new PbmWrapper_Soap(logger);
        }

        public bool Connect()
        {
            if (m_connected)
                return true;

            String sessionCookie = m_connection.GetSessionCookie();
            // On SOAP failure Connect returns false with m_connected still false, so the next call
            // starts again from the beginning.
            if (!m_soapWrapper.Connect(m_connection.Url, sessionCookie))
            {
                return false;
            }

            // Only need to configure a connection on 7.0+
            if (m_connection.GetConnectionVersion() >= 700)
            {
                m_restWrapper = new PbmWrapper_Rest(m_logger, m_connection);
                if (!m_restWrapper.Connect())
                {
                    m_logger.error("Failed to connect to Pbm Rest API");
                    // Nulling the field sends every later lookup to SOAP; a failed REST connect
                    // does not make Connect fail.
                    m_restWrapper = null;
                }
            }

            m_connected = true;
            return true;
        }
        
        public string CreateProfile(string profileName, string capabilityId)
        {
            return m_soapWrapper.CreateProfile(profileName, capabilityId);
        }

        public bool DoesStoragePolicyCapabilityExists(string capabilityId)
        {
            return m_soapWrapper.DoesStoragePolicyCapabilityExists(capabilityId);
        }

        public bool DeleteProfile(string profileName)
        {
            return m_soapWrapper.DeleteProfile(profileName);
        }

        public string FindProfileForVirtualMachine(string vcUuid, string vmMorefValue)
        {
            if (m_restWrapper != null)
                return m_restWrapper.FindProfileForVirtualMachine(vmMorefValue);

            return m_soapWrapper.FindProfileForVirtualMachine(vcUuid, vmMorefValue);
        }

        public string FindProfileForVirtualDisk(string vcUuid, string vmMorefValue, int diskKey)
        {
            if (m_restWrapper != null)
                return m_restWrapper.FindProfileForVirtualDisk(vmMorefValue, diskKey);

            return m_soapWrapper.FindProfileForVirtualDisk(vcUuid, vmMorefValue, diskKey);
        }

        /// <summary>
        /// Called after the library changes a VM's policies; only the REST backend caches them.
        /// </summary>
        public void ClearCachedProfiles()
        {
            if (m_restWrapper != null)
                m_restWrapper.ClearCachedProfiles();
        }

        public string FindProfileByName(string profileName)
        {
            if (m_restWrapper != null)
                return m_restWrapper.FindProfileByName(profileName);

            return m_soapWrapper.FindProfileByName(profileName);
        }

        public string GetProfileName(string strProfileId)
        {
            // Only non-empty names are cached, so an id that failed or found nothing is asked for
            // again on the next call.
            string strName = "";
            if (m_profileNameCache.TryGetValue(strProfileId, out strName))
                return strName;

            if (m_restWrapper != null)
                strName = m_restWrapper.GetProfileName(strProfileId);
            else
                strName = m_soapWrapper.GetProfileName(strProfileId);

            if (!string.IsNullOrEmpty(strName))
                m_profileNameCache.Add(strProfileId, strName);

            return strName;
        }

        public bool CheckProfileForCapability(string strProfileId, string capabilityId)
        {
            return m_soapWrapper.CheckProfileForCapability(strProfileId, capabilityId);
        }

        /// <summary>
        /// The backends differ on an empty answer: REST gives null when no datastore is compatible,
        /// and SOAP gives an empty list when every hub errors.
        /// </summary>
        public List<string> GetCompatibleDatastores(string storagePolicyID, List<string> dsMorefList)
        {
            if (m_restWrapper != null)
                return m_restWrapper.GetCompatibleDatastores(storagePolicyID, dsMorefList);

            return m_soapWrapper.GetCompatibleDatastores(storagePolicyID, dsMorefList);
        }
    }
}
