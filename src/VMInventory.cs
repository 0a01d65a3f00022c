using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Vim25Api;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    /// <summary>
    /// Keeps browsable trees of the server inventory and lists VMs under inventory objects, all
    /// through one service connection. The Hosts, VMs and Datastores trees are built on demand by
    /// container-view queries and kept in root fields. Browsing one of those views clears the
    /// cached children of the other two, so at most one of them is held between calls. A separate
    /// flat object list is cached for path lookups and is fetched again only when missing, or when
    /// permissions are needed and the cached list lacks them.
    /// </summary>
    public class VMInventory
    {
        /// <summary>
        /// Every property-collector and view call goes through this connection, and its version
        /// number also picks which properties and entity types are requested.
        /// </summary>
        private SvcConnection m_connection;
        private EvDebugWrapper m_logger;
        /// <summary>
        /// May be null; then the Tags view is not offered and BrowseTags returns false.
        /// </summary>
        private VMTags m_vmTags;

        /// <summary>
        /// Field initializers run before this body, so m_vmUtils starts as null and
        /// m_folderUuidAsPath as true before the assignments here. The flag only changes if the
        /// registry call writes to its ref argument.
        /// </summary>
        public VMInventory(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _vmUtils, VMTags _vmTags)
        {
            m_connection = _connection;
            m_logger = _logger;
            m_vmUtils = _vmUtils;
            m_vmTags = _vmTags;
            CVPIWrapper _cvpiw = new CVPIWrapper();
            _cvpiw.getRegistryValue("FolderUuidAsPath", ref m_folderUuidAsPath);
        }

        /// <summary>
        /// Needed by nearly every method here; it is assigned only in the constructor.
        /// </summary>
        private VMUtils m_vmUtils = null;
        /// <summary>
        /// Root of the whole-inventory tree. It is replaced on each RefreshInventory and handed out
        /// by GetInventoryRoot.
        /// </summary>
        private SInventoryInfoLib m_inventoryRoot = new SInventoryInfoLib();
        /// <summary>
        /// Cache for the Hosts view. A null or empty children list means the tree is rebuilt on the
        /// next browse of that view; the VMs and Datastores roots below follow the same rule.
        /// </summary>
        private SInventoryInfoLib m_hostsRoot = new SInventoryInfoLib();
        private SInventoryInfoLib m_vmsRoot = new SInventoryInfoLib();
        private SInventoryInfoLib m_datastoresRoot = new SInventoryInfoLib();
        /// <summary>
        /// Flat result of RefreshInventoryObjects, which GetVMPaths uses to walk parent links
        /// upward; it stays set until the next refresh replaces it.
        /// </summary>
        private ObjectContent[] m_inventoryObjects = null;
        /// <summary>
        /// True when m_inventoryObjects was fetched with the permission property, so a later
        /// request that needs permissions can reuse it.
        /// </summary>
        private bool m_inventoryObjectsPermissions = false;
        /// <summary>
        /// When true, folder nodes get their slash-separated inventory path as strGUID instead of
        /// the moref value.
        /// </summary>
        private bool m_folderUuidAsPath = true;

        /// <summary>
        /// Resolves the argument first as a host and then as any moref, finds that object's
        /// datacenter and builds the datacenter's folder tree cut down to its vm branch. Returns a
        /// one-element list whose node is named after the datacenter. Returns null when either
        /// lookup fails or a service call throws, and callers cannot tell these cases apart.
        /// </summary>
        public List<SInventoryInfoLib> GetVMInventoryInfoListForHostOrCluster(String strHostNameOrClusterMoref)
        {
            List<SInventoryInfoLib> InventoryInfoArr = new List<SInventoryInfoLib>();

            ManagedObjectReference hostMoref = m_vmUtils.GetHostMoref(strHostNameOrClusterMoref);
            if (hostMoref == null)
            {
                // not a valid Host moref, maybe it is a cluster inventory ID (clustername)
                hostMoref = m_vmUtils.GetMoref(strHostNameOrClusterMoref);
                if (hostMoref == null)
                    return null;
            }

            // The datacenter moref becomes both the container the view is rooted at and the tree
            // root, so entities whose parent is the datacenter attach directly under it.
            ManagedObjectReference dataCenterMoref = m_vmUtils.GetDatacenterMorefFromHostMoref(hostMoref);
            if (dataCenterMoref == null)
            {
                return null;
            }

            String hostDataCenterUUID, hostDataCenterName;
            // The name feeds the path prefix and the returned node's name; the UUID output is not
            // used further here.
            m_vmUtils.GetHostDatacenter(hostMoref, out hostDataCenterName, out hostDataCenterUUID);

            ManagedObjectReference viewMgr = null;

            try
            {
                // Only Folder and Datacenter entities enter the view, so the resulting tree holds
                // folders and carries no VMs, hosts or datastores.
                string[] viewEntityTypes = { "Folder", "Datacenter" };
                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager,
                   dataCenterMoref, viewEntityTypes, true);

                // One spec for every ManagedEntity asks for just name and parent, which is all
                // BuildInventoryTree needs to place a folder.
                PropertySpec[] propSpecAry = new PropertySpec[1];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                propSpecAry[0].pathSet = new string[] { "name", "parent" };
                propSpecAry[0].type = "ManagedEntity";

                // Points the collector through the view's "view" property, so the entities listed
                // in the container view are read and not just the view object. Every query below
                // uses the same pattern.
                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };
                ObjectContent[] ocary = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);

                SInventoryInfoLib hostRoot = new SInventoryInfoLib();
                hostRoot.moref = dataCenterMoref;
                hostRoot.children = new List<SInventoryInfoLib>();

                // For a datacenter named "DC1" this yields "/DC1", so a folder "Prod" inside the
                // vm folder gets strPath "/DC1/vm/Prod".
                string inventoryPath = GenerateInventoryPath("/", hostDataCenterName);
                this.BuildInventoryTree(ref hostRoot, ocary, null, inventoryPath);
                // Pruning replaces the datacenter's children with the contents of its vm folder.
                // strPath values were set during the build and are not recomputed, so they keep
                // the "/vm" segment.
                this.PruneInventoryTree(ref hostRoot, "vm");
                hostRoot.strName = hostDataCenterName;
                InventoryInfoArr.Add(hostRoot);

                return InventoryInfoArr;
            }
            catch (Exception e)
            {
                // Logs and returns null, the same result as the early lookup failures.
                m_logger.error("Exception - {0}", e.ToString());
                return null;
            }
            finally
            {
                // Runs on every exit, including the returns inside the try block, so a created
                // server-side view is always released.
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }
        }

        /// <summary>
        /// Returns the current root object. RefreshInventory assigns a new object, so a reference
        /// taken earlier keeps showing the old tree.
        /// </summary>
        public SInventoryInfoLib GetInventoryRoot()
        {
            return m_inventoryRoot;
        }

        public bool RefreshInventory()
        {
            ObjectContent[] ocary = null;

            // The root is replaced before any check, so a failed refresh leaves an empty
            // "Inventory" root rather than the previous tree.
            m_inventoryRoot = new SInventoryInfoLib();
            m_inventoryRoot.moref = m_connection.ServiceContent.rootFolder;
            m_inventoryRoot.strName = "Inventory";
            m_inventoryRoot.children = new List<SInventoryInfoLib>();

            if (!m_connection.IsVCenterConnection())
            {
                // For ESX there isn't a lot to inventory, but provide a node for the host we're connected to
                SInventoryInfoLib childNode = new SInventoryInfoLib();
                // This node has a name and a type but no moref, unlike the nodes built from query
                // results.
                childNode.strName = m_connection.GetHost();
                childNode.type = EInventoryTypeLib.Host;
                m_inventoryRoot.children.Add(childNode);
                
                return true;
            }

            // Uses the VMUtils inventory fetch, not this class's cached GetInventoryObjects. Any
            // error code other than no-error returns false with the empty root in place.
            if (m_vmUtils.GetInventoryObjects(ref ocary) != SvcErrorLib.SERVICE_NO_ERROR)
                return false;

            // A "/" parent path gives top-level entries such as a datacenter "DC1" the strPath
            // "/DC1"; pruning then keeps only each datacenter's host branch.
            this.BuildInventoryTree(ref m_inventoryRoot, ocary, null, "/");
            this.PruneInventoryTree(ref m_inventoryRoot, "host");

            return true;
        }

        /// <summary>
        /// Dispatches on a backslash path: a lone backslash lists the view names, and otherwise the
        /// first segment picks the view. StartsWith also accepts longer first segments such as
        /// "\HostsX". BrowseNode is the caller's own node tree matching the path root, and it is
        /// walked together with the cached tree to find the target. Unknown prefixes return false
        /// without touching children.
        /// </summary>
        public bool Browse(String path, SInventoryInfoLib BrowseNode, ref List<SInventoryInfoLib> children)
        {
            if (path == "\\")
                return this.BrowseViews(path, ref children);
            if (path.StartsWith("\\Hosts"))
                return this.BrowseHosts(path, BrowseNode, ref children);
            if (path.StartsWith("\\VMs"))
                return this.BrowseVMs(path, BrowseNode, ref children);
            if (path.StartsWith("\\Datastores"))
                return this.BrowseDatastores(path, BrowseNode, ref children);
            if (path.StartsWith("\\Tags"))
                return this.BrowseTags(path, BrowseNode, ref children);

            return false;
        }

        // Returns a list of inventory children
        private List<SInventoryInfoLib> ReturnInventoryChildren(SInventoryInfoLib parent)
        {
            List<SInventoryInfoLib> children = new List<SInventoryInfoLib>();

            SInventoryInfoLib child = new SInventoryInfoLib();

            if (parent.children != null)
            {
                foreach (SInventoryInfoLib obj in parent.children)
                {
                    child.strName = obj.strName;
                    child.strGUID = obj.strGUID;
                    child.type = obj.type;
                    child.moref = obj.moref;
                    child.flags = obj.flags;
                    children.Add(child);
                }
            }

            return children;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, so children must be non-null; path is
        /// not used.
        /// </summary>
        private bool BrowseViews(String path, ref List<SInventoryInfoLib> children)
        {
            SInventoryInfoLib child = new SInventoryInfoLib();
            String[] viewNames;
            // Tags is offered only when a tags object was supplied and it reports support.
            Boolean showTags = (this.m_vmTags != null && this.m_vmTags.CheckTagsSupported());
            if (showTags)
                viewNames = new String[] { "Hosts", "VMs", "Datastores", "Tags" };
            else
                viewNames = new String[] { "Hosts", "VMs", "Datastores" };


            for (int v = 0; v < viewNames.Length; ++v)
            {
                child.strName = viewNames[v];
                children.Add(child);
            }
            return true;
        }

        private bool BrowseHosts(String path, SInventoryInfoLib BrowseNode, ref List<SInventoryInfoLib> children)
        {
            // Clearing the other two caches means that switching views always rebuilds the target
            // view's tree from the server.
            m_datastoresRoot.children = null;
            m_vmsRoot.children = null;

            // Browsing the view's top level forces a rebuild, so returning to "\Hosts" fetches the
            // inventory again; deeper paths reuse the cached tree.
            if (path.Equals("\\Hosts"))
            {
                m_hostsRoot.children = null;
            }

            SInventoryInfoLib new_parent = new SInventoryInfoLib();


            // An empty result also counts as missing, so a view with no entries is queried again
            // on every browse.
            if( m_hostsRoot.children == null || m_hostsRoot.children.Count == 0 )
            {
                if (!PopulateHostsTree())
                {
                    children = null;
                    return false;
                }
            }

            // On success new_parent is the cached node at the end of the path, and only its direct
            // children are returned. If the node is not found, children is set to null and the
            // method returns false.
            if (LocateInventoryTreeNode(m_hostsRoot, path, BrowseNode, ref new_parent))
            {
                children = ReturnInventoryChildren(new_parent);
                return true;
            }

            children = null;
            return false;
        }

        /// <summary>
        /// Unlike BrowseHosts, there is no forced rebuild at the top level, and the cached tree is
        /// reused until another view clears it. For example, "\VMs" followed by "\VMs\DC1" uses one
        /// fetch, while "\Hosts" followed by "\VMs" fetches again.
        /// </summary>
        private bool BrowseVMs(String path, SInventoryInfoLib BrowseNode, ref List<SInventoryInfoLib> children)
        {
            m_hostsRoot.children = null;
            m_datastoresRoot.children = null;

            SInventoryInfoLib new_parent = new SInventoryInfoLib();

            if (m_vmsRoot.children == null || m_vmsRoot.children.Count == 0)
            {
                if (!PopulateVMsTree())
                {
                    children = null;
                    return false;
                }
            }

            if (LocateInventoryTreeNode(m_vmsRoot, path, BrowseNode, ref new_parent))
            {
                children = ReturnInventoryChildren(new_parent);
                return true;
            }

            children = null;
            return false;
        }

        /// <summary>
        /// Same caching rule as BrowseVMs: the tree is rebuilt only when it is empty, including
        /// after another view cleared it.
        /// </summary>
        private bool BrowseDatastores(String path, SInventoryInfoLib BrowseNode, ref List<SInventoryInfoLib> children)
        {
            m_hostsRoot.children = null;
            m_vmsRoot.children = null;

            SInventoryInfoLib new_parent = new SInventoryInfoLib();

            if (m_datastoresRoot.children == null || m_datastoresRoot.children.Count == 0)
            {
                if (!PopulateDatastoresTree())
                {
                    children = null;
                    return false;
                }
            }

            if (LocateInventoryTreeNode(m_datastoresRoot, path, BrowseNode, ref new_parent))
            {
                children = ReturnInventoryChildren(new_parent);
                return true;
            }

            children = null;
            return false;
        }


        /// <summary>
        /// Works on live tag queries rather than a cached tree, and picks the level by the count of
        /// non-empty segments. "\Tags" lists categories, "\Tags\Cat" lists the tags in Cat, and
        /// "\Tags\Cat\Tag" lists objects carrying that tag; deeper paths add nothing and return
        /// true. BrowseNode must be the Tags node, with categories as children and each category's
        /// tags as its children, since levels two and three look names up there.
        /// </summary>
        private bool BrowseTags(String path, SInventoryInfoLib BrowseNode, ref List<SInventoryInfoLib> children)
        {
            String[] pathParts = path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            String s = "BrowseTags";
            List<STagCategoryInfoLib> tagCategoryList;
            SInventoryInfoLib tagCategory;
            List<STagInfoLib> tags;
            STagCategoryInfoLib category;
            SInventoryInfoLib tag;
            STagCategoryInfoLib tagCategory1;
            SInventoryInfoLib tagCategory2;
            List<ManagedObjectReference> tagObjectList;

            if (m_vmTags == null)
                return false;

            if (pathParts.Length == 1)
            {
                // Get Category list
                if (!m_vmTags.GetCategoryList(out tagCategoryList))
                    return false;
                if (tagCategoryList == null)
                    return false;
                // Create inventory items and move to chidren list
                foreach (STagCategoryInfoLib tc in tagCategoryList)
                {
                    tagCategory = new SInventoryInfoLib();
                    tagCategory.strGUID = tc.id;
                    tagCategory.strName = tc.name;
                    tagCategory.type = EInventoryTypeLib.TagCategory;
                    // Passing the root folder as both the search start and the entity's parent
                    // makes the match immediate, so the call only inserts the item in sort order.
                    // The empty parent path leaves strPath empty and the GUID unchanged.
                    this.AddToInventorySubTree(m_connection.ServiceContent.rootFolder, children, tagCategory, m_connection.ServiceContent.rootFolder, "", false);
                }
            }
            else if (pathParts.Length == 2)
            {
                // Get tags for Category list
                category = new STagCategoryInfoLib();
                // Looks the category up by name among the caller's category nodes. With no match,
                // the category is passed to the tag query with its fields unset.
                foreach (SInventoryInfoLib si in BrowseNode.children)
                {
                    if (si.strName == pathParts[1])
                    {
                        category.id = si.strGUID;
                        category.name = si.strName;
                        break;
                    }
                }
                if (!m_vmTags.GetTagsForCategoryId(category, out tags))
                    return false;
                if (tags == null)
                    return false;
                // Create inventory items and move to chidren list
                foreach (STagInfoLib t in tags)
                {
                    tag = new SInventoryInfoLib();
                    tag.strGUID = t.id;
                    tag.strName = t.name;
                    tag.type = EInventoryTypeLib.Tag;
                    this.AddToInventorySubTree(m_connection.ServiceContent.rootFolder, children, tag, m_connection.ServiceContent.rootFolder, "", false);
                }
            }
            else if (pathParts.Length == 3)
            {
                // Get Objects for Tag
                tagCategory1 = new STagCategoryInfoLib();
                // Starts as an empty node, so the tag search below runs zero times when no
                // category matches.
                tagCategory2 = new SInventoryInfoLib();
                tagCategory2.children = new List<SInventoryInfoLib>();
                foreach (SInventoryInfoLib si1 in BrowseNode.children)
                {
                    if (si1.strName == pathParts[1])
                    {
                        tagCategory1.id = si1.strGUID;
                        tagCategory1.name = si1.strName;
                        tagCategory2 = si1;
                        break;
                    }
                }
                STagInfoLib tag1 = new STagInfoLib();
                // This loop has no break, so when two tags in the category share a name the last
                // one wins. With no match, the tag query gets an unset name and id.
                foreach (SInventoryInfoLib si2 in tagCategory2.children)
                {
                    if (si2.strName == pathParts[2])
                    {
                        tag1.id = si2.strGUID;
                        tag1.name = si2.strName;
                    }
                }
                tagObjectList = new List<ManagedObjectReference>();
                // A failed or empty tag lookup returns true with nothing added, unlike levels one
                // and two, which return false.
                if (!m_vmTags.GetVMInfoListForTag(tag1.name, tag1.id, out tagObjectList))
                    return true;
                if (tagObjectList == null)
                    return true;

                // Create inventory items and move to chidren list
                foreach (ManagedObjectReference mor in tagObjectList)
                {
                    SInventoryInfoLib si_child = new SInventoryInfoLib();
                    String vmName, vmGuid;
                    int flags = 0;

                    try
                    {
                        // VMs use the instance or BIOS UUID as GUID and carry template and
                        // powered-on flags, matching how BuildInventoryTree builds VM nodes.
                        if (mor.type == "VirtualMachine")
                        {
                            VirtualMachineSummary vms;
                            m_vmUtils.GetVMProps(mor, out vmName, out vms);
                            vmGuid = m_vmUtils.GetInstanceOrBiosUuid(vms.config.instanceUuid, vms.config.uuid);
                            if (vms.config.template)
                                flags |= (int)EVMInfoFlags.Template;
                            if (VirtualMachinePowerState.poweredOn == vms.runtime.powerState)
                                flags |= (int)EVMInfoFlags.PoweredOn;
                        }
                        else if (mor.type == "ComputeResource" || mor.type == "HostSystem")
                        {
                            // Hosts use their name as both name and GUID, the same rule
                            // BuildInventoryTree applies to these types.
                            vmName = m_vmUtils.GetHostNameFromHostMoref(mor);
                            vmGuid = vmName;
                        }
                        else
                        {
                            // Any other tagged type uses its moref value as GUID and its "name"
                            // property as the display name.
                            vmGuid = mor.Value.ToString();
                            vmName = (String)m_vmUtils._GetPropFromMoref(mor, "name");
                        }

                        si_child.type = m_vmUtils.GetInventoryTypeFromMorefType(mor);
                        si_child.strName = vmName;
                        si_child.strGUID = vmGuid;
                        si_child.flags = flags;

                        AddToInventorySubTree(m_connection.ServiceContent.rootFolder, children, si_child, m_connection.ServiceContent.rootFolder, "", false);
                    }
                    catch (Exception e)
                    {
                        // A failure on one object is logged and that object is left out; the
                        // remaining tagged objects are still listed.
                        m_logger.Error(s, "Could not get properties of obj {0}{1} : Error {2}", mor.type, mor.Value, e.Message);
                    }


                }
            }
            return true;
        }

        /// <summary>
        /// Walks the cached tree and the caller's BrowseNode tree in step along a backslash path,
        /// which must start with a backslash. Each call splits off the first segment; only the last
        /// segment is compared with a node's own name, while earlier ones are matched against
        /// children. For "\Hosts\DC1\C1" the root is entered without checking "Hosts". Then a
        /// cached child and a browse child, both named "DC1" and of equal type, are entered with
        /// "\DC1\C1", until "\C1" matches a node name. The first matching branch wins.
        /// </summary>
        private bool LocateInventoryTreeNode(SInventoryInfoLib root, String path, SInventoryInfoLib BrowseNode, ref SInventoryInfoLib node)
        {
            String name = "";
            String subpath = "";

            // Searching from index 1 skips the leading backslash. For "\Hosts\DC1" the index is 6,
            // giving name "Hosts" and subpath "\DC1".
            int index = path.IndexOf('\\', 1);
            if (index > 0)
            {
                name = path.Substring(1, index - 1);
                subpath = path.Substring(index);
            }
            else
            {
                name = path.Substring(1);
            }

            // Last segment: succeed only if it names this node; a mismatch falls through to false.
            if (subpath.Length == 0)
            {
                if (name == root.strName)
                {
                    node = root;
                    return true;
                }
            }
            else
            {
                String subname = "";
                index = subpath.IndexOf('\\', 1);
                if (index > 0)
                    subname = subpath.Substring(1, index - 1);
                else
                    subname = subpath.Substring(1);

                // Requires BrowseNode to carry children down to the target level. A cached child
                // is entered only when a browse child has the same name and type, so two
                // same-named nodes of different types are kept apart.
                foreach (SInventoryInfoLib rootchild in root.children)
                {
                    foreach (SInventoryInfoLib browsechild in BrowseNode.children)
                    {
                        SInventoryInfoLib browsenodechild = browsechild;
                        if (!browsenodechild.strName.Equals(subname))
                            continue;

                        if (browsenodechild.strName.Equals(rootchild.strName) && browsenodechild.type.Equals(rootchild.type))
                        {
                            if (LocateInventoryTreeNode(rootchild, subpath, browsenodechild, ref node))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the Hosts tree from every datacenter down to hosts, resource pools, vApps and
        /// VMs. VMs are hung under their resource pool, and host records supply the
        /// maintenance-mode flag. PruneInventoryTree then cuts each datacenter down to its host
        /// branch and flattens hosts and root pools. Returns false after logging any exception.
        /// </summary>
        private bool PopulateHostsTree()
        {
            ManagedObjectReference viewMgr = null;

            try
            {
                String[] vName = { "Folder", "Datacenter", "ComputeResource",
                    "ClusterComputeResource", "HostSystem", "ResourcePool",
                    "VirtualApp", "VirtualMachine"};

                // Passed to BuildInventoryTree as the only VM properties that give a VM its
                // parent, so VMs land under resource pools rather than folders. "summary" is
                // handled earlier in that method and is never used as a parent.
                String[] resourcePoolProperties = new String[] { "resourcePool", "summary" };

                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager,
                    m_connection.ServiceContent.rootFolder, vName, true);

                //
                // Create Property Spec
                PropertySpec[] propSpecAry = new PropertySpec[3];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                propSpecAry[0].pathSet = new String[] { "name", "parent" };
                propSpecAry[0].type = "ManagedEntity";
                propSpecAry[1] = new PropertySpec();
                propSpecAry[1].all = false;
                propSpecAry[1].allSpecified = true;
                propSpecAry[1].pathSet = resourcePoolProperties;
                propSpecAry[1].type = "VirtualMachine";
                propSpecAry[2] = new PropertySpec();
                propSpecAry[2].all = false;
                propSpecAry[2].allSpecified = true;
                // The host runtime is read only for its maintenance-mode state.
                propSpecAry[2].pathSet = new String[] { "runtime" };
                propSpecAry[2].type = "HostSystem";

                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };
                ObjectContent[] ocary = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);

                // The root folder moref lets datacenters, whose parent is the root folder, attach
                // at the top.
                m_hostsRoot.moref = m_connection.ServiceContent.rootFolder;
                m_hostsRoot.strName = "Hosts";
                m_hostsRoot.children = new List<SInventoryInfoLib>();
                this.BuildInventoryTree(ref m_hostsRoot, ocary, resourcePoolProperties, "/");
                this.PruneInventoryTree(ref m_hostsRoot, "host");

                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception - {0}", e.ToString());
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }
        }

        /// <summary>
        /// Builds the VMs tree: folders, datacenters, vApps and VMs placed by their folder or vApp
        /// parents, then each datacenter cut down to its vm branch. Returns false after logging any
        /// exception.
        /// </summary>
        private bool PopulateVMsTree()
        {
            ManagedObjectReference viewMgr = null;

            try
            {
                String[] vName = { "Folder", "Datacenter", "VirtualApp", "VirtualMachine" };

                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager, 
                    m_connection.ServiceContent.rootFolder, vName, true);

                //
                // Create Property Spec
                PropertySpec[] propSpecAry = new PropertySpec[3];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                propSpecAry[0].pathSet = new String[] { "name", "parent" };
                propSpecAry[0].type = "ManagedEntity";
                propSpecAry[1] = new PropertySpec();
                propSpecAry[1].all = false;
                propSpecAry[1].allSpecified = true;
                // With either choice, the VM's ManagedEntity "parent" is also read.
                // BuildInventoryTree gets no VM parent list here, so every one of these properties
                // that is present counts as a parent, and a VM can appear under more than one
                // node.
                if( m_connection.GetConnectionVersion() > 400 ) //VISDK 4.0 used resourcePool for VMs, 5.0, and later use parentVApp
                    propSpecAry[1].pathSet = new String[] { "parentVApp", "summary" };
                else
                    propSpecAry[1].pathSet = new String[] { "resourcePool", "summary" };
                propSpecAry[1].type = "VirtualMachine";
                propSpecAry[2] = new PropertySpec();
                propSpecAry[2].all = false;
                propSpecAry[2].allSpecified = true;
                // vApps are placed under their folder through this property, since it is among the
                // parent names BuildInventoryTree accepts.
                propSpecAry[2].pathSet = new String[] { "parentFolder" };
                propSpecAry[2].type = "VirtualApp";

                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };
                ObjectContent[] ocary = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);

                m_vmsRoot.moref = m_connection.ServiceContent.rootFolder;
                m_vmsRoot.strName = "VMs";
                m_vmsRoot.children = new List<SInventoryInfoLib>();
                // Passing null means VM parents come from the generic parent properties rather
                // than from a fixed list.
                this.BuildInventoryTree(ref m_vmsRoot, ocary, null, "/");
                this.PruneInventoryTree(ref m_vmsRoot, "vm");

                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception - {0}", e.ToString());
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }
        }

        /// <summary>
        /// Builds the Datastores tree: folders, datacenters, datastore clusters where supported,
        /// datastores and the VMs stored on them. Each datacenter is then cut down to its datastore
        /// branch. Returns false after logging any exception.
        /// </summary>
        private bool PopulateDatastoresTree()
        {
            ManagedObjectReference viewMgr = null;

            try
            {
                String[] vNames;
                // For version 500 and above, StoragePod entities join the view so that datastores
                // inside one find their parent.
                if( m_connection.GetConnectionVersion() < 500 )
                    vNames = new String[] {"Folder", "Datacenter", "Datastore", "VirtualMachine"};
                else  // for vc50 add added StoragePod
                    vNames = new String[] {"Folder", "Datacenter", "Datastore", "StoragePod", "VirtualMachine"};

                // A VM's "datastore" value is an array, so BuildInventoryTree hangs the VM under
                // each datastore it uses; for example, a VM on ds1 and ds2 appears under both.
                String[] vmProperties = new String[] { "datastore", "summary" };


                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager,
                    m_connection.ServiceContent.rootFolder, vNames, true);

                // Create Property Spec
                PropertySpec[] propSpecAry = new PropertySpec[2];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                propSpecAry[0].pathSet = new String[] { "name", "parent" };
                propSpecAry[0].type = "ManagedEntity";
                propSpecAry[1] = new PropertySpec();
                propSpecAry[1].all = false;
                propSpecAry[1].allSpecified = true;
                propSpecAry[1].pathSet = vmProperties;
                propSpecAry[1].type = "VirtualMachine";

                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };

                ObjectContent[] ocary = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);

                m_datastoresRoot.moref = m_connection.ServiceContent.rootFolder;
                m_datastoresRoot.strName = "Datastores";
                m_datastoresRoot.children = new List<SInventoryInfoLib>();
                this.BuildInventoryTree(ref m_datastoresRoot, ocary, vmProperties, "/");
                this.PruneInventoryTree(ref m_datastoresRoot, "datastore");

                return true;
            }
            catch (Exception e)
            {
                m_logger.error("Exception - {0}", e.ToString());
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }
        }

        /// <summary>
        /// Turns a flat property-collector result into a tree under root. Each object needs a GUID
        /// and at least one parent moref, and it is attached through AddToInventoryTree under every
        /// parent already in the tree; that call also sorts siblings and sets paths.
        /// virtualMachineParentProps, when given, names the only properties that give a VM its
        /// parent. strParentPath is the path of root itself, and "/" means the root adds no
        /// segment.
        /// </summary>
        private void BuildInventoryTree(ref SInventoryInfoLib root, ObjectContent[] objectContent, 
            String[] virtualMachineParentProps, String strParentPath)
        {
            List<ObjectContent> extra = null;
            int prevExtraCount = 0;
            // Records, per object, which parents it has already been placed under, so a retry pass
            // adds only the missing placements. For example, a VM on ds1 and ds2 where only ds1 is
            // in the tree yet is added under ds1 in pass one and only under ds2 in pass two.
            Dictionary<ObjectContent, HashSet<ManagedObjectReference>> placedParents = new Dictionary<ObjectContent, HashSet<ManagedObjectReference>>();

            // Runs repeated passes because the server returns objects in no set order, so a child
            // can arrive before the node it hangs under. Anything with a parent not yet in the tree
            // is retried on the next pass. The loop stops when nothing is left over, or when a
            // pass leaves as many leftovers as the one before. For example, 5 leftovers followed
            // by 5 again means no progress, so those objects are dropped.
            do
            {
                // Keeps the previous pass's leftover count, which the loop condition compares with
                // the new count.
                if (extra != null)
                    prevExtraCount = extra.Count;
                extra = new List<ObjectContent>();

                foreach (ObjectContent oc in objectContent)
                {
                    HashSet<ManagedObjectReference> parents = new HashSet<ManagedObjectReference>();

                    // Non-VM objects take their moref value as GUID just below. VMs get one only
                    // from their summary, so a VM without a summary keeps an empty GUID and is
                    // skipped.
                    String name = "";
                    String guid = "";
                    int flags = 0;
                    Boolean isFTSecondary = false;

                    // for Folders and ResourcePools, the MOR is all we need
                    if (oc.obj.type != "VirtualMachine")
                        guid = oc.obj.Value.ToString();

                    // some entities store the name and/or guid in the properties
                    foreach (DynamicProperty prop in oc.propSet)
                    {
                        if (prop.name == "name")
                        {
                            name = prop.val.ToString();
                            // For compute resources and hosts, the name replaces the moref value
                            // as GUID.
                            if (oc.obj.type == "ComputeResource" || oc.obj.type == "HostSystem")
                                guid = prop.val.ToString(); // for ComputeResource/HostSystem use name for moref (could use UUID.. tbd)

                            // for hosts, remove the .domain (in case the inventory view is built off of vc connection vs esx connection)
                            if (oc.obj.type == "ComputeResource")
                            {
                                // Trailing dots are trimmed only for ComputeResource, so "esx1."
                                // becomes "esx1"; HostSystem names are kept as they are.
                                name = name.TrimEnd(new char[] { '.' });
                                guid = guid.TrimEnd(new char[] { '.' });
                            }
                        }
                        else if (oc.obj.type == "VirtualMachine" && prop.name == "summary")
                        {
                            VirtualMachineSummary vms = (VirtualMachineSummary)prop.val;
                            if (vms != null)
                                guid = m_vmUtils.GetInstanceOrBiosUuid(vms.config.instanceUuid, vms.config.uuid);

                            if (vms.config.template)
                                flags = (int)EVMInfoFlags.Template;
                            if (VirtualMachinePowerState.poweredOn == vms.runtime.powerState)
                                flags |= (int)EVMInfoFlags.PoweredOn;

                            // Marks fault-tolerance secondaries, which are skipped below so that
                            // only the primary appears.
                            if (vms.config.ftInfo != null && vms.config.ftInfo.role == (int)EFaultToleranceRole.Secondary)
                                isFTSecondary = true;
                        }
                        else if (oc.obj.type == "HostSystem" && prop.name == "runtime")
                        {
                            HostRuntimeInfo hrt = (HostRuntimeInfo)prop.val;
                            if (hrt.inMaintenanceMode)
                                flags |= (int)EInventoryInfoFlags.InMaintenanceMode;
                        }
                        else if( oc.obj.type == "VirtualMachine" && virtualMachineParentProps != null )
                        {
                            // In this branch a VM's "parent" and any property not listed are
                            // ignored. So with the Hosts list a VM hangs only under its resource
                            // pool, and with the Datastores list only under its datastores.
                            foreach (String virtualMachineParentProp in virtualMachineParentProps)
                            {
                                if (prop.name == virtualMachineParentProp)
                                {
                                    // A property may hold one moref or an array; both forms add to
                                    // the same set, which drops repeats.
                                    if (prop.val is ManagedObjectReference)
                                        parents.Add((ManagedObjectReference)prop.val);
                                    else if (prop.val is ManagedObjectReference[])
                                    {
                                        foreach (ManagedObjectReference morOfPropVal in (ManagedObjectReference[])prop.val)
                                        {
                                            parents.Add(morOfPropVal);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For non-VM objects, and for VMs when no list was given, any of these
                            // four property names counts as a parent.
                            if (prop.name == "parent" || prop.name == "resourcePool" || prop.name == "parentVApp" || prop.name == "parentFolder" )
                            {
                                parents.Add((ManagedObjectReference)prop.val);
                            }
                        }

                    }

                    // safty check
                    if (parents.Count == 0)
                        continue;

                    // Stays true only if every remaining parent accepts the object; a single
                    // failed placement sends the object to the next pass.
                    Boolean found = true;

                    // Filter out some view items for certain cases
                    if (guid == null || guid.Length == 0)
                    {
                        // Objects with no GUID, names containing GX_BACKUP, and fault-tolerance
                        // secondaries are left out of the tree altogether and never retried.
                        continue;
                    }

                    if (name.Contains("GX_BACKUP"))
                    {
                        continue;
                    }
                    
                    if (isFTSecondary)
                    {
                        continue;
                    }


                    // Parents already used in an earlier pass are skipped, so the object is not
                    // inserted twice under the same node.
                    foreach (ManagedObjectReference parent in parents)
                    {
                        HashSet<ManagedObjectReference> placed;
                        // placed is left null when this object has no recorded placements yet; it
                        // is created on the first success.
                        if (placedParents.TryGetValue(oc, out placed) && placed.Contains(parent))
                            continue;
                        SInventoryInfoLib child = new SInventoryInfoLib();
                        child.strName = name;
                        child.strGUID = guid;
                        child.flags = flags;
                        child.type = m_vmUtils.GetInventoryTypeFromMorefType(oc.obj);
                        child.children = new List<SInventoryInfoLib>();
                        child.moref = oc.obj;

                        Boolean usePathAsGuid = false;
                        // Folder GUIDs become their paths only when the registry flag allows it;
                        // AddToInventorySubTree does the swap once the path is known.
                        if (child.type == EInventoryTypeLib.Folder && m_folderUuidAsPath == true)
                            usePathAsGuid = true;

                        // Returns false when the parent moref is not yet anywhere in the tree,
                        // which is the case the retry passes handle.
                        if (this.AddToInventoryTree(ref root, child, parent, strParentPath, usePathAsGuid))
                        {
                            if (placed == null)
                            {
                                placed = new HashSet<ManagedObjectReference>();
                                placedParents[oc] = placed;
                            }
                            placed.Add(parent);
                        }
                        else
                            found = false;
                    }

                    if (!found)
                        extra.Add(oc);
                }

                if (extra.Count > 0)
                {
                    // The next pass iterates only the leftovers, so placed objects are not looked
                    // at again.
                    objectContent = extra.ToArray();
                }
            }
            while (extra.Count > 0 && extra.Count != prevExtraCount);
        }

        /// <summary>
        /// Reshapes the built tree depth-first, pruning children before their parent. A Datacenter
        /// node's children are replaced by those of the branch folder named by datacenterBranch,
        /// which hides the other branch folders. A ComputeResource loses its HostSystem children
        /// and takes over their maintenance flag. A compute resource or cluster has a ResourcePool
        /// child replaced by that pool's children. For example, DC1 with [datastore, host, network,
        /// vm] and branch "vm" ends up with the vm folder's contents.
        /// </summary>
        private void PruneInventoryTree(ref SInventoryInfoLib root, String datacenterBranch)
        {
            if (root.children != null)
            {
                List<SInventoryInfoLib> newChildren = new List<SInventoryInfoLib>();
                // Each child is pruned through a local and placed in a new list that then replaces
                // the old one, so whatever the recursive call assigns through ref ends up in the
                // tree.
                for (int i = 0; i < root.children.Count; i++)
                {
                    SInventoryInfoLib child = root.children[i];
                    this.PruneInventoryTree(ref child, datacenterBranch);
                    newChildren.Add(child);
                }
                root.children = newChildren;
            }

            if (root.moref.type == "Datacenter")
            {
                List<SInventoryInfoLib> dcRootFolder = root.children;
                List<SInventoryInfoLib> dcBranch = null;

                foreach (SInventoryInfoLib node in dcRootFolder)
                {
                    // The branch is first looked for by folder name.
                    if (node.strName == datacenterBranch)
                    {
                        dcBranch = node.children;
                        break;
                    }
                }

                // vCD children may not be named aftwer old vc moref names, try locateing any branch folder
                if (dcBranch == null)
                {
                    // If that fails, the datacenter's own folder property for the branch is read
                    // and matched against child moref values. For a branch name other than the
                    // three listed, the property name stays empty.
                    String branchProp = "";
                    if (datacenterBranch == "host")
                        branchProp = "hostFolder";
                    else if (datacenterBranch == "datastore")
                        branchProp = "datastoreFolder";
                    else if (datacenterBranch == "vm")
                        branchProp = "vmFolder";

                    ManagedObjectReference branchMoref = (ManagedObjectReference)m_vmUtils._GetPropFromMoref(root.moref, branchProp);
                    foreach (SInventoryInfoLib node in dcRootFolder)
                    {
                        if (node.moref.Value == branchMoref.Value)
                        {
                            dcBranch = node.children;
                            break;
                        }
                    }
                }

                // With no branch found, the datacenter keeps its unpruned children. Returning here
                // skips nothing, since the later steps apply only to compute resources.
                if (dcBranch == null)
                {
                    m_logger.error("unable to locate datacenter branch {0} for {1} {2}",
                        datacenterBranch, root.strName, root.moref.Value);
                    return;
                }

                // Clearing and refilling keeps the same list object while swapping in the branch
                // contents.
                root.children.Clear();
                foreach (SInventoryInfoLib node in dcBranch)
                {
                    root.children.Add(node);
                }
            }

            // Datacenter/Folder/ComputeResource/HostSystem
            if ( root.moref.type == "ComputeResource" )
            {
                // For example, a ComputeResource "esx1" with children [HostSystem esx1,
                // ResourcePool Resources] drops the HostSystem node and gains InMaintenanceMode if
                // that host had it.
                List<SInventoryInfoLib> promoteHost = new List<SInventoryInfoLib>();
                foreach (SInventoryInfoLib child in root.children)
                {
                    if (child.moref.type == "HostSystem")
                    {
                        promoteHost.Add(child);
                        // provide a flag to denote an InMaintenanceMode host in a cluster
                        if( (child.flags & (int)EInventoryInfoFlags.InMaintenanceMode) != 0 )
                            root.flags |= (int)EInventoryInfoFlags.InMaintenanceMode;
                    }
                }
                foreach (SInventoryInfoLib child in promoteHost)
                {
                    root.children.Remove(child);
                }
            }

            if (root.moref.type == "ComputeResource" || root.moref.type == "ClusterComputeResource")
            {
                // If there are several ResourcePool children, the last one found is flattened and
                // the others stay. A cluster whose pool [Resources] holds [Pool1, vm1] ends up
                // with Pool1 and vm1 appended after its other children, unsorted.
                List<SInventoryInfoLib> promoteVirtPools = null;
                SInventoryInfoLib promoteVirtPoolNode = new SInventoryInfoLib();

                foreach (SInventoryInfoLib child in root.children)
                {
                    if (child.moref.type == "ResourcePool")
                    {
                        promoteVirtPools = child.children;
                        promoteVirtPoolNode = child;
                    }
                }

                if (promoteVirtPools != null)
                {
                    root.children.Remove(promoteVirtPoolNode);
                    foreach (SInventoryInfoLib child in promoteVirtPools)
                    {
                        root.children.Add(child);
                    }
                }
            }
        }

        /// <summary>
        /// Sort rank for sibling order, lowest first: folders, then datacenters, datastore
        /// clusters, clusters, hosts, pools, vApps, VMs and datastores. Any type not listed, such
        /// as a tag, gets 1000 and sorts last.
        /// </summary>
        private int GetInventoryEntitySortWeight(EInventoryTypeLib type)
        {
            switch (type)
            {
                case EInventoryTypeLib.Root:
                    return 0;
                case EInventoryTypeLib.Folder:
                    return 10;
                case EInventoryTypeLib.Datacenter:
                    return 20;
                case EInventoryTypeLib.DatastoreCluster: // Storage Pops
                    return 30;
                case EInventoryTypeLib.Cluster:
                    return 40;
                case EInventoryTypeLib.Host:
                    return 50;
                case EInventoryTypeLib.ResourcePool:
                    return 60;
                case EInventoryTypeLib.VApp:
                    return 70;
                case EInventoryTypeLib.VM:
                    return 80;
                case EInventoryTypeLib.Datastore:
                    return 90;
            }
            return 1000;
        }

        /// <summary>
        /// Strict "sorts before" test used for insertion. Different types compare by rank only, and
        /// equal types compare by String.Compare on names. Two different types with equal rank,
        /// such as two unlisted types, are each not before the other, so they keep arrival order.
        /// </summary>
        private bool CompareInventoryEntity(SInventoryInfoLib lhs, SInventoryInfoLib rhs)
        {
            if (lhs.type != rhs.type)
            {
                if (GetInventoryEntitySortWeight(lhs.type) < GetInventoryEntitySortWeight(rhs.type))
                    return true;
                return false;
            }
            if (String.Compare(lhs.strName, rhs.strName) < 0)
                return true;
            return false;
        }

        /// <summary>
        /// Searches depth-first for the node whose moref Value equals entityParent's Value,
        /// comparing Value only and not type; the first match in tree order wins. The entity is
        /// inserted before the first sibling it sorts before, so equal entries keep arrival order.
        /// For siblings [Folder A, VM b, VM d], a VM "c" is not before A (rank 80 against 10) or b,
        /// but is before d, which gives position 2.
        /// </summary>
        private bool AddToInventorySubTree(ManagedObjectReference parent, List<SInventoryInfoLib> children, 
            SInventoryInfoLib entity, ManagedObjectReference entityParent, String parentPath, Boolean usePathAsGuid)
        {
            if (parent.Value == entityParent.Value)
            {
                int insertPos = children.Count;
                for (int c = 0; c < children.Count; c++)
                {
                    if (CompareInventoryEntity(entity, children[c]))
                    {
                        insertPos = c;
                        break;
                    }
                }
                // The path is set only when the node is inserted; for parentPath "/DC1" and name
                // "Prod" it is "/DC1/Prod". An empty parentPath gives an empty path, and the GUID
                // is then left alone.
                entity.strPath = GenerateInventoryPath(parentPath, entity.strName);
                if ( usePathAsGuid && !String.IsNullOrEmpty(entity.strPath))
                    entity.strGUID = entity.strPath;
                children.Insert(insertPos, entity);
                return true;
            }

            for (int c = 0; c < children.Count; c++)
            {
                // Each child's path is computed from names as the search descends, not read from
                // its strPath.
                String currentPath = GenerateInventoryPath(parentPath, children[c].strName);
                if (AddToInventorySubTree(children[c].moref, children[c].children, entity, entityParent, currentPath, usePathAsGuid))
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the search at root, whose own moref also counts as a parent match.
        /// </summary>
        private bool AddToInventoryTree(ref SInventoryInfoLib root, SInventoryInfoLib entity, ManagedObjectReference entityParent, String parentPath, Boolean usePathAsGuid)
        {
            return AddToInventorySubTree(root.moref, root.children, entity, entityParent, parentPath, usePathAsGuid);
        }

        /// <summary>
        /// Renders the tree through the StreamWriter overload into a memory stream, rewinds it and
        /// logs the text at debug level.
        /// </summary>
        private void DumpInventoryTree(SInventoryInfoLib root, int level)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                StreamWriter writer = new StreamWriter(stream);
                DumpInventoryTree(writer, root, level);
                stream.Position = 0;
                StreamReader reader = new StreamReader(stream);
                String text = reader.ReadToEnd();
                m_logger.debug("\n{0}", text);
            }
        }

        /// <summary>
        /// The StreamWriter constructor creates the file or overwrites an existing one.
        /// </summary>
        private void DumpInventoryTree(String fileName, SInventoryInfoLib root, int level)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                this.DumpInventoryTree(writer, root, level);
            }
        }

        /// <summary>
        /// Indents two spaces per level, then writes the name and the moref type separated by tabs,
        /// so every node reached needs a moref.
        /// </summary>
        private void DumpInventoryTree(StreamWriter writer, SInventoryInfoLib root, int level)
        {
            for (int l = 0; l < level; l++)
                writer.Write("  ");
            writer.WriteLine("{0}\t\t\t{1}", root.strName, root.moref.type);

            if (root.children != null)
            {
                for (int c = 0; c < root.children.Count; c++)
                {
                    DumpInventoryTree(writer, root.children[c], level + 1);
                }
            }
        }


        /// <summary>
        /// Looks the VM up by name; if no moref is found, the overload returns false with vmPaths
        /// null.
        /// </summary>
        public bool GetVMPaths(String vmName, out List<String> vmPaths)
        {
            ManagedObjectReference vmMoref = m_vmUtils._GetMorefFromVMName(vmName);
            return GetVMPaths(vmMoref, out vmPaths);
        }

        /// <summary>
        /// Collects the VM's parent in each view, tagged with that view's name. "VMs" gets its
        /// folder, or its vApp when the folder is unset; "Hosts" gets its resource pool;
        /// "Datastores" gets each of its datastores. A null folder-or-vApp or pool is left out, and
        /// the method returns true.
        /// </summary>
        public bool GetVMParents(ManagedObjectReference vmMoref, out List<Tuple<ManagedObjectReference, String>> parentMorefs )
        {
            parentMorefs = new List<Tuple<ManagedObjectReference, string>>();
            ManagedObjectReference parent = (ManagedObjectReference)m_vmUtils._GetPropFromMoref(vmMoref, "parent");
            if( parent == null )
                parent = (ManagedObjectReference)m_vmUtils._GetPropFromMoref(vmMoref, "parentVApp");
            ManagedObjectReference rootRef = (ManagedObjectReference)m_vmUtils._GetPropFromMoref(vmMoref, "resourcePool");
            ManagedObjectReference[] datastoreRefs = (ManagedObjectReference[])m_vmUtils._GetPropFromMoref(vmMoref, "datastore");
            if (parent != null)
                parentMorefs.Add(Tuple.Create(parent, "VMs"));
            if (rootRef != null)
                parentMorefs.Add(Tuple.Create(rootRef, "Hosts"));
            foreach ( ManagedObjectReference dsRef in datastoreRefs )
                parentMorefs.Add(Tuple.Create(dsRef, "Datastores"));

            return true;
        }

        /// <summary>
        /// Builds one backslash path for each parent from GetVMParents by walking the cached flat
        /// object list upward, then returns true. Returns false when the moref is null, when the
        /// object list cannot be had, or after logging an exception. The cached list is not
        /// refreshed here, so paths reflect the inventory as of its last fetch.
        /// </summary>
        public bool GetVMPaths(ManagedObjectReference vmMoref, out List<String> vmPaths)
        {
            ManagedObjectReference viewMgr = null;
            vmPaths = null;

            try
            {
                if (vmMoref == null)
                {
                    return false;
                }
                // Read once and appended as the last segment of every path.
                String vmName = (String)m_vmUtils._GetPropFromMoref(vmMoref, "name");

                List<Tuple<ManagedObjectReference, String>> parentMorefs;
                if (!GetVMParents(vmMoref, out parentMorefs))
                    return false;

                // Permissions are not needed here, so any cached list is reused.
                ObjectContent[] inventoryObjects = this.GetInventoryObjects(false);
                if (inventoryObjects == null || inventoryObjects.Length == 0)
                {
                    return false;
                }

                vmPaths = new List<string>();
                foreach (Tuple<ManagedObjectReference, String> parent in parentMorefs)
                {
                    String vmPath = "";
                    BuildVMPath(inventoryObjects, parent.Item1, ref vmPath, vmName, parent.Item2);
                    if( vmPath.Length > 0 )
                        vmPaths.Add(vmPath);
                }

            }
            catch (Exception e)
            {
                m_logger.Error(MethodBase.GetCurrentMethod().Name, "Exception Getting VMPaths for VM {0} - {1}",
                    vmMoref.Value.ToString(), e.ToString());
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }

            return true;
        }

        /// <summary>
        /// Builds the ancestor segments and then frames them as backslash, root, ancestors,
        /// backslash, VM name. For root "Hosts", ancestors "\DC1\C1" and VM "web01", the result is
        /// "\Hosts\DC1\C1\web01"; with no ancestors found it is still "\Hosts\web01".
        /// </summary>
        private void BuildVMPath(ObjectContent[] objectContent, ManagedObjectReference moref, ref String vmPath, String vmName, String root)
        {
            Boolean addChild = true;
            BuildVMPath(objectContent, moref, ref vmPath, ref addChild, root);
            vmPath = "\\" + root + vmPath + "\\" + vmName;
        }

        /// <summary>
        /// Recursive walk toward the top. It finds this moref in the list, recurses into its parent
        /// first and then appends its own name, so segments come out top-down. A Datacenter,
        /// ComputeResource or cluster clears the flag its caller passed in, so the node directly
        /// beneath it leaves out its name. This drops a datacenter's branch folder and a cluster's
        /// root resource pool, matching the pruned trees. A moref not in the list adds nothing.
        /// </summary>
        private void BuildVMPath(ObjectContent[] objectContent, ManagedObjectReference moref, ref String vmPath, ref Boolean addChild, String root)
        {
            foreach (ObjectContent oc in objectContent)
            {
                String name = "";
                Boolean addChildOrig = true;
                ManagedObjectReference parentMoref = null;
                // Trace for a folder Prod inside DC1's vm folder: DC1 appends "\DC1" and clears
                // the vm folder's flag, so the vm folder is skipped, and Prod then appends, giving
                // "\DC1\Prod".
                if (moref.Value == oc.obj.Value)
                {
                    foreach (DynamicProperty prop in oc.propSet)
                    {
                        if (prop.name == "name")
                        {
                            name = prop.val.ToString();
                            if (name.Contains("GX_BACKUP"))
                            {
                                // Names carrying "_GX_BACKUP_" are cut before it, so
                                // "Prod_GX_BACKUP_7" becomes "Prod". A name with the marker but
                                // without the surrounding underscores keeps its full text.
                                int index = name.IndexOf("_GX_BACKUP_");
                                if (index == -1)
                                {
                                    // weird, we shouldn't not get here, so to safely return this VM, outside it's
                                    // root parent container minus the GX_BACKUP folder.
                                    continue;
                                }
                                name = name.Substring(0, index);
                            }
                        }
                        if (prop.name == "parent" || prop.name == "parentVApp" || prop.name == "parentFolder" )
                        {
                            // A vApp has both a ManagedEntity parent and folder or vApp parents.
                            // The Hosts path follows only "parent", and the VMs path follows only
                            // the others.
                            if (moref.type == "VirtualApp")
                            {
                                if (root == "Hosts" && (prop.name != "parent"))
                                    continue;
                                if (root == "VMs" && (prop.name == "parent"))
                                    continue;
                            }

                            parentMoref = (ManagedObjectReference)prop.val;
                            if (parentMoref != null)
                            {
                                BuildVMPath(objectContent, parentMoref, ref vmPath, ref addChildOrig, root);
                            }
                        }
                    }

                    if( addChildOrig )
                        vmPath = vmPath + "\\" + name;

                    // Clears the flag the caller passed in, not this level's own flag.
                    if (moref.type == "Datacenter" || moref.type == "ComputeResource" || moref.type == "ClusterComputeResource")
                    {
                        addChild = false;
                    }
                }
            }
        }

        /// <summary>
        /// Unless the upper-dsname flag bit is set, returns "[name] " for the datastore, for
        /// example "[ds1] ", which is the prefix a datastore path starts with. An empty string
        /// turns filtering off in BuildInventoryList.
        /// </summary>
        private String BuildPrimaryDSFilter(ManagedObjectReference moref, ulong nBasicPropFlags)
        {
            String primaryDSFilter = "";
            if ((nBasicPropFlags & (ulong)EInventoryPropertiesLib.BASIC_PROP_IPFILTER_UPPER_DSNAME) == 0)
            {
                String dsName = (String)m_vmUtils._GetPropFromMoref(moref, "name");
                primaryDSFilter = String.Format("[{0}] ", dsName);
            }
            return primaryDSFilter;
        }

        /// <summary>
        /// Resolves a string to a moref. A leading "/" means an inventory path looked up through
        /// the search index; anything else is a moref value, created with the expected type when no
        /// existing one is found. Returns null when the path is not found or the type cannot be
        /// mapped. A type mismatch is only logged, and the moref is still returned.
        /// </summary>
        public ManagedObjectReference GetInventoryMoref(String strInventoryMoref, EInventoryTypeLib inventoryType)
        {
            ManagedObjectReference objectMoref;

            if (strInventoryMoref.StartsWith("/"))
            {
                objectMoref = m_connection.Service.FindByInventoryPath(m_connection.ServiceContent.searchIndex,
                    strInventoryMoref);
                if (objectMoref == null)
                {
                    m_logger.Error(MethodBase.GetCurrentMethod().Name, "Unable to find inventory path {0}", strInventoryMoref);
                    return null;
                }
            }
            else
            {
                objectMoref = m_vmUtils.GetMoref(strInventoryMoref);
                if (objectMoref == null)
                {
                    objectMoref = m_vmUtils.CreateMoref(strInventoryMoref, m_vmUtils.GetMorefTypeFromInventoryType(inventoryType));
                    if (objectMoref.type == "")
                    {
                        m_logger.Error(MethodBase.GetCurrentMethod().Name, "Unable to convert inventory type {0} to moref type", inventoryType);
                        return null;
                    }
                }
            }

            if (objectMoref.type != m_vmUtils.GetMorefTypeFromInventoryType(inventoryType))
            {
                m_logger.Error(MethodBase.GetCurrentMethod().Name, "Moref type for {0} is {1} expected {2}",
                    strInventoryMoref, objectMoref.type, m_vmUtils.GetMorefTypeFromInventoryType(inventoryType));
            }

            return objectMoref;
        }

        /// <summary>
        /// Appends VM records under one inventory object. Root lists every VM, and a Datastore
        /// lists VMs from its summary list filtered by the primary datastore prefix. A Folder lists
        /// its VMs plus those on its datastores and then removes duplicates, a StoragePod lists VMs
        /// through its datastores, and any other type lists the VMs beneath it. Returns false on a
        /// lookup failure, a failed summary fetch or a logged exception, possibly after some
        /// records were appended.
        /// </summary>
        public bool BrowseInventoryByMoref(String strInventoryMoref, EInventoryTypeLib inventoryType,
            ref List<SVMInfoLib> InventoryInfoArr, ulong nBasicPropFlags, int nExPropFlags)
        {
            ManagedObjectReference viewMgr = null;

            try
            {
                String[] vName;
                ManagedObjectReference containerRoot = new ManagedObjectReference();
                // strInventoryMoref is not used for Root.
                if (inventoryType == EInventoryTypeLib.Root)
                {
                    containerRoot = m_connection.ServiceContent.rootFolder;
                    vName = new String[] { "VirtualMachine" };
                }
                else
                {
                    containerRoot = this.GetInventoryMoref(strInventoryMoref, inventoryType);
                    if (containerRoot == null)
                        return false;
                    if (containerRoot.type == "Datastore")
                    {
                        ObjectContent[] inventoryObjects;
                        if (m_vmUtils.GetVMSummaryListFromMoref(containerRoot, out inventoryObjects, nBasicPropFlags, nExPropFlags ) == SvcErrorLib.SERVICE_ERROR)
                        {
                            m_logger.error("Failed to get VMSummary list from Datastore {0}", containerRoot.Value.ToString());
                            return false;
                        }
                        String primaryDSFilter = BuildPrimaryDSFilter(containerRoot, nBasicPropFlags);
                        if (!this.BuildInventoryList(ref InventoryInfoArr, inventoryObjects, primaryDSFilter, nBasicPropFlags, nExPropFlags))
                            return false;
                        return true;
                    }
                    else if (containerRoot.type == "Folder")
                        vName = new String[] { "Datastore", "VirtualMachine" };
                    else if (containerRoot.type == "StoragePod")
                        vName = new String[] { "Datastore" };
                    else
                        vName = new String[] { "VirtualMachine" };
                }

                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager,
                    containerRoot, vName, true);

                //
                // Create Property Spec
                PropertySpec[] propSpecAry = new PropertySpec[2];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                propSpecAry[0].pathSet = new String[] { "name" };
                propSpecAry[0].type = "ManagedEntity";
                propSpecAry[1] = new PropertySpec();
                propSpecAry[1].all = false;
                propSpecAry[1].allSpecified = true;
                // With the port-keys flag, custom field definitions and values are also read for
                // VMs.
                if ((nBasicPropFlags & (ulong)EInventoryPropertiesLib.BASIC_PROP_PORT_KEYS) != 0)
                    propSpecAry[1].pathSet = new String[] { "summary", "availableField", "customValue" };
                else
                    propSpecAry[1].pathSet = new String[] { "summary" };
                propSpecAry[1].type = "VirtualMachine";

                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };

                ObjectContent[] ocary = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);
                // BuildInventoryList expands the datastore objects in the result. For a folder, a
                // VM reached directly and again through a datastore appears twice until
                // PruneInventoryList keeps the first record per UUID.
                if (!this.BuildInventoryList(ref InventoryInfoArr, ocary, "", nBasicPropFlags, nExPropFlags))
                    return false;

                // prune down for folders
                if (containerRoot.type == "Folder")
                    this.PruneInventoryList(ref InventoryInfoArr);
            }
            catch (Exception e)
            {
                m_logger.Error(MethodBase.GetCurrentMethod().Name, 
                    "Exception Getting VMs for {0} - {1}", strInventoryMoref, e.Message);
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }

            return true;
        }

        /// <summary>
        /// Finds objects of the given type whose names match the pattern and appends each one's VM
        /// records, in turn, to the caller's list. An unknown type or a failed browse stops with
        /// false, and records from objects already handled stay in the list.
        /// </summary>
        public bool BrowseInventoryByName(String strInventoryName, EInventoryTypeLib inventoryType,
            ref List<SVMInfoLib> inventoryInfoArr, ulong nBasicPropFlags, int nExPropFlags)
        {
            List<ManagedObjectReference> objectList;

            if (!this.GetObjectListByNameAndType(strInventoryName, inventoryType, out objectList))
                return false;

            // Yes, this works well on DataCenter, ComputeResource and Datasore, but it
            // we need to limit it to ClusterComputeResource and ResourcePool until 
            // we sort out the get host list for a resource pool and how a HostSystem would
            // call it by name.
            foreach (ManagedObjectReference moref in objectList)
            {
                EInventoryTypeLib inventoryTypeFromMoref = m_vmUtils.GetInventoryTypeFromMorefType(moref);
                if (inventoryTypeFromMoref == EInventoryTypeLib.Unknown)
                {
                    m_logger.Error(MethodBase.GetCurrentMethod().Name, "Unknown Inventory type for {0}", moref.Value);
                    return false;
                }

                List<SVMInfoLib> objectInventoryList = new List<SVMInfoLib>();

                // Passes the moref value, which GetInventoryMoref resolves again as a non-path
                // string.
                if (!this.BrowseInventoryByMoref(moref.Value, inventoryTypeFromMoref, ref objectInventoryList, nBasicPropFlags, nExPropFlags))
                    return false;

                inventoryInfoArr.AddRange(objectInventoryList);
            }

            return true;
        }


        /// <summary>
        /// Lists every object of the mapped type under the root folder along with its name, keeping
        /// those whose name matches. Returns false after logging any exception, with objectList
        /// null.
        /// </summary>
        private bool GetObjectListByNameAndType(String strInventoryName, EInventoryTypeLib inventoryType, out List<ManagedObjectReference> objectList)
        {
            ManagedObjectReference viewMgr = null;
            objectList = null;

            try
            {
                String[] vName;
                ManagedObjectReference containerRoot = new ManagedObjectReference();

                containerRoot = m_connection.ServiceContent.rootFolder;
                vName = new String[] { m_vmUtils.GetMorefTypeFromInventoryType(inventoryType) };

                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager,
                    containerRoot, vName, true);

                //
                // Create Property Spec
                PropertySpec[] propSpecAry = new PropertySpec[1];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                propSpecAry[0].pathSet = new String[] { "name" };
                propSpecAry[0].type = "ManagedEntity";

                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };

                ObjectContent[] ocarry = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);

                // The name is escaped as a regex, then each "*" becomes a lazy ".*?". The pattern
                // is anchored only at the start and is case-sensitive, so "web*" and "web" both
                // match "web01" and "webserver" but not "myweb".
                String matchName = String.Format("^{0}", Regex.Escape(strInventoryName).Replace("\\*", ".*?"));
                Regex regex = new Regex(matchName);
                objectList = new List<ManagedObjectReference>();

                foreach (ObjectContent oc in ocarry)
                {
                    foreach (DynamicProperty prop in oc.propSet)
                    {
                        if (prop.name == "name")
                        {
                            if( regex.IsMatch(prop.val.ToString()) )
                            {
                                objectList.Add(oc.obj);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Error(MethodBase.GetCurrentMethod().Name,
                    "Exception Getting VMs for {0} - {1}", strInventoryName, e.Message);
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }

            return true;
        }

        /// <summary>
        /// Appends VM records for the given objects. Datastore objects are expanded recursively
        /// into their VM summary lists, each with its own prefix filter. VMs are filled from their
        /// properties and then filtered, and other types are ignored.
        /// </summary>
        private bool BuildInventoryList(ref List<SVMInfoLib> InventoryInfoArr, ObjectContent[] objectContent,
            String primaryDSFilter, ulong nBasicPropFlags, int nExPropFlags)
        {
            foreach (ObjectContent oc in objectContent)
            {
                if (oc.obj.type == "Datastore")
                {
                    ObjectContent[] inventoryObjects;
                    if (m_vmUtils.GetVMSummaryListFromMoref(oc.obj, out inventoryObjects, nBasicPropFlags, nExPropFlags) == SvcErrorLib.SERVICE_ERROR)
                    {
                        m_logger.error("Failed to get VMSummary list from Datastore {0}", oc.obj.Value.ToString());
                        return false;
                    }
                    String datastorePrimaryDSFilter = BuildPrimaryDSFilter(oc.obj, nBasicPropFlags);

                    if (!this.BuildInventoryList(ref InventoryInfoArr, inventoryObjects, datastorePrimaryDSFilter, nBasicPropFlags, nExPropFlags))
                        return false;
                }
                else if (oc.obj.type == "VirtualMachine")
                {
                    SVMInfoLib vmInfo;
                    m_vmUtils.FillVMInfoFromObjectContent(out vmInfo, oc, nBasicPropFlags, nExPropFlags);
                    // Filter out some VM things
                    if( primaryDSFilter.Length > 0 )
                    {
                        // Keeps only VMs whose config file path contains the prefix. For "[ds1] ",
                        // "[ds1] web01/web01.vmx" passes, while a VM configured on ds2 that only
                        // has disks on ds1 is dropped.
                        if (!vmInfo.strConfigFile.Contains(primaryDSFilter))
                        {
                            continue;
                        }
                    }

                    // Filter out some view items for certain cases
                    if (string.IsNullOrEmpty(vmInfo.strUuid) || vmInfo.strName.Contains("GX_BACKUP"))
                    {
                        // Same exclusions as the tree builder: no UUID, or a name containing
                        // GX_BACKUP.
                        continue;
                    }
                    if (vmInfo.faultToleranceState != 0 && vmInfo.faultToleranceRole == 2)
                    {
                        // skip secondary FT VM
                        continue;
                    }
                    InventoryInfoArr.Add(vmInfo);
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps the first record for each UUID. GroupBy yields groups in order of first
        /// appearance, so the surviving records keep their original order.
        /// </summary>
        private void PruneInventoryList(ref List<SVMInfoLib> InventoryInfoArr)
        {
            InventoryInfoArr = InventoryInfoArr.GroupBy(InventoryInfo => InventoryInfo.strUuid)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Returns the cached flat list unless permissions are asked for and the cache lacks them.
        /// For example, a first call with false fetches without permissions, a call with true
        /// fetches again with them, and later calls either way reuse that list. Returns null if a
        /// needed fetch fails.
        /// </summary>
        public ObjectContent[] GetInventoryObjects(bool includePermissions)
        {
            if (m_inventoryObjects != null)
            {
                if( !includePermissions || m_inventoryObjectsPermissions == true )
                    return m_inventoryObjects;
            }

            if (!this.RefreshInventoryObjects(includePermissions))
                return null;

            return m_inventoryObjects;
        }

        /// <summary>
        /// Fetches names and parents for every container type under the root folder: folders,
        /// datacenters, compute resources, clusters, resource pools, vApps, datastores and, from
        /// version 500, storage pods. Hosts and VMs are not included. Returns false after logging
        /// any exception.
        /// </summary>
        private bool RefreshInventoryObjects(bool includePermissions)
        {
            ManagedObjectReference viewMgr = null;

            try
            {
                String[] vName;
                if( m_connection.GetConnectionVersion() < 500 )
                    vName = new String[] {"Folder", "Datacenter", "ComputeResource",
                        "ClusterComputeResource", "ResourcePool", "VirtualApp", "Datastore"};
                else  // for vc50 add added StoragePod
                    vName = new String[] {"Folder", "Datacenter", "ComputeResource",
                        "ClusterComputeResource", "ResourcePool", "VirtualApp", "Datastore", "StoragePod"};


                viewMgr = m_connection.Service.CreateContainerView(m_connection.ServiceContent.viewManager,
                        m_connection.ServiceContent.rootFolder, vName, true);

                //
                // Create Property Spec
                PropertySpec[] propSpecAry = new PropertySpec[2];
                propSpecAry[0] = new PropertySpec();
                propSpecAry[0].all = false;
                propSpecAry[0].allSpecified = true;
                if ( includePermissions )
                    propSpecAry[0].pathSet = new String[] { "name", "parent", "permission" };
                else
                    propSpecAry[0].pathSet = new String[] { "name", "parent" };
                propSpecAry[0].type = "ManagedEntity";
                propSpecAry[1] = new PropertySpec();
                propSpecAry[1].all = false;
                propSpecAry[1].allSpecified = true;
                // vApps also report their folder and their parent vApp, which BuildVMPath follows
                // for the VMs view.
                propSpecAry[1].pathSet = new String[] { "parentVApp", "parentFolder" };
                propSpecAry[1].type = "VirtualApp";

                TraversalSpec trvSpec = new TraversalSpec();
                trvSpec.name = "traverseEntities";
                trvSpec.path = "view";
                trvSpec.skip = false;
                trvSpec.type = "ContainerView";
                //
                // Create PropertyFilterSpecs
                PropertyFilterSpec[] pfSpecArr = new PropertyFilterSpec[1];
                pfSpecArr[0] = new PropertyFilterSpec();
                pfSpecArr[0].propSet = propSpecAry;
                pfSpecArr[0].objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpecArr[0].objectSet[0].obj = viewMgr;
                pfSpecArr[0].objectSet[0].skip = false;
                pfSpecArr[0].objectSet[0].selectSet = new SelectionSpec[] { trvSpec };

                m_inventoryObjects = m_connection.Service.RetrieveProperties(m_connection.ServiceContent.propertyCollector, pfSpecArr);
                // Set only after a successful fetch, so the flag describes the list now cached.
                m_inventoryObjectsPermissions = includePermissions;
            }
            catch (Exception e)
            {
                m_logger.Error(MethodBase.GetCurrentMethod().Name, "Exception {0}", e.ToString());
                return false;
            }
            finally
            {
                if (viewMgr != null)
                    m_connection.Service.DestroyView(viewMgr);
            }

            return true;
        }

        /// <summary>
        /// Joins a parent path and a name with "/". An empty or null parent gives an empty string,
        /// "/" gives "/name", and "/DC1" with "Prod" gives "/DC1/Prod".
        /// </summary>
        private String GenerateInventoryPath(String parentPath, String name)
        {
            StringBuilder result = new StringBuilder();
            if (!String.IsNullOrEmpty(parentPath))
            {
                if (parentPath != "/")
                    result.Append(parentPath);
                result.Append("/" + name);
            }
            return result.ToString();
        }
    }
}
