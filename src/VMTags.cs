using System;
using System.Collections.Generic;

namespace VISDKWrapper
{
    /// <summary>
    /// Base for tag access; getInstance picks the implementation, and Connect makes at most one
    /// successful or failed attempt per instance.
    /// </summary>
    public abstract class VMTags
    {
        public static String VM_MOREF_ENTITY_TYPE = "VirtualMachine-";

        protected SvcConnection m_connection = null;
        protected CVVSWrapperLibManaged.EvDebugWrapper m_logger = null;
        protected VMUtils m_vmUtils = null;
        protected Boolean m_connected = false;
        protected Boolean m_connectFailed = false;
        protected String m_lastErrorString = "";

        internal abstract Boolean _Connect();

        /// <summary>
        /// <para> Returns all tag categories known to the specified vCenter.</para>
        /// </summary>
        /// <param name="categories">tag category names and ids.</param>
        /// <returns>true on Success</returns> 
        internal abstract Boolean GetCategoryList(out List<STagCategoryInfoLib> categories);

        /// <summary>
        /// <para> Retrieves the Tags that are part of a category</para>
        /// </summary>
        /// <param name="categoryId">name and id of category.</param>
        /// <param name="tags">Tag names and ids.</param>
        /// <returns>true on Success</returns> 
        internal abstract Boolean GetTagsForCategoryId(STagCategoryInfoLib categoryId, out List<STagInfoLib> tags);

        /// <summary>
        /// Given a category and/or tag name, get all the VMs assigned to any tags in those categories and/or tags.
        /// </summary>
        /// <param name="category">(Optional) - name and id of the category</param>
        /// <param name="tag">(Optional) - name and id of the tag</param>
        /// <param name="taggedObjList">list of VM managed object refs</param>
        /// <returns>true - success, false - failed</returns>
        internal abstract Boolean GetTaggedObjList(STagCategoryInfoLib category, STagInfoLib tag, 
            out List<Vim25Api.ManagedObjectReference> taggedObjList);

        /// <summary>
        /// <para> Retrieves a list of tag names and tagIds that are attached to the specified tag vm unique id.</para>
        /// </summary>
        /// <param name="vmMoref"></param>
        /// <param name="tagsList"></param>
        /// <returns>true on Success</returns> 
        internal abstract Boolean GetTagsForVM(String vmMoref, out List<SInventoryInfoLib> tagsList);
        
        /// <summary>
        /// <para> Sets to the specified tag vm unique id all the specified inventory tags.</para>
        /// </summary>
        /// <param name="vmMoref"></param>
        /// <param name="tagsList"></param>
        /// <returns>true on Success</returns> 
        internal abstract Boolean AttachTagsToVM(String vmMoref, List<SInventoryInfoLib> tagsList);

        /// <summary>
        /// <para> Retrieves a list of vm managed object references that are attached to the VM inventory tag.</para>
        /// </summary>
        /// <param name="name" > name in format "category/tag" e.g cat1/tag1</param>
        /// <param name="id">Unique id of the VM inventory tag</param>
        /// <param name="morefList">list of vm managed object references.</param>
        /// <returns>true on Success</returns> 
        internal abstract Boolean GetVMInfoListForTag(String name, String id, out List<Vim25Api.ManagedObjectReference> morefList);

        /// <summary>
        /// <para> Retrieves a list of vm managed object references that are attached to the VM category tag.</para>
        /// </summary>
        /// <param name="name">name of the category</param>
        /// <param name="id">Unique id of the VM category</param>
        /// <param name="morefList">list of vm managed object references.</param>
        /// <returns>true on Success</returns> 
        internal abstract Boolean GetVMInfoListForCategory(String name, String id,  out List<Vim25Api.ManagedObjectReference> morefList);
        
        // for your cleanup pleasure
        internal abstract void Disconnect();

        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        public static VMTags getInstance(SvcConnection _connection, CVVSWrapperLibManaged.EvDebugWrapper _logger, VMUtils _vmUtils)
        {
            String m = "VMTags::getInstance";
            CVVSWrapperLibManaged.CVPIWrapper cpiWrapper = new CVVSWrapperLibManaged.CVPIWrapper();
            Boolean longWay = false; // use powercli and not RestApi tags
            cpiWrapper.getRegistryValue("bUsePowerCliForTags", ref longWay);

            bool bUsePowerCLI = false;
            // Servers below version 650 always use PowerCLI, and the registry flag forces it on
            // any version. For example, 600 gives PowerCLI, and 650 gives REST unless
            // bUsePowerCliForTags is set.
            if ((_connection.GetConnectionVersion() < 650) | longWay)
            {
                _logger.DebugLvl(m, 5, "Using powercli for tags for vcenter {0}", _connection.GetConnectionVersion());
                bUsePowerCLI = true;
            }

            if (bUsePowerCLI)
            {

                return new VMTagsPowerCLI(_connection, _logger, _vmUtils);
            }

            return new VMTagsRestAPI(_connection, _logger, _vmUtils);
        }

        /// <summary>
        /// Skips the version and registry checks and always returns the PowerCLI implementation.
        /// </summary>
        public static VMTags getPowerCLIInstance(SvcConnection _connection, CVVSWrapperLibManaged.EvDebugWrapper _logger, VMUtils _vmUtils)
        {
            return new VMTagsPowerCLI(_connection, _logger, _vmUtils);
        }

        /// <summary>
        /// A success is cached, and so is a failure, so after one failed _Connect this instance
        /// never tries again and always returns false.
        /// </summary>
        public Boolean Connect()
        {
            if (m_connected == true)
                    return true;

            if (m_connectFailed == true)
                return false;

            Boolean bRet = _Connect();

            if (bRet == true)
                m_connected = true;
            else
                m_connectFailed = true;

            return bRet;
        }

        /// <summary>
        /// Tag support means only that the connection succeeds, so an earlier failed attempt makes
        /// this false for the life of the instance.
        /// </summary>
        public Boolean CheckTagsSupported()
        {
            return Connect();
        }

        public Boolean GetTagAssignments(String id, out List<Vim25Api.ManagedObjectReference> morefs)
        {
            morefs = null;
            // determine type of id
            STagInfoLib tag = new STagInfoLib();
            STagCategoryInfoLib category = null;
            // The tag test comes before the category test, so an id with ':' that holds both
            // strings is handled as a tag id.
            if (id.Contains(":") && id.Contains("InventoryServiceTag"))
            {
                tag.id = id;
            }
            else if (id.Contains(":") && id.Contains("InventoryServiceCategory"))
            {
                category = new STagCategoryInfoLib();
                category.id = id;
                // With a category id the tag is null, so the lookup covers the category alone.
                tag = null;
            }
            else
            {
                category = new STagCategoryInfoLib();
                if (id.Contains("/"))
                {
                    // The category is the text before the first '/' and the tag is the text after
                    // it. For example, "cat1/tag1" gives category "cat1" and tag "tag1", and any
                    // further segments are ignored.
                    String[] cat_tag = id.Split('/');
                    category.name = cat_tag[0];
                    tag.name = cat_tag[1];
                }
                else
                {
                    // A bare name is taken as a category name, with the tag name set to "*".
                    category.name = id;
                    tag.name = "*";
                }
            }
            return GetTaggedObjList(category, tag, out morefs);
        }
    }
}
