/*
 * Defines an abstract tag service that connects once and resolves tag or category identifiers into
 * lists of managed object references. getInstance always builds a VMTagsRestAPI, which supplies
 * the connection step and the tag queries. Connect caches its first result in two flags, and
 * CheckTagsSupported relies on that cache. GetTagAssignments parses its id into a category and tag
 * pair, then passes them to GetTaggedObjList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;
using CVVSWrapperLibManaged;
using System.Security.Cryptography;
using RestSharp;
using Vim25Api;

namespace VISDKWrapper
{
    #region VMTags

    public abstract class VMTags
    {
        protected SvcConnection m_connection = null;
        protected EvDebugWrapper m_logger = null;
        protected VMUtils m_vmUtils = null;
        protected bool m_connected = false;
        /// <summary>
        /// Once this is set, Connect returns false without calling _Connect again. A failed
        /// connection is therefore never retried on the same instance.
        /// </summary>
        protected bool m_connectFailed = false;
        protected String m_lastErrorString = "";
        /// <summary>
        /// Public, static and not readonly, so any code can reassign this shared value.
        /// </summary>
        public static String VM_MOREF_ENTITY_TYPE = "VirtualMachine-";

        #region Public Methods

        // Get an instance of the VMTags object.
        public static VMTags getInstance(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _vmUtils)
        {
            return new VMTagsRestAPI(_connection, _logger, _vmUtils);
        }


        // Get a pointer to the error string of the last result.
        public String GetLastErrorString()
        {
            return m_lastErrorString;
        }

        // Connect to the server
        public bool Connect()
        {
            // Checking success first means a connected instance stays connected, whatever happens
            // to the failure flag.
            if (m_connected)
            {
                return true;
            }
            else if (m_connectFailed)
            {
                return false;
            }

            bool rc = _Connect();

            if (rc)
            {
                m_connected = true;
            }
            else
            {
                m_connectFailed = true;
            }

            return rc;
        }

        /// <summary>
        /// Support is judged only by whether a connection can be made. After one failure, this
        /// keeps returning false.
        /// </summary>
        public bool CheckTagsSupported()
        {
            return Connect();
        }

        public bool GetTagAssignments(String id, out List<ManagedObjectReference> morefs)
        {
            morefs = null;
            STagInfoLib tag = new STagInfoLib();
            STagCategoryInfoLib category = null;

            // id could be either <tag id> or <category>/<tag>
            if (id.Contains(":") && id.Contains("InventoryServiceTag"))
            {
                // format is <entity type>:<entity id>
                tag.id = id;
            }
            else if (id.Contains(":") && id.Contains("InventoryServiceCategory"))
            {
                category = new STagCategoryInfoLib();
                category.id = id;
                // Setting tag to null means only the category id is passed on.
                tag = null;
            }
            else if (id.Contains("/"))
            {
                // this is  not an id. so lookup by name
                category = new STagCategoryInfoLib();
                // Only the first two parts are used. "Env/Prod" gives category Env and tag Prod,
                // "Env/Prod/X" drops X, and "Env/" gives an empty tag name.
                String[] parts = id.Split('/');
                category.name = parts[0];
                tag.name = parts[1];
            }
            else
            {
                category = new STagCategoryInfoLib();
                category.name = id;
                // A plain name such as "Env" is read as a category, with the tag name "*".
                tag.name = "*";
            }

            return GetTaggedObjList(category, tag, out morefs);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Called at most once per instance, through Connect.
        /// </summary>
        abstract internal bool _Connect();

        abstract internal bool GetCategoryList(out List<STagCategoryInfoLib> categories);
        abstract internal bool GetTagsForCategoryId(STagCategoryInfoLib categoryId, out List<STagInfoLib> tags);
        abstract internal bool GetTaggedObjList(STagCategoryInfoLib category, STagInfoLib tag, out List<ManagedObjectReference> taggedObjList);
        abstract internal bool GetTagsForVM(String vmMoref, out List<SInventoryInfoLib> tagsList);
        abstract internal bool AttachTagsToVM(String vmMoref, List<SInventoryInfoLib> tagsList);
        abstract internal bool GetVMInfoListForTag(String name, String id, out List<ManagedObjectReference> morefList);
        abstract internal bool GetVMInfoListForCategory(String name, String id, out List<ManagedObjectReference> morefList);

        #endregion
    } // VMTags

    #endregion



}
