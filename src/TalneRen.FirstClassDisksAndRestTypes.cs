/*
 * Creates and deletes first-class virtual disks and lists the connected hosts that mount a
 * datastore, as part of the TalneRen partial class. It also defines the data-contract classes used
 * as JSON bodies for tagging and storage-policy REST calls. Each disk operation first resolves the
 * datastore name to a managed object reference through vmUtils. It then calls the
 * vStorageObjectManager from _connection.ServiceContent and blocks in vmUtils.WaitForTask until
 * the task yields a result string. Failures come back as false, and a failed task's result string
 * is kept in lastErrorString. Most response classes wrap their payload in one property named
 * value, so a body whose top-level field is value deserializes into them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Vim25Api;

using CVVSWrapperLibManaged;

using System.ServiceModel;
using System.Timers;
using System.Threading;
using RestSharp;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using System.Web;
using System.Runtime.Serialization.Json;

namespace VISDKWrapper
{
    public partial class TalneRen
    {
        static System.Timers.Timer c_diskLeaseRefreshTimer = null;
        static int c_diskLeaseRefreshTimerThreadCount = 0;
        static Object c_diskLeaseRefreshTimerThreadCountLock = new Object();

        /// <summary>
        /// capacity goes unchanged into capacityInMB, so the caller supplies megabytes; for
        /// example, 10240 requests a 10240 MB disk. The method returns false if the datastore name
        /// does not resolve or the creation task does not report success.
        /// </summary>
        public bool CreateFirstClassDisk(string strDiskName, string strDatastoreName, long capacity , bool thin ,bool eagerZero)
        {
            ManagedObjectReference datastoreMoref = vmUtils.GetDatastoreMoref(strDatastoreName, "", null);
            if (datastoreMoref == null)
            {
                logger.debug("Failed to find datastore {0}", strDatastoreName);
                return false;
            }

            VslmCreateSpec spec = new VslmCreateSpec();
            spec.name = strDiskName;
            spec.capacityInMB = capacity;

            VslmCreateSpecDiskFileBackingSpec specBacking = new VslmCreateSpecDiskFileBackingSpec();
            specBacking.datastore = datastoreMoref;
            // Provisioning type value could be - thin,  eagerZeroedThick,  lazyZeroedThick
            if (thin)
                specBacking.provisioningType = "thin";
            else
            {
                // eagerZero is consulted only when thin is false. For example, thin=true with
                // eagerZero=true still gives "thin", and thin=false with eagerZero=false gives
                // "lazyZeroedThick".
                if (eagerZero)
                {
                    specBacking.provisioningType = "eagerZeroedThick";
                }
                else
                {
                    specBacking.provisioningType = "lazyZeroedThick";
                }
            }

            spec.backingSpec = specBacking;

            ManagedObjectReference taskMoRef = null;
            taskMoRef = _connection.Service.CreateDisk_Task(_connection.ServiceContent.vStorageObjectManager, spec);

            String strResult = vmUtils.WaitForTask(taskMoRef);
            // Only a result exactly equal to "success" counts, because the comparison is ordinal
            // and case-sensitive. Any other string is stored in lastErrorString for the caller to
            // read.
            if (strResult.Equals("success"))
                return true;

            lastErrorString = strResult;
            logger.debug("Create Disk failed - {0}", strResult);
            return false;
        }

        /// <summary>
        /// Finds the disk by name by listing every storage object on the datastore and fetching
        /// each one in turn, which costs one server call per object until a match. Only the first
        /// object whose name matches is deleted.
        /// </summary>
        public bool DeleteFirstClassDisk(string strDiskName, string strDatastoreName)
        {
            ManagedObjectReference datastoreMoref = vmUtils.GetDatastoreMoref(strDatastoreName, "", null);
            if (datastoreMoref == null)
            {
                logger.debug("Failed to find datastore {0}", strDatastoreName);
                return false;
            }

            ID[] allVstorageObjs = _connection.Service.ListVStorageObject(_connection.ServiceContent.vStorageObjectManager, datastoreMoref);
            ID diskId = null;
            // A null list from the server is treated as an empty one, so the loop simply finds
            // nothing.
            foreach (ID oneObjID in allVstorageObjs ?? new ID[0])
            {
                VStorageObject oneObj = _connection.Service.RetrieveVStorageObject(_connection.ServiceContent.vStorageObjectManager, oneObjID, datastoreMoref);
                // Names are compared exactly and case-sensitively, so "Disk1" does not match
                // "disk1".
                if( oneObj.config.name == strDiskName)
                {
                    diskId = oneObjID;
                    break;
                }
            }

            if ( diskId != null)
            {
                ManagedObjectReference taskMoRef = _connection.Service.DeleteVStorageObject_Task(_connection.ServiceContent.vStorageObjectManager, diskId, datastoreMoref);
                string strResult = vmUtils.WaitForTask(taskMoRef);
                if (strResult.Equals("success"))
                    return true;

                lastErrorString = strResult;
                logger.debug("DeleteVStorageObject failed - {0}", strResult);
                return false;
            }
            // If no disk has that name, the method reports success, so deleting an absent disk is
            // not an error.
            return true;
        }

        /// <summary>
        /// The out list is always created, so callers get an empty list rather than null on every
        /// failure path. The result is true only when at least one connected host with a non-empty
        /// name was added.
        /// </summary>
        public bool GetHostListForDatastore(String strDatastoreName, out List<string> strMountedHostsList)
        {
            String STR_Func_Name = "GetHostListForDatastore";

            strMountedHostsList = new List<String>();

            if (String.IsNullOrEmpty(strDatastoreName))
            {
                logger.Error(STR_Func_Name, "Empty datastore name");

                return false;
            }

            try
            {
                ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(strDatastoreName, "", null);

                if (dsMoref == null)
                {
                    logger.Error(STR_Func_Name, "Failed to find moref for datastore: [{0}]", strDatastoreName);
                    return false;
                }

                // The datastore's "host" property holds one DatastoreHostMount per mounting host,
                // and each key is that host's managed object reference. An exception here or in
                // the loop, including a failed cast, is handled by the catch below. Hosts added
                // before the exception stay in the out list.
                DatastoreHostMount[] hostMountInfo = (DatastoreHostMount[])_GetPropFromMoref(dsMoref, "host");
                for (int count = 0; count < hostMountInfo.Length; count++)
                {
                    // Disconnected hosts are skipped, as are hosts whose name lookup comes back
                    // empty.
                    if (vmUtils.IsHostConnected(hostMountInfo[count].key))
                    {
                        String strHostName = vmUtils.GetMorefName(hostMountInfo[count].key);
                        if (!String.IsNullOrEmpty(strHostName))
                        {
                            strMountedHostsList.Add(strHostName);
                        }
                    }
                }

                // For example, three mounts with one host disconnected and one without a name
                // leave a list of one entry, and the method returns true.
                return (strMountedHostsList.Count > 0);
            }
            catch (Exception ex)
            {
                logger.Error(STR_Func_Name, "Exception: [{0}]", ex.ToString());

                return false;
            }

        }

        static bool c_pbmViewPermission = false;
        static bool c_pbmUpdatePermission = false;
        static bool c_pbmPermissionsValid = false;
        static Object c_pbmPermissionsValidLock = new Object();
    }

    /// <summary>
    /// Envelope for a JSON body whose value field is a single string.
    /// </summary>
    [DataContractAttribute]
    internal class ValueIsStr
    {
        [DataMemberAttribute]
        public string value { get; set; }
    }

    /// <summary>
    /// Envelope for a JSON body whose value field is an array of strings.
    /// </summary>
    [DataContractAttribute]
    internal class ValueIsStrList
    {
        [DataMemberAttribute]
        public List<string> value { get; set; }
    }

    [DataContractAttribute]
    internal class ValueIsTagAssociationList
    {
        /// <summary>
        /// Each entry pairs an object id with its type string.
        /// </summary>
        [DataMemberAttribute]
        public List<TagAssociationInfo> value { get; set; }
    }

    [DataContractAttribute]
    internal class ValueIsCategoryInfo
    {
        [DataMemberAttribute]
        public STagCategoryInfoLib value { get; set; }
    }

    [DataContractAttribute]
    internal class ValueIsTagInfo 
    {
        [DataMemberAttribute]
        public STagInfoLib value { get; set; }
    }

    [DataContractAttribute]
    internal class STagInfoLib 
    {
        [DataMemberAttribute]
        public string category_id { get; set; }
        [DataMemberAttribute]
        public string name { get; set; }
        [DataMemberAttribute]
        public string description { get; set; }
        [DataMemberAttribute]
        public string id { get; set; }
        /// <summary>
        /// Kept as plain objects, so their contents are not typed here.
        /// </summary>
        [DataMemberAttribute]
        public object[] used_by { get; set; }

        /// <summary>
        /// Returns the tag name, so a tag shows up by its name wherever it is turned into text.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }

    [DataContractAttribute]
    internal class STagCategoryInfoLib
    {
        [DataMemberAttribute]
        public object[] associable_types { get; set; }
        [DataMemberAttribute]
        public string name { get; set; }
        [DataMemberAttribute]
        public string description { get; set; }
        [DataMemberAttribute]
        public string id { get; set; }
        [DataMemberAttribute]
        public object[] used_by { get; set; }
        /// <summary>
        /// Cardinality is kept as the raw string from the body, with no enum mapping.
        /// </summary>
        [DataMemberAttribute]
        public string cardinality { get; set; }

        public override string ToString()
        {
            return name;
        }
    }

    [DataContractAttribute]
    internal class TagAssociationInfo
    {
        [DataMemberAttribute]
        public string id { get; set; }
        [DataMemberAttribute]
        public string type { get; set; }
    }

    [DataContractAttribute]
    public class ListTagsReq
    {
        /// <summary>
        /// Identifies the object whose tags are wanted as a type and id pair.
        /// </summary>
        public Tags_VMObjID object_id                                   { get; set; }
    }


    [DataContractAttribute]
    public class AttachTagsReq
    {
        /// <summary>
        /// Names the single object that every id in tag_ids is attached to.
        /// </summary>
        public Tags_VMObjID object_id                                   { get; set; }
        public string[]     tag_ids                                     { get; set; }
    }

    [DataContractAttribute]
    public class Tags_VMObjID
    {
        public string type                                              { get; set; }
        public string id                                                { get; set; }
    }

    [DataContractAttribute]
    public class ValueIsAttachTagsResp
    {
        /// <summary>
        /// Envelope whose value holds the outcome of an attach-tags call.
        /// </summary>
        public AttachTagsResp value                                     { get; set; }
    }

    [DataContractAttribute]
    public class AttachTagsResp
    {
        /// <summary>
        /// success gives the overall result, and error_messages carries one entry per reported
        /// error, each with an id, a default text and its arguments.
        /// </summary>
        public bool success                                             { get; set; }
        public AttachTagsResp_Error_Messages[] error_messages           { get; set; }
    }

    [DataContractAttribute]
    public class AttachTagsResp_Error_Messages
    {
        public string[] args                                            { get; set; }
        public string default_message                                   { get; set; }
        public string id                                                { get; set; }
    }

    [DataContractAttribute]
    public class VCenterVMStoragePolicy_Resp
    {
        public VMStoragePolicyInfo value { get; set; }
    }

    [DataContractAttribute]
    public class VMStoragePolicyInfo
    {
        /// <summary>
        /// Each disk entry pairs a key with a value string. The VM home's value is held apart in
        /// vm_home.
        /// </summary>
        public VMStoragePolicyDisk[] disks                              { get; set; }
        public string vm_home                                           { get; set; }
    }

    [DataContractAttribute]
    public class VMStoragePolicyDisk
    {
        public string value                                             { get; set; }
        public string key                                               { get; set; }
    }

    public class VCenterStoragePoliciesList_Resp
    {
        /// <summary>
        /// One summary per storage policy, giving its name, description and policy identifier
        /// string.
        /// </summary>
        public StoragePolicySummary[] value                             { get; set; }
    }

    public class StoragePolicySummary
    {
        public string name                                              { get; set; }
        public string description                                       { get; set; }
        public string policy                                            { get; set; }
    }

    public class CompatibleDatastoresList_Resp
    {
        /// <summary>
        /// Matches a body nested as value.compatible_datastores[].datastore.
        /// </summary>
        public CompatibleDatastoreList value                            { get; set; }
    }

    public class CompatibleDatastoreList
    {
        public CompatibleDatastore[] compatible_datastores              { get; set; }
    }

    public class CompatibleDatastore
    {
        /// <summary>
        /// A public field rather than a property, unlike the other members in these types.
        /// </summary>
        public string datastore;
    }

    public class DatastoreList_req
    {
        /// <summary>
        /// Request body carrying an array of datastore strings.
        /// </summary>
        public string[] datastores;
    }
}
