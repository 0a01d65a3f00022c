/*
 * Works out which principals own a VM, with full or read access, by merging vSphere permissions
 * from the root folder, from every inventory ancestor of the VM and from the VM itself. A
 * permission only counts when its role holds every privilege in a configured admin or reader
 * privilege set. It also asks the server whether the current session holds given privileges on an
 * object, with fixed privilege lists for backup, restore and snapshot work. The qualifying role
 * IDs and the root folder permissions are cached on the instance after first use, and GetVMOwners
 * loads the roles before it merges any permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CVVSWrapperLibManaged;
using System.Reflection;
using System.Web.Services;
using System.Web.Services.Protocols;
using Vim25Api;

namespace VISDKWrapper
{
    /// <summary>
    /// Holds a connection, a logger and helper objects, plus caches that stay valid for the life of
    /// the instance.
    /// </summary>
    class VMPermissions
    {
        /// <summary>
        /// Set only when a privilege check fails with a NoPermissionFault, and never cleared
        /// afterwards.
        /// </summary>
        public string LastErrorString { get => m_lastErrorString; }

        private readonly SvcConnection m_connection;
        private readonly EvDebugWrapper m_logger;
        private readonly VMUtils m_vmUtils = null;
        private readonly VMInventory m_vmInventory = null;
        private string m_lastErrorString = "";

        /// <summary>
        /// Read on the first GetVMOwners call and then reused, so later changes at the root are not
        /// seen by this instance.
        /// </summary>
        private Permission[] m_rootFolderPermissions = null;

        /// <summary>
        /// Goes true only after every role has been sorted, so a failed load is retried on the next
        /// call.
        /// </summary>
        private bool m_ownerRolesLoaded = false;
        private HashSet<int> m_adminOwnerRoles = new HashSet<int>();
        private HashSet<int> m_readOnlyOwnerRoles = new HashSet<int>();
        /// <summary>
        /// Semicolon-separated defaults, passed to getRegistryValue as the fallback when the
        /// registry names no other set.
        /// </summary>
        private readonly string m_adminPrivileges = "VirtualMachine.Interact.PowerOn;VirtualMachine.Interact.PowerOff;VirtualMachine.Inventory.Delete";
        private readonly string m_readerPrivileges = "System.Anonymous;System.Read;System.View";

        /// <summary>
        /// The session must hold these on the root object before backup; the restore and snapshot
        /// lists below are checked the same way.
        /// </summary>
        private readonly string[] m_userPrivligesForBackup = { "Datastore.AllocateSpace", "Datastore.Browse", "Datastore.FileManagement", "Global.ManageCustomFields", "Global.SetCustomField", "StorageProfile.View", "VirtualMachine.Config.AddExistingDisk", "VirtualMachine.Config.AddNewDisk", "VirtualMachine.Config.AddRemoveDevice", "VirtualMachine.Config.AdvancedConfig", "VirtualMachine.Config.Annotation", "VirtualMachine.Config.ChangeTracking", "VirtualMachine.Config.DiskLease", "VirtualMachine.Config.RemoveDisk", "VirtualMachine.Config.Rename", "VirtualMachine.Config.Settings", "VirtualMachine.Provisioning.Clone", "VirtualMachine.Provisioning.DiskRandomRead", "VirtualMachine.Provisioning.GetVmFiles", "VirtualMachine.State.CreateSnapshot", "VirtualMachine.State.RemoveSnapshot", "System.Anonymous", "System.Read", "System.View" };

        private readonly string[] m_userPrivligesForRestore = { "Alarm.Acknowledge", "Alarm.SetStatus", "Extension.Register", "Global.CancelTask", "Network.Assign", "Resource.AssignVAppToPool", "Resource.AssignVMToPool", "Resource.ColdMigrate", "Resource.HotMigrate", "StorageProfile.Update", "VirtualMachine.Config.CPUCount", "VirtualMachine.Config.DiskExtend", "VirtualMachine.Config.EditDevice", "VirtualMachine.Config.HostUSBDevice", "VirtualMachine.Config.Memory", "VirtualMachine.Config.RawDevice", "VirtualMachine.Config.ReloadFromPath", "VirtualMachine.Config.ResetGuestInfo", "VirtualMachine.Config.Resource", "VirtualMachine.Config.SwapPlacement", "VirtualMachine.Config.UpgradeVirtualHardware", "VirtualMachine.GuestOperations.Execute", "VirtualMachine.GuestOperations.Modify", "VirtualMachine.GuestOperations.Query", "VirtualMachine.Interact.DeviceConnection", "VirtualMachine.Interact.PowerOn", "VirtualMachine.Inventory.Create", "VirtualMachine.Inventory.Delete", "VirtualMachine.Inventory.Register", "VirtualMachine.Inventory.Unregister", "VirtualMachine.Provisioning.DiskRandomAccess", "VirtualMachine.Provisioning.MarkAsTemplate", "VirtualMachine.State.RevertToSnapshot", "System.Anonymous", "System.Read", "System.View" }; 
        
        private readonly string[] m_userPrivligesForSnap = { "Datastore.Config", "Datastore.Delete", "Datastore.Rename", "Datastore.UpdateVirtualMachineFiles", "Host.Config.AdvancedConfig", "Host.Config.Connection", "Host.Config.Storage", "VirtualMachine.Inventory.Register", "VirtualMachine.Inventory.Unregister", "System.Anonymous", "System.Read", "System.View" };

        public VMPermissions(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _vmUtils, VMInventory _vmInventory)
        {
            m_connection = _connection;
            m_logger = _logger;
            m_vmUtils = _vmUtils;
            m_vmInventory = _vmInventory;
        }

        /// <summary>
        /// Returns false, with an empty owner list, on a null VM, on any failed lookup or on an
        /// exception. Access flags only ever go from false to true, so the order of merging (root,
        /// then ancestors, then the VM) cannot take access away.
        /// </summary>
        public bool GetVMOwners(ManagedObjectReference vmMoref, out List<SVMOwnerInfoLib> vmOwners)
        {
            vmOwners = new List<SVMOwnerInfoLib>();

            try
            {
                var ownerMap = new Dictionary<string, SVMOwnerInfoLib>();

                // This runs before any dereference, so the catch block, which reads vmMoref.Value,
                // is never reached with a null VM.
                if (vmMoref == null) return false;
                

                List<System.Tuple<ManagedObjectReference, string>> inventoryParents;
                if (!m_vmInventory.GetVMParents(vmMoref, out inventoryParents))
                    return false;

                // Must run first: with empty role sets CombineOwners would skip every permission
                // and no owner would be found.
                if (!LoadOwnerRoles())
                    return false;

                var inventoryItems = m_vmInventory.GetInventoryObjects(true);
                if (inventoryItems == null) return false;
                // A null result returns false without logging, while an empty array is logged as
                // an error.
                if (inventoryItems.Length == 0)
                {
                    m_logger.Error(MethodBase.GetCurrentMethod().Name, "Error getting inventory objects while identifying owners for VM {0}",vmMoref.Value.ToString());
                    return false;
                }

                //Compile all the owners that we have access up to the VM. Org VDC Org VMs have temporary permissions that we cannot see 
                //but we should have those permissions anyway since we're inheriting from vCD

                if (m_rootFolderPermissions == null) 
                    m_rootFolderPermissions = (Permission[])m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.rootFolder, "permission");

                // Root permissions count here only when they propagate, because exactObject is
                // left false.
                CombineOwners(ref ownerMap, m_rootFolderPermissions);
                
                //Traverse the inventory for this VM to determine who the owners are
                foreach (var parent in inventoryParents)
                {
                    // Each parent is walked up to the top of its own chain. Ancestors that several
                    // chains share are merged more than once, which changes nothing because
                    // merging only sets flags.
                    TraversePermissions(inventoryItems, parent.Item1, ref ownerMap);
                }

                //Add the permissions for this specific VM
                var VMPermissions = (Permission[])m_vmUtils._GetPropFromMoref(vmMoref, "permission");
                // exactObject is true, so permissions set directly on the VM count even when they
                // do not propagate.
                CombineOwners(ref ownerMap, VMPermissions, true);

                //Convert to return value
                vmOwners = ownerMap.Values.ToList();
                LogVMOwners(vmMoref, vmOwners);
            }
            catch (Exception e)
            {
                m_logger.Error(MethodBase.GetCurrentMethod().Name, "Exception getting permissions for VM {0} - {1}", vmMoref.Value.ToString(),e.ToString());
                return false;
            }


            return true;
        }

        /// <summary>
        /// Writes at debug level 5. Each owner is shown as full when fullAccess is set, otherwise
        /// as read or no.
        /// </summary>
        private void LogVMOwners(ManagedObjectReference vmMoref, List<SVMOwnerInfoLib> vmOwners)
        {
            if (vmOwners == null || vmOwners.Count == 0)
            {
                m_logger.DebugLvl(MethodBase.GetCurrentMethod().Name, 5, "No owners were identified for VM [{0}]", vmMoref.Value.ToString());
            }
            else
            {
                m_logger.DebugLvl(MethodBase.GetCurrentMethod().Name, 5, "Owners identified for VM [{0}]:", vmMoref.Value.ToString());
                foreach (var owner in vmOwners)
                {
                    m_logger.DebugLvl(MethodBase.GetCurrentMethod().Name, 5, "\t[{0}] {1} with {2} access]", owner.name , (owner.group) ? "Group":"User" , (owner.fullAccess) ? "full":(owner.readAccess)? "read":"no");
                }

            }
        }

        /// <summary>
        /// Finds moref in the inventory snapshot by comparing Value strings only, then recurses
        /// into its parent before merging its own permissions, so ancestors are merged first. For a
        /// VM folder F under datacenter D under root R, the call on F merges R, then D, then F. If
        /// moref is not in the snapshot, nothing is merged and the recursion stops.
        /// </summary>
        private void TraversePermissions(ObjectContent[] objectContent, ManagedObjectReference moref, ref Dictionary<string,SVMOwnerInfoLib> ownerMap)
        {
            Permission[] newPermissions = new Permission[0];
            foreach (var item in objectContent)
            {
                ManagedObjectReference parentFolder = null;
                if (moref.Value == item.obj.Value)
                {
                    foreach (DynamicProperty prop in item.propSet)
                    {
                        // Any of the three parent kinds continues the walk upward. A null parent
                        // marks the top of the chain.
                        if (prop.name == "parent" || prop.name == "parentVApp" || prop.name == "parentFolder")
                        {
                            parentFolder = (ManagedObjectReference)prop.val;
                            if (parentFolder != null)
                            {
                                TraversePermissions(objectContent, parentFolder, ref ownerMap);
                            }
                        }
                        else if (prop.name == "permission")
                        {
                            // Kept in a local and merged after the loop, so it does not matter
                            // whether this property comes before or after the parent in propSet.
                            newPermissions = (Permission[])prop.val;
                        }
                    }
                }
            }
            CombineOwners(ref ownerMap, newPermissions);
        }

        /// <summary>
        /// Merges permissions into ownerMap, which is keyed by principal name. An admin role grants
        /// both full and read access. A reader role grants read only. Permissions with any other
        /// role are ignored. For example, a user holding a reader role on a folder and an admin
        /// role on the VM ends with fullAccess and readAccess both true.
        /// </summary>
        private void CombineOwners(ref Dictionary<string,SVMOwnerInfoLib> ownerMap, Permission[] newPermissions, bool exactObject = false)
        {
            if (newPermissions == null) return;

            foreach (var permission in newPermissions)
            {
                bool fullAccess = false;
                bool readAccess = false;

                // A permission that does not propagate applies only to the object it sits on, so
                // it counts only for the VM itself.
                if (!permission.propagate && !exactObject)
                {
                    continue;
                }

                //This doesn't take into consideration what permissions actually apply to a role when it's on the object
                //This could potentially give a false access for a user that has a role applied to multiple objects. 
                //For example some roles like "Can see" might not give the user read access to the object itself but then other roles in their inheritance
                //might apply read to that object
                if (m_adminOwnerRoles.Contains(permission.roleId))
                    fullAccess = true;
                else if (m_readOnlyOwnerRoles.Contains(permission.roleId))
                    readAccess = true;
                else
                    continue;

                // An existing entry is reused, so flags from earlier objects survive. The group
                // flag is set only when the entry is first created.
                SVMOwnerInfoLib owner;
                if (ownerMap.Keys.Contains(permission.principal))
                {
                    owner = ownerMap[permission.principal];
                }
                else
                {
                    owner = new SVMOwnerInfoLib();
                    owner.name = permission.principal;
                    if (permission.group) owner.group = true;
                }

                if (fullAccess)
                {
                    owner.fullAccess = true;
                    owner.readAccess = true;
                }
                else if (readAccess)
                {
                    owner.readAccess = true;
                }

                // Writing the entry back keeps the change whether SVMOwnerInfoLib is a class or a
                // struct.
                ownerMap[permission.principal] = owner;
            }
        }

        /// <summary>
        /// Sorts the server's roles into the two cached sets by whether each role holds a whole
        /// configured privilege set. The admin test runs first, so a role that satisfies both sets
        /// is recorded only as admin. On an exception it logs, returns false and leaves the loaded
        /// flag false.
        /// </summary>
        private bool LoadOwnerRoles()
        {
            try
            {
                if (m_ownerRolesLoaded) return true;

                var wrapper = new CVPIWrapper();
                var _strAdminPrivileges = wrapper.getRegistryValue("VMOwnerAdminPrivileges", m_adminPrivileges);
                var adminPrivileges = ParsePrivileges(_strAdminPrivileges);


                var _strReaderPrivileges = wrapper.getRegistryValue("VMOwnerReaderPrivileges", m_readerPrivileges);
                var readerPrivileges = ParsePrivileges(_strReaderPrivileges);

                var roleList = (AuthorizationRole[])m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.authorizationManager, "roleList");
                foreach (var role in roleList)
                {
                    // Roles without a privilege array are skipped before CheckRolePrivileges,
                    // which would otherwise dereference it.
                    if (role.privilege == null)
                        continue;

                    if (CheckRolePrivileges(role, adminPrivileges))
                    {
                        m_adminOwnerRoles.Add(role.roleId);
                    }
                    else if (CheckRolePrivileges(role, readerPrivileges))
                    {
                        m_readOnlyOwnerRoles.Add(role.roleId);
                    }

                }

                // Marked only after the loop finishes. A partial load retried later re-adds the
                // same IDs, which the hash sets absorb.
                m_ownerRolesLoaded = true;
                return true;
            }
            catch (Exception e)
            {
                m_logger.error("exception - {0}", e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Empty pieces are dropped but whitespace is kept, so "a; b;;" gives "a" and " b".
        /// Whitespace is trimmed later, in CheckRolePrivileges.
        /// </summary>
        private List<string> ParsePrivileges(string strReaderPrivileges)
        {
            return strReaderPrivileges.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        /// <summary>
        /// True only when the role holds every listed privilege. An empty list returns true, so
        /// every role with a privilege array would match it.
        /// </summary>
        private bool CheckRolePrivileges(AuthorizationRole role, List<string> privileges)
        {
            foreach (var privilege in privileges)
            {
                var trimmed = privilege.Trim();
				// Exact, case-sensitive string match against the role's privilege IDs.
				if (!role.privilege.Contains(trimmed)) 
					return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the session holds all the privileges, and false when any is missing or
        /// the check itself fails; missingPrivileges then tells the two cases apart. Connections
        /// that are not to vCenter skip the check and return true with an empty list.
        /// </summary>
        public bool CheckPrivilegesOnObject(ManagedObjectReference moref, string[] privileges, out List<string> missingPrivileges)
        {
            string methodName = "CheckPrivilegesOnObject";
            missingPrivileges = new List<string>();

            try
            {
                // If not vCenter, then don't bother checking permissions since there is no inventory
                if (!m_connection.IsVCenterConnection()) return true;

                ManagedObjectReference authMngr = m_connection.ServiceContent.authorizationManager;
                if (authMngr == null)
                {
                    m_logger.Error(methodName, "Could not find authorization manager");
                    return false;
                }

                ManagedObjectReference sessionMngr = m_connection.ServiceContent.sessionManager;
                if (sessionMngr == null)
                {
                    m_logger.Error(methodName, "Could not find session manager");
                    return false;
                }

                UserSession session = (UserSession)m_vmUtils._GetPropFromMoref(sessionMngr, "currentSession");
                if (session == null)
                {
                    m_logger.Error(methodName, "Could not find current session");
                    return false;
                }

                string sessionKey = session.key;

                // The check runs for the current session's key, so it reflects the logged-in
                // account's rights on moref.
                bool[] bResult = m_connection.Service.HasPrivilegeOnEntity(authMngr, moref, sessionKey, privileges);

                if (bResult == null)
                {
                    m_logger.Error(methodName, "Could not check privileges");
                    return false;
                }

                var bHasAllPrivilemges = true;
                // Results are matched to privileges by position, so result i answers
                // privileges[i].
                for (int i = 0; i < bResult.Length; i++)
                {
                    if (!bResult[i])
                    {
                        bHasAllPrivilemges = false;
                        missingPrivileges.Add(privileges[i]);
                    }
                }

                return bHasAllPrivilemges;
            }
            catch (Exception e)
            {
                m_logger.Error(methodName, "Exception - {0}", e.Message);
                // Only a NoPermissionFault, recognised by the local name of the fault detail's
                // first element, sets LastErrorString.
                if (e is SoapException) {
                    SoapException se = e as SoapException;
                    if (se.Detail.FirstChild.LocalName.Equals("NoPermissionFault"))
                    {
                        m_lastErrorString = e.Message + "  Unable to check permissions, permissions may not be assigned at the root of the vCenter inventory.";
                    }
                }
            }

            // Reached only after an exception. Any privileges collected before the throw stay in
            // missingPrivileges.
            return false;
        }

        /// <summary>
        /// Checks against the connection's root object. A false result with a non-empty missing
        /// list is turned into true, so true means the check ran and false means it failed. For
        /// example, if only Datastore.Browse is missing from the backup set, the caller gets true
        /// and a list holding Datastore.Browse.
        /// </summary>
        private bool VerifyUserAccountPrivileges(String[] privileges, out List<string> missingPrivileges)
        {
            bool retVal = CheckPrivilegesOnObject(m_connection.Root, privileges, out missingPrivileges);
            if (!retVal && missingPrivileges.Count > 0)
                retVal = true;
            return retVal;
        }

        public bool VerifyUserAccountPrivilegesForBackup(out List<string> missingPrivileges)
        {
            return VerifyUserAccountPrivileges(m_userPrivligesForBackup, out missingPrivileges);
        }

        public bool VerifyUserAccountPrivilegesForRestore(out List<string> missingPrivileges)
        {
            return VerifyUserAccountPrivileges(m_userPrivligesForRestore, out missingPrivileges);
        }

        /// <summary>
        /// Same contract as the backup and restore checks, run with the snapshot list.
        /// </summary>
        public bool VerifyUserAccountPrivilegesForSnap(out List<string> missingPrivileges)
        {
            return VerifyUserAccountPrivileges(m_userPrivligesForSnap, out missingPrivileges);
        }

    }
}
