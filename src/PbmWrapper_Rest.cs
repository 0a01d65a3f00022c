/*
 * Answers storage policy lookups through vCenter REST endpoints on the shared SvcConnection. The
 * VM and disk lookups share one cached policy response for the most recently requested VM, guarded
 * by a lock, so asking for a VM and then each of its disks costs one GET. ClearCachedProfiles
 * forces the next such lookup to fetch again. Name searches, id-to-name lookups and datastore
 * compatibility are not cached and make one request per call. Lookups that fail or find nothing
 * return an empty string, and an empty compatibility result returns null.
 */
using RestSharp;
using System.Collections.Generic;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    internal class PbmWrapper_Rest
    {
        EvDebugWrapper m_logger;
        SvcConnection m_connection;

        /// <summary>
        /// The cached response and the moref it belongs to hold one VM at a time, so alternating
        /// between two VMs fetches on every call.
        /// </summary>
        VCenterVMStoragePolicy_Resp m_cachedVMStorageProfileResp;
        string m_cachedVMStorageProfileMoref = "";
        private readonly object m_cacheLock = new object();

        public PbmWrapper_Rest( EvDebugWrapper logger, SvcConnection connection)
        {
            m_logger = logger;
            m_connection = connection;
        }

        /// <summary>
        /// There is no setup to do and success is reported, so PbmWrapper keeps this backend
        /// whenever it creates one.
        /// </summary>
        public bool Connect()
        {
            return true;
        }

        /// <summary>
        /// PbmWrapper sends profile creation, deletion and capability checks to the SOAP backend,
        /// not to these methods.
        /// </summary>
        public string CreateProfile(string profileName, string capabilityId)
        {
            return "";
        }

        public bool DeleteProfile(string profileName)
        {
                return false;
        }

        public string FindProfileForVirtualMachine(string vmMorefValue)
        {
            VCenterVMStoragePolicy_Resp respObj;
            if (!LookupProfileForVirtualMachine(vmMorefValue, out respObj))
                return "";

            return respObj.value.vm_home;
        }

        public string FindProfileForVirtualDisk(string vmMorefValue, int diskKey)
        {
            VCenterVMStoragePolicy_Resp respObj;
            if (!LookupProfileForVirtualMachine(vmMorefValue, out respObj))
                return "";
            
            foreach(VMStoragePolicyDisk disk in respObj.value.disks)
            {
                // Disk keys arrive as strings, so the int key is formatted for comparison: diskKey
                // 2000 matches a disk whose key is "2000". A key that matches no disk returns "".
                if ( disk.key == diskKey.ToString())
                    return disk.value;
            }

            return ""; 
        }

        private  bool LookupProfileForVirtualMachine(string vmMorefValue, out VCenterVMStoragePolicy_Resp resp)
        {
            resp = null;

            lock (m_cacheLock)
            {
                // The fetch stays inside the lock so the cached moref and response always change
                // together. A failed GET leaves both the old moref and the old response, so a
                // retry for the same VM fetches again.
                if (m_cachedVMStorageProfileMoref != vmMorefValue)
                {
                    string restUrl = string.Format("/rest/vcenter/vm/{0}/storage/policy", vmMorefValue);
                    VCenterVMStoragePolicy_Resp fetchedResp;
                    if (!m_connection.RestGet<VCenterVMStoragePolicy_Resp>(restUrl, out fetchedResp))
                        return false;
                    m_cachedVMStorageProfileResp = fetchedResp;
                    m_cachedVMStorageProfileMoref = vmMorefValue;
                }

                resp = m_cachedVMStorageProfileResp;
            }

            return true;
        }

        /// <summary>
        /// Drops the cached response, so the next lookup reads the policies a reconfigure has set.
        /// </summary>
        public void ClearCachedProfiles()
        {
            // Resetting the moref under the same lock keeps a concurrent lookup from reading the
            // moref and response out of step.
            lock (m_cacheLock)
                m_cachedVMStorageProfileMoref = "";
        }

        public string FindProfileByName(string profileName)
        {
            VCenterStoragePoliciesList_Resp respObj;

            string restUrl = string.Format("/rest/vcenter/storage/policies");
            if (!m_connection.RestGet<VCenterStoragePoliciesList_Resp>(restUrl, out respObj))
                return "";

            // The whole policy list is fetched on every call and scanned for the first exact,
            // case-sensitive name match.
            foreach (StoragePolicySummary policy in respObj.value)
            {
                if (policy.name == profileName)
                    return policy.policy;
            }

            m_logger.error("Storage Policy {0} was not found {1} results searched", profileName, respObj.value.Length);
            return "";
        }

        public string GetProfileName(string strProfileId)
        {
            VCenterStoragePoliciesList_Resp respObj;

            string restUrl = string.Format("/rest/vcenter/storage/policies?filter.policies={0}", strProfileId);
            if (!m_connection.RestGet<VCenterStoragePoliciesList_Resp>(restUrl, out respObj))
            {
                return "";
            }

            // Exactly one result is required. Zero or several results both log and give "", which
            // PbmWrapper then leaves out of its name cache.
            if (respObj.value.Length == 1)
            {
                return respObj.value[0].name;
            }

            if (respObj.value.Length == 0)
            {
                m_logger.error("Storage Policy {0} was not found", strProfileId);
            }
            else if (respObj.value.Length > 1)
            {
                m_logger.error("Storage Policy {0} returned {1} results", strProfileId, respObj.value.Length);
            }

            return "";
        }

        public bool CheckProfileForCapability(string strProfileId, string capabilityId)
        {
            return false;
        }

        public List<string> GetCompatibleDatastores(string strProfileId, List<string> dsMorefList)
        {
            List<string> compatibleDs = new List<string>();

            DatastoreList_req reqObject = new DatastoreList_req();
            // The array is sized to the input list, so the copy loop below fills every slot in
            // order.
            reqObject.datastores = new string[dsMorefList.Count];

            string restUrl = string.Format("/rest/vcenter/storage/policies/{0}?action=check-compatibility", strProfileId);

            int i = 0;
            foreach (string dsMoref in dsMorefList)
            {
                reqObject.datastores[i++] = dsMoref;
            }

            var respObject = m_connection.RestPost <DatastoreList_req, CompatibleDatastoresList_Resp >(restUrl, reqObject);

            // An empty compatible list yields null, not an empty list, so callers must test for
            // null.
            if (respObject.value.compatible_datastores.Length == 0)
            {
                m_logger.error("No compatible datastore is found.");
                return null;
            }

            foreach (var compatibleEntity in respObject.value.compatible_datastores)
            {
                m_logger.debug("Compatible Datastore:[{0}]", compatibleEntity.datastore);
                compatibleDs.Add(compatibleEntity.datastore);
            }

            return compatibleDs;
        }
    }
}
