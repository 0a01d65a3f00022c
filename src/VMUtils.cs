/*
 * Wraps one Vim25 SOAP connection with helpers that find managed object references (morefs), read
 * their properties, wait on tasks, and turn VM, host, datastore and network data into the
 * program's SVMInfoLib-style records or into reconfiguration specs. Almost every read builds a
 * PropertyFilterSpec and passes it to RetrieveProperties. The spec has an ObjectSpec for the start
 * object, optional TraversalSpecs that walk child properties, and PropertySpecs that name the
 * types and paths wanted. _GetPropFromMoref is the one-property form that the rest of the class
 * leans on. Four per-instance dictionaries cache VM morefs by uuid, names and parents by moref
 * value, and each host's datacenter name and path; only ClearVMMorefCache ever removes an entry,
 * so renames or moves made after the first lookup are not seen. Task waits alternate GetTaskInfo
 * polls with WaitForValues blocks, and BuildDeviceConfigSpec joins the controller, unit-number and
 * network helpers into one VirtualMachineConfigSpec.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;

namespace VISDKWrapper
{
    /// <summary>
    /// Each instance is bound to one connection and one logger for its whole life. The caches
    /// belong to the instance, so two VMUtils objects on the same connection each do their own
    /// server lookups.
    /// </summary>
    public class VMUtils
    {
        /// <summary>
        /// The connection that every call goes through. Service carries the SOAP methods.
        /// ServiceContent supplies the root folder, property collector, search index, view, task
        /// and extension managers. PropCol is the collector that GetObjectProperties and
        /// WaitForValues default to.
        /// </summary>
        public SvcConnection _mconnection;
        /// <summary>
        /// VM morefs keyed by the uuid string the caller searched with. The dictionary uses its
        /// default ordinal comparer, so two differently cased spellings of one uuid are separate
        /// entries. Filled by the _GetMorefFromVMName overloads and cleared per key by
        /// ClearVMMorefCache.
        /// </summary>
        Dictionary<string, Vim25Api.ManagedObjectReference> cachedVMMoref = new Dictionary<string, Vim25Api.ManagedObjectReference>();

        /// <summary>
        /// Every failure in this class is logged through this wrapper instead of being thrown,
        /// apart from the few methods that have no catch block.
        /// </summary>
        private CVVSWrapperLibManaged.EvDebugWrapper logger;
        /// <summary>
        /// Names keyed by moref Value alone, without its type. Filled by GetMorefName, GetHostMoref
        /// and IsHostConnected. CacheMorefName ignores a second add for the same Value, so the
        /// first name stored stays until the instance is discarded.
        /// </summary>
        private Dictionary<string, string> m_morefNameCache = new Dictionary<string, string>();
        /// <summary>
        /// Parents keyed by moref Value, written only by GetMorefParent. A null parent is stored
        /// too, so a failed or top-level lookup is not retried for that Value.
        /// </summary>
        private Dictionary<string, Vim25Api.ManagedObjectReference> m_morefParentCache = new Dictionary<string, Vim25Api.ManagedObjectReference>();
        /// <summary>
        /// Host moref Value mapped to (datacenter name, datacenter inventory path), written by
        /// GetHostDatacenter once it finds a Datacenter above the host.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> m_hostDatacenterCache = new Dictionary<string, Tuple<string, string>>();
        /// <summary>
        /// Chooses which uuid identifies a VM. When true, the instance uuid is used where one
        /// exists. When false, only the BIOS uuid is used. It defaults to true, and
        /// SetUseInstanceUuid changes it for every later lookup on this instance.
        /// </summary>
        private bool m_useInstanceUuid = true;

        /// <summary>
        /// Stores the references as given. Nothing is contacted here, so a dead connection first
        /// shows up as exceptions, which are logged as failures, in later calls.
        /// </summary>
        public VMUtils(SvcConnection _connection, CVVSWrapperLibManaged.EvDebugWrapper _logger)
        {
            _mconnection = _connection;
            logger = _logger;
        }

        #region Moref_Cacheing
        /// <summary>
        /// Adds or overwrites the entry, so the latest moref found for a uuid wins. A null or empty
        /// vmGuid is ignored, which means VMs found by name alone never enter this cache.
        /// </summary>
        public void CacheVMMoref(Vim25Api.ManagedObjectReference vmMoref, string vmGuid)
        {
            if (!string.IsNullOrEmpty(vmGuid))
            {
                if (cachedVMMoref.ContainsKey(vmGuid))
                    cachedVMMoref[vmGuid] = vmMoref;
                else
                    cachedVMMoref.Add(vmGuid, vmMoref);
            }
        }

        /// <summary>
        /// Drops the cached moref for one uuid. Callers use it when a moref may have become
        /// invalid, so the next _GetMorefFromVMName call searches the server again. Removing a key
        /// that is not present is a no-op.
        /// </summary>
        public void ClearVMMorefCache(string vmGuid)
        {
            if (!string.IsNullOrEmpty(vmGuid))
                cachedVMMoref.Remove(vmGuid);
        }

        /// <summary>
        /// Returns null both for an empty or null uuid and for a uuid that is not cached. The
        /// lookup overloads treat null as "search the server".
        /// </summary>
        private Vim25Api.ManagedObjectReference GetCachedVMMoref(string vmGuid)
        {
            if (string.IsNullOrEmpty(vmGuid))
                return null;
            else if (cachedVMMoref.ContainsKey(vmGuid))
            {
                return cachedVMMoref[vmGuid];
            }
            else
                return null;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key. The empty catch swallows that, so the first
        /// name cached for a Value is kept. The same catch also hides a null moref or a null Value.
        /// </summary>
        private void CacheMorefName(Vim25Api.ManagedObjectReference moref, string name)
        {
            try
            {
                m_morefNameCache.Add(moref.Value, name);
            }
            catch
            { }
        }

        /// <summary>
        /// Reads "name" from the server only on the first request for a moref Value and serves the
        /// cached copy after that. A null name is cached as well. On any exception the error is
        /// logged and "" is returned, so callers cannot tell "no name" from a failed call.
        /// </summary>
        public string GetMorefName(Vim25Api.ManagedObjectReference moref)
        {
            String strMethodName = "GetMorefName";

            try
            {
                // The name is cached before it is read back from the dictionary. If
                // CacheMorefName's Add failed silently, the indexer below throws, and the catch
                // turns that into "".
                if (!m_morefNameCache.ContainsKey(moref.Value))
                {
                    string name = (String)_GetPropFromMoref(moref, "name");
                    CacheMorefName(moref, name);
                }
                return m_morefNameCache[moref.Value];
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception getting name for moref {0} - {1}", moref.Value, e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Parent lookup with the same caching pattern as GetMorefName. It is the step used by
        /// GetHostDatacenter, GetDatacenterMorefFromHostMoref, GetInventoryPathForVM and the
        /// resource-pool path code to walk up the inventory, so every hop after the first for a
        /// given object costs no server call.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetMorefParent(Vim25Api.ManagedObjectReference moref)
        {
            String strMethodName = "GetMorefParent";

            try
            {
                // Add, not the indexer, is used here. Once an entry exists this branch is skipped,
                // so a duplicate key cannot occur on one thread.
                if (!m_morefParentCache.ContainsKey(moref.Value))
                {
                    var parent = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(moref, "parent");
                    m_morefParentCache.Add(moref.Value, parent);
                }
                return m_morefParentCache[moref.Value];
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception getting name for moref {0} - {1}", moref.Value, e.ToString());
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Builds a moref locally from a value and a type. No server call is made, so nothing
        /// checks that the object exists; the first property read against it shows whether it does.
        /// </summary>
        public Vim25Api.ManagedObjectReference CreateMoref(string val, String type)
        {
            Vim25Api.ManagedObjectReference moref = new Vim25Api.ManagedObjectReference();
            moref.Value = val;
            moref.type = type;
            return moref;
        }

        /// <summary>
        /// Resolves a bare moref Value to the server's reference for it. The lookup is typed as
        /// ManagedEntity so the caller need not know the object's kind. It returns null when the
        /// server returns no object, more than one object, or throws.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetMoref(string val)
        {
            String strMethodName = MethodBase.GetCurrentMethod().Name;

            Vim25Api.ManagedObjectReference moref = new Vim25Api.ManagedObjectReference();
            moref.Value = val;
            moref.type = "ManagedEntity";
            try
            {
                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                // With all false and no pathSet, no properties are requested. The result is only
                // the object list, which is all this method needs.
                filter.propSet[0].all = false;
                filter.propSet[0].allSpecified = false;
                filter.propSet[0].type = "ManagedEntity";

                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = moref;
                filter.objectSet[0].skip = false;

                Vim25Api.ObjectContent[] contents = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent
                    .propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                // A missing or empty result means no entity has this Value, or the server refused
                // the lookup. Both cases are logged and turned into null.
                if ((null == contents) || (0 == contents.Length))
                {
                    logger.Error(strMethodName, "No objects returned for moref {0}", val);
                    return null;
                }
                if (contents.Length > 1)
                {
                    logger.Error(strMethodName, "Too many objects returned for moref {0} ({1} objects returned)",
                            val, contents.Length);
                    return null;
                }
                // The moref returned by the server replaces the local one built above, so callers
                // get the server's copy instead of the ManagedEntity-typed placeholder.
                moref = contents[0].obj;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.Message);
                return null;
            }
            return moref;
        }

        /// <summary>
        /// Reads one property path from one object. It returns the value, or null when the object
        /// returns no properties, and also when the call throws for any reason, for example an
        /// invalid moref, a bad path or a dropped session. The exception is logged only at debug
        /// level. Callers cast the result, so they must check for null first.
        /// </summary>
        public object _GetPropFromMoref(Vim25Api.ManagedObjectReference vmMoref, string strPath)
        {

            String strMethodName = "_GetPropFromMoref";

            logger.DebugLvl(strMethodName, 2, "Getting prop {0} from Moref {1}", strPath, vmMoref.Value);

            try
            {
                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                filter.propSet[0].allSpecified = false;
                // The property type is taken from the moref itself, so the path is resolved
                // against that object's own type. For example, "config" on a VirtualMachine moref
                // reads VirtualMachineConfigInfo.
                filter.propSet[0].type = vmMoref.type;
                filter.propSet[0].pathSet = new string[] { strPath };

                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = vmMoref;
                filter.objectSet[0].skip = false;

                Vim25Api.ObjectContent[] contents = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                // If RetrieveProperties returns null or an empty array, the index here throws and
                // the catch turns it into null. Every kind of failure therefore ends in the same
                // null.
                if (contents[0] == null)
                    return null;
                if (contents[0].propSet == null)
                    return null;

                // Only one path is requested, so the first DynamicProperty is the one asked for. A
                // nested path such as "summary.runtime" comes back as one property as well.
                return contents[0].propSet[0].val;
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception {0} {1}", e.GetType(), e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns one moref-valued property of an object, with "childEntity" when no name is
        /// given. It throws instead of returning null when objMor is null or when nothing came
        /// back, so callers must catch.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetMoRefProp(Vim25Api.ManagedObjectReference objMor, string propName)
        {
            if (objMor == null)
            {
                throw new Exception("Need an Object Reference to get Contents from.");
            }
            if (null == propName)
            {
                propName = "childEntity";
            }
            Vim25Api.ObjectContent[] objContent = GetObjectProperties(null, objMor, new string[] { propName });
            Vim25Api.ManagedObjectReference childRefProp = null;

            // An empty object list or an empty propSet both mean the property was unset or could
            // not be read. The message names the property and the object type, for example "Did
            // not find first childEntity in Folder".
            if (objContent.Length != 0 && objContent[0].propSet.Length != 0)
            {
                childRefProp = (Vim25Api.ManagedObjectReference)objContent[0].propSet[0].val;
            }
            else
            {
                throw new Exception("Did not find first " + propName + " in " + objMor.type);
            }

            return childRefProp;
        }


        /// <summary>
        /// General form of a single-object read. When collector is null it uses the connection's
        /// default property collector. Results are returned unfiltered and unchecked: the caller
        /// indexes into them, and any exception from RetrieveProperties reaches the caller.
        /// </summary>
        public Vim25Api.ObjectContent[] GetObjectProperties(Vim25Api.ManagedObjectReference collector,
             Vim25Api.ManagedObjectReference mobj, String[] properties)
        {

            if (mobj == null)
            {
                return null;
            }

            Vim25Api.ManagedObjectReference ocmor = collector;
            if (ocmor == null)
            {
                ocmor = _mconnection.PropCol;
            }

            Vim25Api.PropertyFilterSpec spec = new Vim25Api.PropertyFilterSpec();

            spec.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
            // An empty or null property list switches the spec to all properties. For example, new
            // string[0] fetches every property of mobj, while new[] {"name"} fetches only the
            // name.
            spec.propSet[0].all = properties == null || properties.Length == 0;
            spec.propSet[0].allSpecified = spec.propSet[0].all;
            spec.propSet[0].type = mobj.type;
            spec.propSet[0].pathSet = properties;

            spec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
            spec.objectSet[0].obj = mobj;
            spec.objectSet[0].skip = false;

            return _mconnection.Service.RetrieveProperties(ocmor, new Vim25Api.PropertyFilterSpec[] { spec });
        }

        /// <summary>
        /// Returns the first property value for one path. It returns null when the call returns
        /// null or the property is absent. Unlike _GetPropFromMoref it has no catch, so an empty
        /// result array or a null value makes it throw to the caller; GetTaskInfo wraps it in its
        /// own try for that reason.
        /// </summary>
        public object GetDynamicProperty(Vim25Api.ManagedObjectReference mor, String propertyName)
        {
            Vim25Api.ObjectContent[] objContent = GetObjectProperties(null, mor,
                                            new String[] { propertyName });
            object propertyValue = null;
            if (objContent != null)
            {
                Vim25Api.DynamicProperty[] dynaProps = objContent[0].propSet;
                if (dynaProps != null)
                {
                    object chk = dynaProps[0].val;
                    string name = chk.GetType().FullName;
                    propertyValue = chk;
                }
            }
            return propertyValue;
        }

        /// <summary>
        /// Returns the raw DynamicProperty array of the first object. There are no null checks, so
        /// an empty or missing result throws to the caller.
        /// </summary>
        public Vim25Api.DynamicProperty[] getDynamicProarray(Vim25Api.ManagedObjectReference MOR, String pName)
        {
            Vim25Api.ObjectContent[] retval = GetObjectProperties(null, MOR, new string[] { pName });

            Vim25Api.ObjectContent obj = retval[0];
            return obj.propSet;
        }

        /// <summary>
        /// Reads the session manager's currentSession and returns its key. It returns "" when there
        /// is no current session or the read fails, so an empty string covers both "not logged in"
        /// and "lookup error".
        /// </summary>
        public string GetCurrentSessionKey()
        {
            String strSessionKey = "";
            try
            {
                var currSession = (Vim25Api.UserSession)_GetPropFromMoref(_mconnection.ServiceContent.sessionManager, "currentSession");
                if (currSession != null)
                    strSessionKey = currSession.key;

            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().Name, "Exception getting current session - {0}", e.ToString());
                return "";
            }
            return strSessionKey;
        }

        #region VMAccess
        /// <summary>
        /// True only when the config property came back. A false result covers a missing VM, a VM
        /// with no config yet, and a failed read, since _GetPropFromMoref folds all of these into
        /// null.
        /// </summary>
        public bool GetVMConfig(Vim25Api.ManagedObjectReference vmMoref, ref Vim25Api.VirtualMachineConfigInfo configInfo)
        {
            configInfo = (Vim25Api.VirtualMachineConfigInfo)_GetPropFromMoref(vmMoref, "config");
            if (configInfo == null)
                return false;
            return true;
        }

        /// <summary>
        /// Reads the runtime property. True means only that no exception was thrown: runtimeInfo
        /// can still be null when the server returned the object without a runtime value. False
        /// means the call failed and the error was logged.
        /// </summary>
        public bool GetVMRuntimeInfo(Vim25Api.ManagedObjectReference vmMoref, ref Vim25Api.VirtualMachineRuntimeInfo runtimeInfo)
        {
            String strMethodName = "GetVMRuntimeInfo";

            logger.DebugLvl(strMethodName, 2, "Getting vm config from Moref {0}", vmMoref.Value);

            runtimeInfo = null;
            try
            {
                Vim25Api.ObjectContent[] contents = GetObjectProperties(null, vmMoref, new[] { "runtime" });

                // Both the name and the value type are checked, so a missing value or one of
                // another type leaves runtimeInfo null instead of causing a bad cast.
                foreach (var dynamicProperty in contents[0].propSet)
                {
                    if (dynamicProperty.name == "runtime" && dynamicProperty.val is Vim25Api.VirtualMachineRuntimeInfo)
                        runtimeInfo = (Vim25Api.VirtualMachineRuntimeInfo)dynamicProperty.val;
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception getting VM runtime for {0} - {1}", vmMoref.Value, e.ToString());
                return false;
            }
            logger.DebugLvl(strMethodName, 2, "Got vm runtime from Moref {0}", vmMoref.Value);
            return true;
        }

        /// <summary>
        /// Resolves the VM by name or uuid through the cached lookup, then reads its runtime info.
        /// state is changed only on success; on failure the caller's existing value is left as it
        /// was and false is returned.
        /// </summary>
        public bool GetVMPowerState(string vmName, string vmGuid, ref Vim25Api.VirtualMachinePowerState state)
        {
            String strMethodName = "GetVMPowerState";

            logger.DebugLvl(strMethodName, 2, "Getting vm power state for {0}-{1}", vmName, vmGuid);

            Vim25Api.ManagedObjectReference vmMoref = _GetMorefFromVMName(vmName, vmGuid);
            if (vmMoref != null)
            {
                var runtimeInfo = new Vim25Api.VirtualMachineRuntimeInfo();
                if (GetVMRuntimeInfo(vmMoref, ref runtimeInfo))
                {
                    state = runtimeInfo.powerState;
                    return true;
                }
            }

            logger.DebugLvl(strMethodName, 2, "Error getting vm power state for {0}-{1}", vmName, vmGuid);
            return false;
        }




        /// <summary>
        /// Fetches name and summary in one round trip. Both outputs start as null and are set only
        /// by the matching property, so a property the server left out stays null while the method
        /// still returns true.
        /// </summary>
        public bool GetVMProps(Vim25Api.ManagedObjectReference vmMoref, out String name,
                    out Vim25Api.VirtualMachineSummary summary)
        {
            String strMethodName = "GetVMProps";

            logger.DebugLvl(strMethodName, 2, "Getting vm props from Moref {0}", vmMoref.Value);

            name = null;
            summary = null;

            try
            {
                Vim25Api.ObjectContent[] contents = GetObjectProperties(null, vmMoref, new string[] { "name", "summary" });

                // Properties are matched by name, not by position, because the server does not
                // have to return them in the order requested.
                foreach (var dynamicProperty in contents[0].propSet)
                {
                    if (dynamicProperty.name == "name" && dynamicProperty.val is string)
                        name = (String)dynamicProperty.val;
                    else if (dynamicProperty.name == "summary" && dynamicProperty.val is Vim25Api.VirtualMachineSummary)
                        summary = (Vim25Api.VirtualMachineSummary)dynamicProperty.val;
                }

            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception getting VM Props for {0} - {1}", vmMoref.Value, e.ToString());
                return false;
            }
            logger.DebugLvl(strMethodName, 2, "Got vm props from Moref {0}", vmMoref.Value);
            return true;
        }

        /// <summary>
        /// Five-property variant of GetVMProps: one RetrieveProperties call instead of five single
        /// reads. Every output is reset to null first. As in the two-property form, a true result
        /// does not promise that every output was filled.
        /// </summary>
        public bool GetVMProps(Vim25Api.ManagedObjectReference vmMoref, ref String name, ref Vim25Api.ManagedObjectReference parent,
            ref Vim25Api.VirtualMachineSummary summary, ref Vim25Api.VirtualMachineConfigInfo configInfo, ref Vim25Api.VirtualMachineRuntimeInfo runtimeInfo)
        {
            String strMethodName = "GetVMProps";

            logger.DebugLvl(strMethodName, 2, "Getting vm props from Moref {0}", vmMoref.Value);

            name = null;
            parent = null;
            summary = null;
            configInfo = null;
            runtimeInfo = null;

            try
            {
                Vim25Api.ObjectContent[] contents = GetObjectProperties(null, vmMoref, new string[] { "name", "parent", "summary", "config", "runtime" });

                foreach (var dynamicProperty in contents[0].propSet)
                {
                    if (dynamicProperty.name == "name" && dynamicProperty.val is string)
                        name = (String)dynamicProperty.val;
                    else if (dynamicProperty.name == "parent" && dynamicProperty.val is Vim25Api.ManagedObjectReference)
                        parent = (Vim25Api.ManagedObjectReference)dynamicProperty.val;
                    else if (dynamicProperty.name == "summary" && dynamicProperty.val is Vim25Api.VirtualMachineSummary)
                        summary = (Vim25Api.VirtualMachineSummary)dynamicProperty.val;
                    else if (dynamicProperty.name == "config" && dynamicProperty.val is Vim25Api.VirtualMachineConfigInfo)
                        configInfo = (Vim25Api.VirtualMachineConfigInfo)dynamicProperty.val;
                    else if (dynamicProperty.name == "runtime" && dynamicProperty.val is Vim25Api.VirtualMachineRuntimeInfo)
                        runtimeInfo = (Vim25Api.VirtualMachineRuntimeInfo)dynamicProperty.val;
                }

            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception getting VM Props for {0} - {1}", vmMoref.Value, e.ToString());
                return false;
            }
            logger.DebugLvl(strMethodName, 2, "Got vm props from Moref {0}", vmMoref.Value);
            return true;
        }

        /// <summary>
        /// Reads name, parent, summary and runtime of a host in one call. It returns false only
        /// when none of the four came back or the call threw, so a partial result still counts as
        /// success. The missingSet entries are logged so a maintainer can see which paths the
        /// server refused.
        /// </summary>
        public bool GetHostProps(Vim25Api.ManagedObjectReference hostMoref, ref String name, ref Vim25Api.ManagedObjectReference parent,
            ref Vim25Api.HostListSummary hostSummary, ref Vim25Api.HostRuntimeInfo runtimeInfo)
        {
            String strMethodName = "GetHostProps";

            logger.DebugLvl(strMethodName, 2, "Getting host props from Moref {0}", hostMoref.Value);

            name = null;
            parent = null;
            hostSummary = null;
            runtimeInfo = null;

            try
            {
                String strLastError = "";
                // nCount is the number of properties returned. It decides below whether each
                // missing property gets its own log line.
                int nCount = 0;
                Vim25Api.ObjectContent[] contents = GetObjectProperties(null, hostMoref, new string[] { "name", "parent", "summary", "runtime" });

                if ((contents != null) && (contents.Length > 0))
                {
                    if (contents[0].propSet != null)
                    {
                        foreach (var dynamicProperty in contents[0].propSet)
                        {
                            if (dynamicProperty.name == "name" && dynamicProperty.val is string)
                                name = (String)dynamicProperty.val;
                            else if (dynamicProperty.name == "parent" && dynamicProperty.val is Vim25Api.ManagedObjectReference)
                                parent = (Vim25Api.ManagedObjectReference)dynamicProperty.val;
                            else if (dynamicProperty.name == "summary" && dynamicProperty.val is Vim25Api.HostListSummary)
                                hostSummary = (Vim25Api.HostListSummary)dynamicProperty.val;
                            else if (dynamicProperty.name == "runtime" && dynamicProperty.val is Vim25Api.HostRuntimeInfo)
                                runtimeInfo = (Vim25Api.HostRuntimeInfo)dynamicProperty.val;
                            nCount++;
                        }
                    }
                    if (contents[0].missingSet != null)
                    {
                        foreach (var missingProperty in contents[0].missingSet)
                        {
                            // A missing property gets its own error line only when at least one
                            // other property was returned. When nothing came back, the single
                            // summary error below reports the first missing-property text instead
                            // of one line per path.
                            if (nCount > 0)
                                logger.Error(strMethodName, "Missed property [{0}] for [{1}] - {2}", missingProperty.path, hostMoref.Value, missingProperty.fault.ToString());
                            if (string.IsNullOrEmpty(strLastError))
                                strLastError = missingProperty.fault.ToString();
                        }
                    }
                }
                // All four outputs null means the host is unreadable. Any one non-null output, for
                // example just the name, is enough for success.
                if ((name == null) && (parent == null) && (hostSummary == null) && (runtimeInfo == null))
                {
                    logger.Error(strMethodName, "Error getting Host Props for {0} - {1}", hostMoref.Value, strLastError);
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception getting Host Props for {0} - {1}", hostMoref.Value, e.Message);
                return false;
            }
            logger.DebugLvl(strMethodName, 2, "Got host props from Moref {0}", hostMoref.Value);
            return true;
        }

        /// <summary>
        /// Switches every later uuid lookup, comparison and SVMInfoLib.strUuid value on this
        /// instance between instance uuids and BIOS uuids.
        /// </summary>
        public void SetUseInstanceUuid(bool value)
        {
            m_useInstanceUuid = value;
            if (!m_useInstanceUuid)
                logger.debugLvl(2, "BIOS guids will be returned for the UUID field");
        }
        public bool GetUseInstanceUuid()
        {
            return m_useInstanceUuid;
        }
        /// <summary>
        /// Picks the instance uuid only when instance mode is on and the instance uuid is
        /// non-empty; otherwise the BIOS uuid is returned. For example, with the mode on, ("",
        /// "b-1") gives "b-1" and ("i-1", "b-1") gives "i-1".
        /// </summary>
        public string GetInstanceOrBiosUuid(string instanceUuid, string biosUuid)
        {
            if (m_useInstanceUuid && (instanceUuid != null) && (instanceUuid.Length > 0))
                return instanceUuid;
            else
                return biosUuid;
        }
        /// <summary>
        /// In instance mode a match on either the instance uuid or the BIOS uuid counts; in BIOS
        /// mode only the BIOS uuid is checked. Comparison ignores case, so "ABC" matches "abc".
        /// </summary>
        public bool CompareInstanceOrBiosUuid(string instanceUuid, string biosUuid, string compareUuid)
        {
            if (m_useInstanceUuid)
            {
                if ((instanceUuid != null) && instanceUuid.Equals(compareUuid, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return ((biosUuid != null) && biosUuid.Equals(compareUuid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Default form: it follows the "vm" property of the start object, which suits a
        /// HostSystem, and falls through to the named overload.
        /// </summary>
        public Int32 GetVMSummaryListFromMoref(Vim25Api.ManagedObjectReference moref, out Vim25Api.ObjectContent[] objectContentList, UInt64 nBasicPropFlags = 0, Int32 nExPropFlags = 0)
        {
            return GetVMSummaryListFromMoref(moref, "vm", out objectContentList, nBasicPropFlags, nExPropFlags);
        }
        /// <summary>
        /// Lists the VirtualMachine objects reached from moref by repeatedly following
        /// vmListPropName, and returns their summary and, when the attributes flag is set, their
        /// custom-field data. It returns 1 with objectContentList set on success and 0 with it null
        /// on a null moref, an empty property name, a null result or an exception.
        /// </summary>
        public Int32 GetVMSummaryListFromMoref(Vim25Api.ManagedObjectReference moref, String vmListPropName, out Vim25Api.ObjectContent[] objectContentList, UInt64 nBasicPropFlags = 0, Int32 nExPropFlags = 0)
        {
            String strMethodName = "GetVMSummaryListFromMoref";

            objectContentList = null;

            try
            {
                if (moref == null)
                {
                    logger.Debug(strMethodName, "invalid moref to get VMList");
                    return 0;
                }

                if (string.IsNullOrEmpty(vmListPropName))
                {
                    logger.Debug(strMethodName, "invalid vmlist property name");
                    return 0;
                }

                // The selection spec names the traversal itself, so each object reached through
                // the path is traversed again by the same rule. For a host and "vm" this stops
                // after one hop, because VirtualMachine objects are not of the host's type.
                Vim25Api.SelectionSpec _ss1 = new Vim25Api.SelectionSpec();
                _ss1.name = "vmlist";

                Vim25Api.TraversalSpec _ts1 = new Vim25Api.TraversalSpec();
                _ts1.type = moref.type; ;
                _ts1.path = vmListPropName;
                _ts1.name = _ss1.name;
                _ts1.selectSet = new Vim25Api.SelectionSpec[] { _ss1 };


                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                filter.propSet[0].allSpecified = false;
                filter.propSet[0].type = "VirtualMachine";
                // VM_PROP_VM_ATTRIBUTES adds availableField and customValue.
                // FillVMInfoFromObjectContent needs both to build custom attributes; without the
                // flag only summary is fetched.
                if ((nBasicPropFlags & VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_ATTRIBUTES) != 0)
                    filter.propSet[0].pathSet = new string[] { "summary", "availableField", "customValue" };
                else
                    filter.propSet[0].pathSet = new string[] { "summary" };

                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = moref;
                filter.objectSet[0].skip = false;
                // Without this selectSet only the start object would be examined, and it matches
                // no VirtualMachine property spec, so the result would be empty.
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { _ts1 };

                objectContentList = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });
                if (objectContentList == null)
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception getting vmlist from {0} - {1}", moref.Value.ToString(), e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Reads summaries for a known set of VM morefs in one call, one ObjectSpec per VM and no
        /// traversal. The return codes match GetVMSummaryListFromMoref. A null list throws inside
        /// the loop and is logged as a failure returning 0.
        /// </summary>
        public Int32 GetVMSummaryListFromVMMorefList(List<Vim25Api.ManagedObjectReference> vmMorefList, out Vim25Api.ObjectContent[] objectContentList, UInt64 nBasicPropFlags = 0, Int32 nExPropFlags = 0)
        {
            String strMethodName = "GetVMSummaryListFromMoref";

            objectContentList = null;

            try
            {

                Vim25Api.SelectionSpec _ssVmList = new Vim25Api.SelectionSpec();
                _ssVmList.name = "vmlist";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                filter.propSet[0].allSpecified = false;
                filter.propSet[0].type = "VirtualMachine";
                if ((nBasicPropFlags & VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_ATTRIBUTES) != 0)
                    filter.propSet[0].pathSet = new string[] { "summary", "availableField", "customValue" };
                else
                    filter.propSet[0].pathSet = new string[] { "summary" };

                // Each moref becomes its own start object with skip false, so it is reported
                // itself. An empty input list gives an empty objectSet, and the server's answer to
                // that is what is returned.
                List<Vim25Api.ObjectSpec> objectSpecList = new List<Vim25Api.ObjectSpec>();
                foreach (var vmMoref in vmMorefList)
                {
                    Vim25Api.ObjectSpec objSpec = new Vim25Api.ObjectSpec();
                    objSpec.obj = vmMoref;
                    objSpec.skip = false;
                    objSpec.selectSet = null;
                    objectSpecList.Add(objSpec);
                }
                filter.objectSet = objectSpecList.ToArray();

                objectContentList = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });
                if (objectContentList == null)
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception getting vmlist - {0}", e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Lists the summaries of every VirtualMachine at any depth under moref, using a temporary
        /// container view. It returns true with the list set, or false on a null moref, a null
        /// result or an exception.
        /// </summary>
        public bool GetVMSummaryListFromDatacenter(Vim25Api.ManagedObjectReference moref, out Vim25Api.ObjectContent[] objectContentList)
        {
            String strMethodName = "GetVMSummaryListFromDatacenter";

            Vim25Api.ManagedObjectReference viewMoref = null;
            objectContentList = null;

            #region GetVMSummaryListFromDatacenter
            try
            {
                if (moref == null)
                {
                    logger.Debug(strMethodName, "invalid moref to get VMList");
                    return false;
                }

                #region CreateContainerView
                string[] fieldsToRetrieve = { "VirtualMachine" };

                // The recursive flag is true, so VMs inside nested folders, vApps and resource
                // pools are included, not only direct children.
                viewMoref = _mconnection.Service.CreateContainerView(_mconnection.ServiceContent.viewManager,
                    moref, fieldsToRetrieve, true);

                #endregion

                #region RetrieveProperties for VMs

                Vim25Api.PropertySpec[] propertySpec = new Vim25Api.PropertySpec[1];

                propertySpec[0] = new Vim25Api.PropertySpec();
                propertySpec[0].all = false;
                propertySpec[0].allSpecified = true;
                propertySpec[0].pathSet = new string[] { "summary" };
                propertySpec[0].type = "VirtualMachine";

                // The traversal follows the view's "view" property from the view object to each
                // member VM. The propertySpec then reads summary from each of them.
                Vim25Api.TraversalSpec traversalSpec = new Vim25Api.TraversalSpec();
                traversalSpec.name = "traverseEntities";
                traversalSpec.path = "view";
                traversalSpec.skip = false;
                traversalSpec.type = "ContainerView";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = propertySpec;
                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = viewMoref;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { traversalSpec };

                objectContentList = _mconnection.Service.RetrieveProperties(
                    _mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                if (objectContentList == null)
                {
                    return false;
                }
                #endregion
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception getting vmlist from {0} - {1}", moref.Value.ToString(), e.ToString());
                return false;
            }
            finally
            {
                // The view belongs to this session and is destroyed on every exit path, including
                // exceptions. Otherwise each inventory search would leave a view behind on the
                // server.
                if (viewMoref != null)
                    _mconnection.Service.DestroyView(viewMoref);
            }

            return true;
            #endregion
        }


        /// <summary>
        /// Convenience form that returns the DatastoreSummary objects directly. It returns null on
        /// failure and an empty list when the start object has no datastores.
        /// </summary>
        public List<Vim25Api.DatastoreSummary> GetDatastoreSummaryListFromMoref(Vim25Api.ManagedObjectReference moref)
        {
            Vim25Api.ObjectContent[] objectContentList;
            if (GetDatastoreSummaryListFromMoref(moref, out objectContentList) == 0)
            {
                return null;
            }

            List<Vim25Api.DatastoreSummary> summaryList = new List<Vim25Api.DatastoreSummary>();
            foreach (var objectContent in objectContentList)
            {
                foreach (var dynamicProperty in objectContent.propSet)
                {
                    if (dynamicProperty.name == "summary")
                    {
                        // The cast assumes the summary property holds a DatastoreSummary; any
                        // other value type would throw to the caller, since this overload has no
                        // catch.
                        Vim25Api.DatastoreSummary summary = (Vim25Api.DatastoreSummary)dynamicProperty.val;
                        summaryList.Add(summary);
                    }
                }
            }
            return summaryList;
        }

        /// <summary>
        /// Follows the "datastore" property, present on datacenters, hosts and compute resources,
        /// and falls through to the general overload.
        /// </summary>
        public Int32 GetDatastoreSummaryListFromMoref(Vim25Api.ManagedObjectReference moref, out Vim25Api.ObjectContent[] objectContentList)
        {
            return GetDatastoreSummaryListFromMoref(moref, "datastore", out objectContentList);
        }
        /// <summary>
        /// Same traversal pattern as GetVMSummaryListFromMoref, aimed at Datastore objects and
        /// their summary. Unlike the VM version it does not check moref for null first; a null
        /// moref throws on moref.type and is caught as a failure returning 0.
        /// </summary>
        public Int32 GetDatastoreSummaryListFromMoref(Vim25Api.ManagedObjectReference moref, String dsListPropName, out Vim25Api.ObjectContent[] objectContentList)
        {
            String strMethodName = "GetDatastoreSummaryListFromMoref";

            objectContentList = null;

            try
            {
                Vim25Api.SelectionSpec _ss1 = new Vim25Api.SelectionSpec();
                _ss1.name = "dslist";

                Vim25Api.TraversalSpec _ts1 = new Vim25Api.TraversalSpec();
                _ts1.type = moref.type; ;
                _ts1.path = dsListPropName;
                _ts1.name = _ss1.name;
                _ts1.selectSet = new Vim25Api.SelectionSpec[] { _ss1 };

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                filter.propSet[0].allSpecified = false;
                filter.propSet[0].type = "Datastore";
                filter.propSet[0].pathSet = new string[] { "summary" };

                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = moref;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { _ts1 };

                objectContentList = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });
                if (objectContentList == null)
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Like GetVMSummaryListFromMoref, but the caller chooses the VM property paths, and the
        /// result is a bool instead of 1 or 0. A null vmPropList sends no pathSet, with all left
        /// unspecified.
        /// </summary>
        public bool GetVMPropertyListFromMoref(Vim25Api.ManagedObjectReference moref, String vmListPropName, String[] vmPropList, out Vim25Api.ObjectContent[] objectContentList)
        {
            String strMethodName = "GetVMPropertyListFromMoref";

            objectContentList = null;

            try
            {
                if (moref == null)
                {
                    logger.Debug(strMethodName, "invalid moref to get VMList");
                    return false;
                }

                if (string.IsNullOrEmpty(vmListPropName))
                {
                    logger.Debug(strMethodName, "invalid vmlist property name");
                    return false;
                }

                Vim25Api.SelectionSpec _ss1 = new Vim25Api.SelectionSpec();
                _ss1.name = "vmlist";

                Vim25Api.TraversalSpec _ts1 = new Vim25Api.TraversalSpec();
                _ts1.type = moref.type;
                _ts1.path = vmListPropName;
                _ts1.name = _ss1.name;
                _ts1.selectSet = new Vim25Api.SelectionSpec[] { _ss1 };

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                filter.propSet[0].allSpecified = false;
                filter.propSet[0].type = "VirtualMachine";
                filter.propSet[0].pathSet = vmPropList;

                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = moref;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { _ts1 };

                objectContentList = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });
                if (objectContentList == null)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception getting vmlist from {0} - {1}", moref.Value.ToString(), e.ToString());
                return false;
            }

            return true;
        }


        /// <summary>
        /// Walks from the root folder through folders and each datacenter's hostFolder, and returns
        /// host and name for every compute resource and cluster, and the name of every VM on their
        /// hosts. Returns 1 on success and 0 on failure.
        /// </summary>
        public int GetAllManagedObjectForVC(ref Vim25Api.ObjectContent[] objContent)
        {
            // result stays 0 unless RetrieveProperties returns a non-null array. objContent is
            // written only in that case, so the caller's array is left as it was on failure.
            int result = 0;
            try
            {

                // This hop goes from a Datacenter to its hostFolder and hands that folder back to
                // the traverseChild rule, so folders inside datacenters are walked too.
                Vim25Api.TraversalSpec traversalSpec = new Vim25Api.TraversalSpec();
                traversalSpec.type = "Datacenter";
                traversalSpec.path = "hostFolder";
                traversalSpec.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                traversalSpec.selectSet[0].name = "traverseChild";
                // skip true keeps the hostFolder reached by this hop from being reported. Its type
                // matches no property spec here anyway.
                traversalSpec.skip = true;

                // traverseChild is the recursive folder rule: it follows childEntity and, through
                // its own selectSet, re-applies itself, the datacenter hop and the
                // compute-resource hop to each child it finds.
                Vim25Api.TraversalSpec traversalSpec1 = new Vim25Api.TraversalSpec();
                traversalSpec1.type = "Folder";
                traversalSpec1.path = "childEntity";
                traversalSpec1.name = "traverseChild";
                traversalSpec1.skip = false;
                // These two specs have no names. They are reachable only because they are embedded
                // directly in a selectSet, never by name reference.
                Vim25Api.TraversalSpec hostToVm = new Vim25Api.TraversalSpec();
                hostToVm.type = "HostSystem";
                hostToVm.path = "vm";
                hostToVm.skip = false;

                // From any compute resource, clusters included, this hop follows "host" to each
                // HostSystem and then "vm" to that host's VMs.
                Vim25Api.TraversalSpec crToHost = new Vim25Api.TraversalSpec();
                crToHost.type = "ComputeResource";
                crToHost.path = "host";
                crToHost.skip = false;
                crToHost.selectSet = new Vim25Api.SelectionSpec[] { hostToVm };

                // The first entry is a by-name reference to traverseChild itself, which gives the
                // recursion into nested folders.
                traversalSpec1.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec(), traversalSpec, crToHost };
                traversalSpec1.selectSet[0].name = traversalSpec1.name;

                // Three property specs: host and name for standalone and clustered compute
                // resources, and name for VMs. Folders, datacenters and hosts are walked through
                // but produce no properties.
                Vim25Api.PropertySpec[] propertySpec = new Vim25Api.PropertySpec[3];

                propertySpec[0] = new Vim25Api.PropertySpec();
                propertySpec[0].all = false;
                propertySpec[0].pathSet = new string[] { "host", "name" };
                propertySpec[0].type = "ComputeResource";

                propertySpec[1] = new Vim25Api.PropertySpec();
                propertySpec[1].all = false;
                propertySpec[1].pathSet = new string[] { "host", "name" };
                propertySpec[1].type = "ClusterComputeResource";

                propertySpec[2] = new Vim25Api.PropertySpec();
                propertySpec[2].all = false;
                propertySpec[2].pathSet = new string[] { "name" };
                propertySpec[2].type = "VirtualMachine";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = propertySpec;
                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                // The walk starts at the root folder, so it covers every datacenter on the server.
                filter.objectSet[0].obj = _mconnection.ServiceContent.rootFolder;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { traversalSpec1 };

                Vim25Api.ObjectContent[] contents = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                if (contents != null)
                {
                    objContent = contents;
                    result = 1;
                }
            }
            catch (Exception e)
            {
                logger.error("GetAllManagedObjects failed! - {0}", e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Lists every distributed port group under one datacenter with its key and config.
        /// GetNetworkForVM matches a card's portgroupKey against these keys. It returns false on a
        /// null result or an exception, both of which are logged.
        /// </summary>
        public bool GetAllDVPortGroupsForDatacenter(Vim25Api.ManagedObjectReference datacenterRef, out Vim25Api.ObjectContent[] objContent)
        {

            objContent = null;
            try
            {
                Vim25Api.TraversalSpec traversalSpec = new Vim25Api.TraversalSpec();
                traversalSpec.type = "Datacenter";
                traversalSpec.path = "network";
                traversalSpec.name = "traverseNetwork";
                traversalSpec.skip = false;
                // The traversal's selectSet names itself, but the objects it reaches are networks,
                // not datacenters, so only the single datacenter-to-network hop takes effect.
                traversalSpec.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                traversalSpec.selectSet[0].name = traversalSpec.name;

                Vim25Api.PropertySpec[] propertySpec = new Vim25Api.PropertySpec[1];

                propertySpec[0] = new Vim25Api.PropertySpec();
                propertySpec[0].all = false;
                propertySpec[0].pathSet = new string[] { "key", "config" };
                // Only DistributedVirtualPortgroup objects get properties. Standard networks and
                // opaque networks reached by the same hop come back without key or config.
                propertySpec[0].type = "DistributedVirtualPortgroup";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = propertySpec;
                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = datacenterRef;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { traversalSpec };

                objContent = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                if (objContent != null)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                logger.error("Exception {0} {1}", e.GetType(), e.ToString());
            }

            return false;

        }

        /// <summary>
        /// Same walk as GetAllDVPortGroupsForDatacenter, but reads the summary of each
        /// OpaqueNetwork. GetNetworkForVM and GetNetworkMoref compare opaqueNetworkId values from
        /// these summaries.
        /// </summary>
        public bool GetAllOpaqueNetworksForDatacenter(Vim25Api.ManagedObjectReference datacenterRef, out Vim25Api.ObjectContent[] objContent)
        {

            objContent = null;
            try
            {
                Vim25Api.TraversalSpec traversalSpec = new Vim25Api.TraversalSpec();
                traversalSpec.type = "Datacenter";
                traversalSpec.path = "network";
                traversalSpec.name = "traverseNetwork";
                traversalSpec.skip = false;
                traversalSpec.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                traversalSpec.selectSet[0].name = traversalSpec.name;

                Vim25Api.PropertySpec[] propertySpec = new Vim25Api.PropertySpec[1];

                propertySpec[0] = new Vim25Api.PropertySpec();
                propertySpec[0].all = false;
                propertySpec[0].pathSet = new string[] { "summary" };
                propertySpec[0].type = "OpaqueNetwork";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = propertySpec;
                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = datacenterRef;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { traversalSpec };

                objContent = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                if (objContent != null)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                logger.error("Exception {0} {1}", e.GetType(), e.ToString());
            }

            return false;

        }

        /// <summary>
        /// Finds a VM among one host's VMs, using the uuid cache first. When strVMGUID has more
        /// than one character, the uuid is matched through CompareInstanceOrBiosUuid; otherwise the
        /// exact, case-sensitive VM name is matched. It returns null when nothing matches or on any
        /// exception.
        /// </summary>
        public Vim25Api.ManagedObjectReference _GetMorefFromVMName(Vim25Api.ManagedObjectReference hostMoref, string strVMName, string strVMGUID)
        {
            String strMethodName = "_GetMorefFromVMName(host)";

            Vim25Api.ManagedObjectReference moref = GetCachedVMMoref(strVMGUID);
            if (moref != null)
                return moref;

            try
            {
                Vim25Api.ObjectContent[] contents = null;
                // Only the VMs on this host are listed, through the host's "vm" property, so a VM
                // registered on another host is not found here.
                if (GetVMSummaryListFromMoref(hostMoref, out contents) != 0)
                {
                    foreach (var content in contents)
                    {
                        foreach (var dynamicProperty in content.propSet)
                        {
                            if (dynamicProperty.val is Vim25Api.VirtualMachineSummary)
                            {
                                Vim25Api.VirtualMachineSummary vmSummary = (Vim25Api.VirtualMachineSummary)dynamicProperty.val;

                                // A uuid of zero or one character falls back to the name test. For
                                // example, "" or "x" with name "web01" matches the VM named
                                // exactly "web01".
                                if (strVMGUID.Length > 1)
                                {
                                    if (CompareInstanceOrBiosUuid(vmSummary.config.instanceUuid, vmSummary.config.uuid, strVMGUID))
                                    {
                                        CacheVMMoref(vmSummary.vm, strVMGUID);
                                        return vmSummary.vm;
                                    }
                                }
                                else
                                {
                                    // The name test is case-sensitive here. SearchInventoryForVM
                                    // compares names ignoring case, so the two lookups can
                                    // disagree on names that differ only in case.
                                    if ((vmSummary.config.name != null) && vmSummary.config.name.Equals(strVMName))
                                    {
                                        // The moref is cached under the caller's uuid. When that
                                        // is empty, CacheVMMoref ignores it, so name-only matches
                                        // are not cached.
                                        CacheVMMoref(vmSummary.vm, strVMGUID);
                                        return vmSummary.vm;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception {0} {1}", e.GetType(), e.ToString());
                return null;
            }
            return null;

        }


        /// <summary>
        /// Name-only lookup across the whole inventory through SearchInventoryForVM. An empty name
        /// returns null at once.
        /// </summary>
        public Vim25Api.ManagedObjectReference _GetMorefFromVMName(String strVMName)
        {
            String strMethodName = "_GetMorefFromVMName";

            try
            {
                if (strVMName.Length == 0)
                    return null;

                Vim25Api.VirtualMachineSummary vmSummary = SearchInventoryForVM(strVMName, "");
                if (vmSummary != null)
                {
                    // Caches under the VM's BIOS uuid, not its instance uuid, regardless of
                    // m_useInstanceUuid.
                    CacheVMMoref(vmSummary.vm, vmSummary.config.uuid);
                    return vmSummary.vm;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception Finding VM {0} - {1}", strVMName, e.ToString());
                return null;
            }

            return null;
        }

        /// <summary>
        /// Main VM lookup. It tries the cache, then the search index by uuid (first the preferred
        /// kind, then the other one), then either an inventory scan when nothing was found or a
        /// name filter when several VMs share the uuid. A single moref is returned and cached;
        /// ambiguous or missing results give null.
        /// </summary>
        public Vim25Api.ManagedObjectReference _GetMorefFromVMName(String strVMName, String strVMGUID)
        {
            String strMethodName = "_GetMorefFromVMName";
            // Keyed by moref Value, so the same VM returned by both uuid searches is counted once.
            Dictionary<String, Vim25Api.ManagedObjectReference> vmMorefs = new Dictionary<string, Vim25Api.ManagedObjectReference>();
            Vim25Api.ManagedObjectReference moref = null;

            moref = GetCachedVMMoref(strVMGUID);
            if (moref != null)
            {
                return moref;
            }

            try
            {
                // With no uuid the lookup falls back entirely to the name-only overload.
                if (strVMGUID.Length == 0)
                    return _GetMorefFromVMName(strVMName);

                try
                {
                    if (!m_useInstanceUuid)
                        logger.Debug(strMethodName, "Finding VM by BIOS uuid");
                    // The null datacenter argument searches every datacenter, and vmSearch true
                    // limits results to VMs. The last two flags are the instanceUuid choices, set
                    // from m_useInstanceUuid, so in instance mode the first search matches
                    // instance uuids.
                    Vim25Api.ManagedObjectReference[] retArray = _mconnection.Service.FindAllByUuid(_mconnection.ServiceContent.searchIndex,
                                                            null, strVMGUID, true, m_useInstanceUuid, m_useInstanceUuid);
                    foreach (var tmp in retArray ?? new Vim25Api.ManagedObjectReference[0])
                    {
                        if (!vmMorefs.ContainsKey(tmp.Value.ToString()))
                            vmMorefs.Add(tmp.Value.ToString(), tmp);
                    }

                    // Only when the preferred kind finds nothing is the other kind tried. For
                    // example, in instance mode a uuid that is really a BIOS uuid is found on this
                    // second pass.
                    if ((retArray == null) || (retArray.Length == 0))
                    {
                        retArray = _mconnection.Service.FindAllByUuid(_mconnection.ServiceContent.searchIndex,
                                                            null, strVMGUID, true, !m_useInstanceUuid, !m_useInstanceUuid);
                        foreach (var tmp in retArray ?? new Vim25Api.ManagedObjectReference[0])
                        {
                            if (!vmMorefs.ContainsKey(tmp.Value.ToString()))
                                vmMorefs.Add(tmp.Value.ToString(), tmp);
                        }

                    }

                }
                catch
                {
                }

                // Exceptions from either FindAllByUuid call were swallowed above, so a failed
                // search falls into the empty case here and moves on to the inventory scan.
                if (vmMorefs.Count == 1)
                {
                    foreach (var vmMoref in vmMorefs)
                        moref = vmMoref.Value;
                }
                else if (vmMorefs.Count == 0)
                {
                    // The search below runs when the flag is true. It
                    // defaults to true and the registry value "searchInventoryForVMGuid" can turn
                    // it off. The scan walks every datacenter and can be slow on large
                    // inventories.
                    bool bSearchInventory = true;
                    // The registry value can turn off the slow scan. When reading it fails to
                    // change bSearchInventory, the default of true stays.
                    CVVSWrapperLibManaged.CVPIWrapper reg = new CVVSWrapperLibManaged.CVPIWrapper();
                    reg.getRegistryValue("searchInventoryForVMGuid", ref bSearchInventory);
                    if (bSearchInventory)
                    {
                        if (strVMGUID.Length > 0)
                            logger.DebugLvl(strMethodName, 10, "Did not find VM with Guid {0} using FindAllByUuid, searching inventory", strVMGUID);

                        Vim25Api.VirtualMachineSummary vmSummary1 = SearchInventoryForVM(strVMName, strVMGUID);

                        if (vmSummary1 != null)
                        {
                            logger.Debug(strMethodName, "Found VM [{0}] with Guid [{1}] after searching inventory", vmSummary1.config.name, strVMGUID);
                            // This path caches under the VM's BIOS uuid. The cache write after the
                            // branches uses the caller's uuid, so a scan hit keyed by an instance
                            // uuid is not found in the cache next time.
                            CacheVMMoref(vmSummary1.vm, vmSummary1.config.uuid);
                            return vmSummary1.vm;
                        }
                    }
                }
                else if (vmMorefs.Count > 1)
                {
                    // Several VMs with one uuid are narrowed by exact name. For example, morefs
                    // vm-10 named "a" and vm-11 named "b", looked up with name "a", resolve to
                    // vm-10. Zero or several name matches leave moref null. An empty name skips
                    // the filter and gives null too.
                    if (strVMName.Length > 0)
                    {
                        List<Vim25Api.ManagedObjectReference> genBackupVMList = new List<Vim25Api.ManagedObjectReference>();
                        logger.Debug(strMethodName, "Found {0} VMs with Guid {1}", vmMorefs.Count, strVMGUID);

                        foreach (var vmMoref in vmMorefs)
                        {
                            string name = (string)_GetPropFromMoref(vmMoref.Value, "name");
                            if (name == strVMName)
                                genBackupVMList.Add(vmMoref.Value);
                        }
                        if (genBackupVMList.Count == 1)
                            moref = genBackupVMList[0];
                        else if (genBackupVMList.Count == 0)
                            logger.Debug(strMethodName, "Did not find VM with name {0} and guid {1}", strVMName, strVMGUID);
                        else if (genBackupVMList.Count > 1)
                            logger.Debug(strMethodName, "Found {0} VMs with name {1} and guid {2}", genBackupVMList.Count, strVMName, strVMGUID);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.GetType(), e.ToString());
                return null;
            }

            // Only a definite single result is cached, keyed by the caller's uuid.
            if (moref != null)
                CacheVMMoref(moref, strVMGUID);

            return moref;
        }

        /// <summary>
        /// Finds the VM registered under a datastore path such as "[ds1] vm1/vm1.vmx" by asking
        /// each datacenter's search index in turn. The first datacenter that knows the path wins;
        /// if none does, null is returned.
        /// </summary>
        public Vim25Api.ManagedObjectReference _GetMorefFromVMXPath(string vmxPath)
        {
            String strMethodName = "_GetMorefFromVMXPath";

            Vim25Api.ManagedObjectReference moref = null;

            try
            {
                Vim25Api.ObjectContent[] datacenters = null;
                if (GetAllDatacenters(ref datacenters) == 0)
                {
                    logger.Debug(strMethodName, "GetAllDatacenters failed");
                    return null;
                }

                // datacenters should contain at least one element
                if (datacenters.Length == 0)
                {
                    logger.Debug(strMethodName, "GetAllDatacenters returned empty list");
                    return null;
                }

                foreach (var datacenter in datacenters)
                {
                    try
                    {
                        // FindByDatastorePath is scoped to one datacenter. An exception for one
                        // datacenter is swallowed so the others are still tried.
                        moref = _mconnection.Service.FindByDatastorePath(_mconnection.ServiceContent.searchIndex, datacenter.obj, vmxPath);
                        if (moref != null)
                            return moref;
                    }
                    catch
                    { }
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.ToString());
                return null;
            }

            return moref;
        }

        /// <summary>
        /// Scans the summaries of every VM in every datacenter and returns the first match. A
        /// non-empty uuid takes precedence and is matched with CompareInstanceOrBiosUuid; otherwise
        /// the name is matched ignoring case. With both empty, nothing can match and null is
        /// returned after the full scan.
        /// </summary>
        private Vim25Api.VirtualMachineSummary SearchInventoryForVM(string strVMName, string strVMGUID)
        {
            String strMethodName = "SearchInventoryForVM";

            // The one-element array is a placeholder that GetAllDatacenters replaces on success.
            Vim25Api.ObjectContent[] dcs = new Vim25Api.ObjectContent[1];
            if (strVMGUID.Length > 0)
                logger.DebugLvl(strMethodName, 10, "Did not find VM with Guid {0} using FindAllByUuid, searching inventory", strVMGUID);

            if (GetAllDatacenters(ref dcs) == 0)
            {
                logger.Debug(strMethodName, "GetAllDatacenters Failed");
                return null;
            }

            for (int i = 0; i < dcs.Length; i++)
            {
                Vim25Api.ObjectContent oc = dcs[i];
                Vim25Api.ManagedObjectReference dcref = oc.obj;

                Vim25Api.ObjectContent[] contents;
                // A datacenter whose VM list fails is skipped, not treated as fatal, so the other
                // datacenters are still searched.
                if (GetVMSummaryListFromDatacenter(dcref, out contents))
                {
                    foreach (var content in contents)
                    {
                        foreach (var dynamicProperty in content.propSet)
                        {
                            Vim25Api.VirtualMachineSummary vmSummary = dynamicProperty.val as Vim25Api.VirtualMachineSummary;
                            if (vmSummary != null)
                            {
                                // Once a uuid is given the name is ignored, even when both are
                                // supplied.
                                if (!string.IsNullOrEmpty(strVMGUID))
                                {
                                    if (CompareInstanceOrBiosUuid(vmSummary.config.instanceUuid, vmSummary.config.uuid, strVMGUID))
                                    {
                                        return vmSummary;
                                    }
                                }
                                else if (!string.IsNullOrEmpty(strVMName))
                                {
                                    if ((vmSummary.config.name != null) && vmSummary.config.name.Equals(strVMName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return vmSummary;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search of one page of task history by task key, which equals the task moref
        /// Value. It returns null when this page does not hold the task.
        /// </summary>
        private Vim25Api.TaskInfo ScanTasks(Vim25Api.TaskInfo[] tasks, Vim25Api.ManagedObjectReference taskMoRef)
        {
            foreach (var task in tasks)
            {
                if (task.key == taskMoRef.Value)
                    return task;
            }

            return null;
        }

        /// <summary>
        /// Looks up a finished task that is no longer readable through its own info property, by
        /// paging through a task history collector. It returns null when the task is not found or
        /// on any exception, which is logged at debug level.
        /// </summary>
        private Vim25Api.TaskInfo GetTaskInfoFromHistory(Vim25Api.ManagedObjectReference taskMoRef, Vim25Api.ManagedObjectReference taskEntityMoRef)
        {
            String strMethodName = "GetTaskInfoFromHistory";

            int pageSize = 100;

            try
            {

                Vim25Api.TaskFilterSpec taskFilter = new Vim25Api.TaskFilterSpec();

                // Without an entity the collector covers all tasks visible to the session, which
                // can be many pages. With one, only tasks on that entity are read.
                if (taskEntityMoRef != null)
                {
                    taskFilter.entity = new Vim25Api.TaskFilterSpecByEntity();
                    taskFilter.entity.entity = taskEntityMoRef;
                }

                var taskManagerCollector = _mconnection.Service.CreateCollectorForTasks(_mconnection.ServiceContent.taskManager, taskFilter);

                // The collector is limited to 100 tasks per page, and each read below asks for the
                // same count.
                _mconnection.Service.SetCollectorPageSize(taskManagerCollector, pageSize);

                // ResetCollector moves the read position to the newest tasks, so the forward read
                // below starts from the latest page.
                _mconnection.Service.ResetCollector(taskManagerCollector);

                try
                {
                    Vim25Api.TaskInfo[] recentTasks;
                    Vim25Api.TaskInfo taskInfo = null;
                    // Reads forward until a page comes back empty, stopping early as soon as
                    // ScanTasks finds the key.
                    do
                    {
                        recentTasks = _mconnection.Service.ReadNextTasks(taskManagerCollector, pageSize);
                        if (recentTasks.Length != 0)
                            taskInfo = ScanTasks(recentTasks, taskMoRef);
                        if (taskInfo != null)
                            return taskInfo;
                    }
                    while (recentTasks.Length != 0);

                    // If the forward pass finds nothing, the code reads backward through older
                    // pages until a page comes back empty.
                    do
                    {
                        recentTasks = _mconnection.Service.ReadPreviousTasks(taskManagerCollector, pageSize);
                        if (recentTasks.Length != 0)
                            taskInfo = ScanTasks(recentTasks, taskMoRef);
                        if (taskInfo != null)
                            return taskInfo;
                    }
                    while (recentTasks.Length != 0);

                }
                finally
                {
                    // The collector is destroyed even on an early return or an exception. Each
                    // CreateCollectorForTasks call makes a new server-side collector.
                    _mconnection.Service.DestroyCollector(taskManagerCollector);
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception getting task info from history for {0} {1}", taskMoRef.Value, e.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads the task's info property directly. Only when that gives null, and history is
        /// allowed, does it fall back to GetTaskInfoFromHistory. It returns null when neither
        /// source produces a TaskInfo.
        /// </summary>
        public Vim25Api.TaskInfo GetTaskInfo(Vim25Api.ManagedObjectReference taskmor, Vim25Api.ManagedObjectReference taskEntityMoRef, bool bQueryTaskInfoHistory)
        {
            Vim25Api.TaskInfo taskInfo = null;
            String strMethodName = "GetTaskInfo";

            try
            {

                try
                {
                    // An exception here is logged and leaves taskInfo null, so an unreadable task
                    // falls through to the history lookup instead of failing the call.
                    taskInfo = (Vim25Api.TaskInfo)GetDynamicProperty(taskmor, "info");
                }
                catch (Exception e)
                {
                    logger.Debug(strMethodName, "Exception getting task info property for {0} {1}", taskmor.Value, e.Message);
                }

                if (taskInfo == null)
                {
                    if (bQueryTaskInfoHistory)
                    {
                        logger.Debug(strMethodName, "Getting task {0} info from history", taskmor.Value);
                        taskInfo = GetTaskInfoFromHistory(taskmor, taskEntityMoRef);
                    }
                }

                return taskInfo;
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception getting task info for {0} {1}", taskmor.Value, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Default form with no entity filter and history lookup on.
        /// </summary>
        public Vim25Api.TaskInfo GetTaskInfo(Vim25Api.ManagedObjectReference taskmor)
        {
            return GetTaskInfo(taskmor, null, true);
        }

        /// <summary>
        /// Form without an entity filter. __WaitForTask uses it with the caller's history flag.
        /// </summary>
        public Vim25Api.TaskInfo GetTaskInfo(Vim25Api.ManagedObjectReference taskmor, bool  bQueryTaskInfoHistory)
        {
            return GetTaskInfo(taskmor, null, bQueryTaskInfoHistory);
        }

        /// <summary>
        /// Waits with no timeout until the task reaches success or error and returns "success" or
        /// the error text. Unlike WaitForTask, waitForComplete is true, so there is no cap on the
        /// number of wait rounds.
        /// </summary>
        public String WaitForTaskToComplete(Vim25Api.ManagedObjectReference taskMoRef)
        {
            string errorMsg;
            var taskInfo = _WaitForTask(taskMoRef, -1, out errorMsg, true, true);
            return GetTaskStateStr(taskInfo, errorMsg);
        }

        /// <summary>
        /// Waits through the capped-round path. maxWaitAttempts comes from the registry (default
        /// 3), and "Timeout waiting for task" or an exception message comes back if the cap is
        /// reached.
        /// </summary>
        public String WaitForTask(Vim25Api.ManagedObjectReference taskMoRef)
        {
            string errorMsg;
            var taskInfo = _WaitForTask(taskMoRef, -1, out errorMsg, true, false);
            return GetTaskStateStr(taskInfo, errorMsg);
        }

        /// <summary>
        /// Same as WaitForTask(taskMoRef), but the caller decides whether a task missing from the
        /// info property is looked up in history.
        /// </summary>
        public String WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, bool bQueryTaskHistory)
        {
            string errorMsg;
            var taskInfo = _WaitForTask(taskMoRef, -1, out errorMsg, bQueryTaskHistory, false);
            return GetTaskStateStr(taskInfo, errorMsg);
        }

        /// <summary>
        /// Turns a TaskInfo into the status string that callers compare with "success". Any other
        /// state, including queued or running after a bounded wait, returns the error's localized
        /// message or "Error Occurred". A null TaskInfo returns errorMsg, or "Invalid Task" when
        /// that is empty.
        /// </summary>
        public String GetTaskStateStr(Vim25Api.TaskInfo taskInfo, string errorMsg)
        {

            if (taskInfo != null)
            {
                if (taskInfo.state == Vim25Api.TaskInfoState.success)
                {
                    return "success";
                }
                else
                {
                    var taskError = taskInfo.error;
                    String opStatus = "Error Occurred";
                    if (taskError != null)
                    {
                        opStatus = taskError.localizedMessage;
                    }
                    return opStatus;
                }
            }
            else if (!string.IsNullOrEmpty(errorMsg))
                return errorMsg;
            else
                return "Invalid Task";
        }

        /// <summary>
        /// Variant that returns the task result as a moref. The cast throws when the result holds
        /// another type; "No Result" leaves resultMoref null.
        /// </summary>
        public string WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, ref Vim25Api.ManagedObjectReference resultMoref)
        {
            object result;
            String status = WaitForTask(taskMoRef, out result);
            resultMoref = (Vim25Api.ManagedObjectReference)result;
            return status;

        }

        /// <summary>
        /// Waits for the task and, on success, also returns TaskInfo.result. A successful task
        /// whose result stays null after the retries gives "No Result" instead of "success".
        /// </summary>
        public String WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, out object result)
        {
            String strMethodName = "WaitForTask";
            result = null;

            string errorMsg;
            Vim25Api.TaskInfo taskInfo = _WaitForTask(taskMoRef, out errorMsg);

            if (taskInfo != null)
            {
                if (taskInfo.state == Vim25Api.TaskInfoState.success)
                {
                    // Each retry sleeps one second longer than the one before: 1 s, 2 s, 3 s and
                    // so on. The loop stops once retryCount passes 10, so the worst case sleeps
                    // 1+2+…+11 = 66 seconds before giving up.
                    int retryCount = 0;
                    // The result property is not always ready, so retry up to 10 times
                    do
                    {
                        result = taskInfo.result;
                        if (result == null)
                        {
                            retryCount++;
                            logger.Error(strMethodName, "Result from task {0} was null, regetting task info", taskMoRef.Value);
                            // wait before retrying
                            System.Threading.Thread.Sleep(1000 * retryCount);
                            taskInfo = GetTaskInfo(taskMoRef);
                        }
                    } while ((result == null) && (retryCount <= 10));

                    if (result == null)
                    {
                        return "No Result";
                    }

                }
            }

            return GetTaskStateStr(taskInfo, errorMsg);
        }

        /// <summary>
        /// Returns the raw TaskInfo instead of a string, so the caller can read state, result or
        /// error itself. It returns null in the same cases where WaitForTask would return a
        /// message.
        /// </summary>
        public Vim25Api.TaskInfo WaitForTaskInfo(Vim25Api.ManagedObjectReference taskMoRef)
        {
            string errorMsg;
            var taskInfo = _WaitForTask(taskMoRef, -1, out errorMsg, true, false);
            return taskInfo;
        }

        /// <summary>
        /// The timeout, in seconds, is passed to WaitForValues. With a timeout the wait is a single
        /// round, and the task may come back still queued or running, so callers must check its
        /// state.
        /// </summary>
        public Vim25Api.TaskInfo WaitForTaskInfo(Vim25Api.ManagedObjectReference taskMoRef, Int32 timeout)
        {
            string errorMsg;
            var taskInfo = _WaitForTask(taskMoRef, timeout, out errorMsg, true, false);
            return taskInfo;
        }

        /// <summary>
        /// Short form used by WaitForTask(out result): no timeout, history lookup on, capped
        /// rounds.
        /// </summary>
        private Vim25Api.TaskInfo _WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, out string errorMsg)
        {
            return _WaitForTask(taskMoRef, -1, out errorMsg, true, false);
        }

        /// <summary>
        /// Times the real wait in __WaitForTask and, when the wait or the task itself was long,
        /// writes a level-10 debug line with both time ranges. The return value passes through
        /// unchanged.
        /// </summary>
        private Vim25Api.TaskInfo _WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, Int32 timeout, out string errorMsg, bool bQueryTaskHistory, bool waitForComplete)
        {
            String strMethodName = "_WaitForTask";
            bool bUsingMaxWaitForUpdatesEx = true;
            TimeSpan elapsed, taskDuration;
            DateTime startWait = DateTime.Now;
            var rc = __WaitForTask(taskMoRef, timeout, out errorMsg, bQueryTaskHistory, waitForComplete);
            DateTime endWait = DateTime.Now;

            elapsed = endWait - startWait;
            if (rc != null)
            {
                taskDuration = rc.completeTime - rc.startTime;
            }
            else
            {
                // For a null result the task duration becomes TimeSpan.MinValue. MinValue plus 30
                // seconds is still far below any elapsed time, so the last test below is true and
                // every null result is logged.
                taskDuration = TimeSpan.MinValue;
            }
            // Logs when the wait or the task ran over five minutes, or when the wait took more
            // than 30 seconds longer than the task. For example, a 40-second task observed after
            // 80 seconds of waiting is logged.
            if ( !bUsingMaxWaitForUpdatesEx || 
                (elapsed.Minutes > 5) || (taskDuration.Minutes > 5) || 
                (elapsed > (taskDuration + TimeSpan.FromSeconds(30))))
            {
                String sTaskRequestTime = "";
                String taskStateStr = "null";
                String sCheckTime = string.Format("{0} to {1}", startWait.ToLocalTime(), endWait.ToLocalTime());

                if (rc != null)
                {
                    sTaskRequestTime = string.Format("{0} to {1}", rc.startTime.ToLocalTime(), rc.completeTime.ToLocalTime());
                    taskStateStr = rc.state.ToString();
                }
                logger.DebugLvl(strMethodName, 10, 
                    "Task [{0}] status [{1}] waited for [{2}] task took [{3}]   Wait [{4}]   Task [{5}]",
                    taskMoRef.Value, taskStateStr, elapsed, taskDuration, sCheckTime, sTaskRequestTime);
            }
            return rc;
        }
        /// <summary>
        /// Polls the task until it reaches success or error, then blocks on property updates
        /// between polls. It returns the final TaskInfo (after a bounded wait, the task as it then
        /// is), or null with errorMsg set. errorMsg keeps
        /// the first failure text, so a later generic timeout message does not overwrite a more
        /// specific exception message.
        /// </summary>
        private Vim25Api.TaskInfo __WaitForTask(Vim25Api.ManagedObjectReference taskMoRef, Int32 timeout, out string errorMsg, bool bQueryTaskHistory, bool waitForComplete)
        {
            String strMethodName = "__WaitForTask";

            Vim25Api.TaskInfo taskInfo = null;
            bool loop = false;
            int waitAttempts = 0;
            int maxWaitAttempts = 3;
            errorMsg = "";

            // Only open-ended, capped waits read the registry for the round count. Any explicit
            // timeout, and every waitForComplete call, uses one round.
            if (timeout == -1 && !waitForComplete)
            {
                maxWaitAttempts = 3;
                CVVSWrapperLibManaged.CVPIWrapper reg = new CVVSWrapperLibManaged.CVPIWrapper();
                reg.getRegistryValue("nMaxWaitForTaskAttempts", ref maxWaitAttempts, Int32.MinValue, Int32.MaxValue);
            }
            else
            {
                // With one round and a timeout, the flow is: poll, one WaitForValues of timeout
                // seconds, poll again, then return the TaskInfo as it stands.
                maxWaitAttempts = 1;
            }

            // The outer loop's condition never becomes false, because loop is never set. The
            // method ends only through one of the return statements.
            do
            {
                try
                {
                    System.Diagnostics.Stopwatch sw = new Stopwatch();
                    sw.Start();
                    // This inner loop keeps polling while no TaskInfo can be read. A readable task
                    // that has not finished leaves the loop at once so the blocking wait below can
                    // run.
                    do
                    {
                        taskInfo = GetTaskInfo(taskMoRef, bQueryTaskHistory);
                        if (taskInfo != null)
                        {
                            if (taskInfo.state == Vim25Api.TaskInfoState.success || taskInfo.state == Vim25Api.TaskInfoState.error)
                            {
                                if (waitForComplete)
                                    logger.Debug(strMethodName, "Task [{0}] [{1}] is complete in state [{2}] progress [{3}]",
                                                                        taskMoRef.Value, taskInfo.name, taskInfo.state, taskInfo.progress);
                                return taskInfo;
                            }
                        }
                        else
                        {
                            // An unreadable task is polled every 10 seconds. This covers a task
                            // that the property collector does not serve yet, or one only found
                            // later in history.
                            System.Threading.Thread.Sleep(10000);
                        }

                        // After 10 minutes without any readable TaskInfo the wait gives up with
                        // null and "Invalid Task". That text is used only when no exception text
                        // is already stored.
                        if ((taskInfo == null) && ((sw.Elapsed) > new TimeSpan(0, 10, 0)))
                        {
                            logger.Error(strMethodName, "Exceeded timeout waiting for a valid task {0}", taskMoRef.Value);
                            if (string.IsNullOrEmpty(errorMsg))
                                errorMsg = "Invalid Task";
                            return null;
                        }
                    }
                    while (taskInfo == null);

                }
                catch (Exception e)
                {
                    // A failed poll is logged, its message is kept in errorMsg, and the code falls
                    // through to the round count and the blocking wait, so it tries again instead
                    // of returning.
                    errorMsg = e.Message;
                    logger.Error(strMethodName, "Exception checking task {0} - {1}", taskMoRef.Value, e.Message);
                    System.Threading.Thread.Sleep(1000);
                }

                if (!waitForComplete)
                {
                    // Round cap. With the default of 3: the check sees 0, 1 and 2 and each time
                    // allows one wait, then sees 3 and gives up. That makes at most three
                    // WaitForValues calls and four polls.
                    if (waitAttempts >= maxWaitAttempts)
                    {
                        if (timeout == -1)
                            logger.Error(strMethodName, "Exceeded Maximum Wait for Task Attemtps for task {0}", taskMoRef.Value);
                        else if (taskInfo != null)
                            return taskInfo;    // a bounded wait gives the task still queued or running
                        if (string.IsNullOrEmpty(errorMsg))
                            errorMsg = "Timeout waiting for task";
                        return null;
                    }
                }
                else
                {
                    // In complete mode there is no cap; each round after the first only logs
                    // progress. taskInfo is dereferenced here, so this path relies on the poll
                    // above having returned a non-null TaskInfo.
                    if (waitAttempts > 0)
                        logger.Debug(strMethodName, "Continuing to wait for task [{0}] [{1}] because it is in state [{2}] progress [{3}]", 
                                                            taskMoRef.Value, taskInfo.name, taskInfo.state, taskInfo.progress);
                }
                // The counter goes up before the wait, so the cap check on the next pass counts
                // waits already made.
                waitAttempts++;

                try
                {
                    // Blocks until info.state becomes success or error, or the timeout passes. The
                    // return value is ignored; the next poll above reads the authoritative
                    // TaskInfo.
                    WaitForValues(taskMoRef, timeout, new string[] { "info.state", "info.error" }, new string[] { "state" },
                                    new object[][] { new object[] { Vim25Api.TaskInfoState.success, Vim25Api.TaskInfoState.error } });
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    logger.Error(strMethodName, "Exception while waiting for task {0} - {1}", taskMoRef.Value, e.Message);
                    System.Threading.Thread.Sleep(1000);
                }
            } while (!loop);

            return taskInfo;
        }


        /// <summary>
        /// Blocks on property-collector updates for one object until one of the endWaitProps
        /// reaches one of its expected values, then returns the latest values of filterProps.
        /// expectedVals[i] lists the values that end the wait for endWaitProps[i]. It returns null
        /// early only for a bounded wait that got no update in time.
        /// </summary>
        public Object[] WaitForValues(Vim25Api.ManagedObjectReference objmor, Int32 timeout, String[] filterProps, String[] endWaitProps,
                                  Object[][] expectedVals)
        {
            // version setting
            string version = "";

            // Object values are stored here as they are updated
            Object[] endVals = new Object[endWaitProps.Length];
            // Both arrays hold the latest value seen for each name, in the same order as the name
            // arrays. They start as nulls, so no expected value can match before the first update
            // arrives.
            Object[] filterVals = new Object[filterProps.Length];

            // PropertyFilterSpec is used to hold the ObjectSpec and
            // PropertySpec for the call
            Vim25Api.PropertyFilterSpec spec = new Vim25Api.PropertyFilterSpec();

            // ObjectSpec
            spec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
            spec.objectSet[0].obj = objmor;

            // PropertySpec
            spec.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
            spec.propSet[0].pathSet = filterProps;
            spec.propSet[0].type = objmor.type;

            // Specify everything
            spec.objectSet[0].selectSet = null;
            spec.objectSet[0].skip = false;
            // skipSpecified makes the serializer send skip=false, so the object itself is watched.
            spec.objectSet[0].skipSpecified = true;

            Vim25Api.ManagedObjectReference propCollector = _mconnection.PropCol;
            // On connection version 410 and above, a private collector is created so this wait's
            // filter and version string do not mix with other users of the shared PropCol. It is
            // destroyed in the finally block.
            if (_mconnection.GetConnectionVersion() >= 410)
                propCollector = _mconnection.Service.CreatePropertyCollector(_mconnection.PropCol);
            // The filter is created with partialUpdates true, so later updates carry only the
            // changed properties. The first update includes all watched properties, which is how
            // endVals gets its starting values.
            Vim25Api.ManagedObjectReference filterSpecRef = _mconnection.Service.CreateFilter(propCollector, spec, true);
            try
            {
                bool reached = false;

                Vim25Api.UpdateSet updateSet = null;
                Vim25Api.PropertyFilterUpdate[] filtupary = null;
                Vim25Api.PropertyFilterUpdate filtup = null;
                Vim25Api.ObjectUpdate[] objupary = null;
                Vim25Api.ObjectUpdate objup = null;
                Vim25Api.PropertyChange[] propchgary = null;
                Vim25Api.PropertyChange propchg = null;

                // The matching UnlockService is in the finally block, so every exit, including the
                // early null return and any exception, releases the lock.
                _mconnection.LockService();
                while (!reached)
                {
                    // A bounded wait needs WaitForUpdatesEx with maxWaitSeconds. The unbounded
                    // call blocks until something changes, so it is used only for timeout -1 or on
                    // older connections.
                    if (_mconnection.GetConnectionVersion() >= 410 && timeout != -1)
                    {
                        var waitOptions = new Vim25Api.WaitOptions();
                        waitOptions.maxWaitSeconds = timeout;
                        waitOptions.maxWaitSecondsSpecified = true;
                        updateSet = _mconnection.Service.WaitForUpdatesEx(propCollector, version, waitOptions);
                        // A null update set from WaitForUpdatesEx means the time ran out with no
                        // change, so the wait ends with null. The finally block still cleans up.
                        if (updateSet == null && timeout != -1)
                            return null;
                    }
                    else
                    {
                        updateSet = _mconnection.Service.WaitForUpdates(propCollector, version);
                    }

                    // An update set without filter data carries nothing to check, so the loop
                    // waits again using the same version.
                    if ((updateSet == null) || (updateSet.filterSet == null))
                    {
                        continue;
                    }

                    // Passing the returned version into the next call asks only for changes after
                    // this update; with "" the server would resend everything.
                    version = updateSet.version;
                    filtupary = updateSet.filterSet;
                    filtup = null;
                    for (int fi = 0; fi < filtupary.Length; fi++)
                    {
                        filtup = filtupary[fi];
                        objupary = filtup.objectSet;
                        objup = null;
                        propchgary = null;
                        for (int oi = 0; oi < objupary.Length; oi++)
                        {
                            objup = objupary[oi];

                            // enter and leave updates are handled like modify, so changes that
                            // come with an object entering or leaving the filter still update the
                            // values.
                            if (objup.kind == Vim25Api.ObjectUpdateKind.modify ||
                                objup.kind == Vim25Api.ObjectUpdateKind.enter ||
                                objup.kind == Vim25Api.ObjectUpdateKind.leave)
                            {
                                propchgary = objup.changeSet;
                                for (int ci = 0; ci < propchgary.Length; ci++)
                                {
                                    propchg = propchgary[ci];
                                    UpdateValues(endWaitProps, endVals, propchg);
                                    UpdateValues(filterProps, filterVals, propchg);
                                }
                            }
                        }
                    }

                    Object expctdval = null;
                    // Check if the expected values have been reached and exit the loop if done.
                    // Also exit the WaitForUpdates loop if this is the case.
                    for (int chgi = 0; chgi < endVals.Length && !reached; chgi++)
                    {
                        // Ends the wait when any expected value equals the stored value. For a
                        // task: endWaitProps {"state"} and expectedVals {{success, error}} stop on
                        // either final state, while queued or running keeps the loop going.
                        for (int vali = 0; vali < expectedVals[chgi].Length && !reached; vali++)
                        {
                            expctdval = expectedVals[chgi][vali];
                            reached = expctdval.Equals(endVals[chgi]) || reached;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Cleanup order: filter first, then the private collector when one was created for
                // version 410 and above, then the service lock.
                _mconnection.Service.DestroyPropertyFilter(filterSpecRef);
                if (_mconnection.GetConnectionVersion() >= 410)
                    _mconnection.Service.DestroyPropertyCollector(propCollector);
                _mconnection.UnlockService();
            }

            // filterVals is returned in the order of filterProps. For {"info.state","info.error"}
            // after a failed task, element 0 is the error state and element 1 the fault.
            return filterVals;
        }

        /// <summary>
        /// Copies one property change into every slot whose name it matches. A change can fill
        /// several slots at once, for example one in endVals and one in filterVals.
        /// </summary>
        protected void UpdateValues(String[] props, Object[] vals, Vim25Api.PropertyChange propchg)
        {
            for (int findi = 0; findi < props.Length; findi++)
            {
                // This is a containment test, not an equality test: the change name only has to
                // contain the watched name. For example, "info.state" fills the slot for "state"
                // and the slot for "info.state", but not the slot for "info.error".
                if (propchg.name.LastIndexOf(props[findi]) >= 0)
                {
                    if (propchg.op == Vim25Api.PropertyChangeOp.remove)
                    {
                        // A removed property is stored as "" instead of null, so it stays distinct
                        // from "not seen yet". Only an expected value equal to "" would match it.
                        vals[findi] = "";
                    }
                    else
                    {
                        vals[findi] = propchg.val;
                    }
                }
            }
        }

        /// <summary>
        /// The traversal of GetAllManagedObjectForVC without the VMs, but the starting point can be chosen.
        /// </summary>
        public int GetAllComputeResources(ref Vim25Api.ObjectContent[] objContent)
        {
            return GetAllComputeResources(_mconnection.ServiceContent.rootFolder, ref objContent);
        }

        /// <summary>
        /// This form may start at any folder or datacenter. It returns 1 with host and name for
        /// each standalone and clustered compute resource reached, or 0 with objContent left as it
        /// was.
        /// </summary>
        public int GetAllComputeResources(Vim25Api.ManagedObjectReference rootObject, ref Vim25Api.ObjectContent[] objContent)
        {
            String strMethodName = "GetAllComputeResources";

            int result = 0;
            try
            {

                Vim25Api.TraversalSpec traversalSpec = new Vim25Api.TraversalSpec();
                traversalSpec.type = "Datacenter";
                traversalSpec.path = "hostFolder";
                traversalSpec.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                traversalSpec.selectSet[0].name = "traverseChild";
                // skip true on the datacenter hop keeps each datacenter's hostFolder out of the
                // results while still walking into it.
                traversalSpec.skip = true;

                Vim25Api.TraversalSpec traversalSpec1 = new Vim25Api.TraversalSpec();
                traversalSpec1.type = "Folder";
                traversalSpec1.path = "childEntity";
                traversalSpec1.name = "traverseChild";
                traversalSpec1.skip = false;
                traversalSpec1.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec(), traversalSpec };
                traversalSpec1.selectSet[0].name = traversalSpec1.name;

                Vim25Api.PropertySpec[] propertySpec = new Vim25Api.PropertySpec[2];

                propertySpec[0] = new Vim25Api.PropertySpec();
                propertySpec[0].all = false;
                propertySpec[0].pathSet = new string[] { "host", "name" };
                propertySpec[0].type = "ComputeResource";

                propertySpec[1] = new Vim25Api.PropertySpec();
                propertySpec[1].all = false;
                propertySpec[1].pathSet = new string[] { "host", "name" };
                propertySpec[1].type = "ClusterComputeResource";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = propertySpec;
                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = rootObject;
                filter.objectSet[0].skip = false;
                // The datacenter hop is also listed directly, so a Datacenter given as rootObject
                // is walked even though it is not a Folder.
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { traversalSpec1, traversalSpec };

                Vim25Api.ObjectContent[] contents = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                if (contents != null)
                {
                    objContent = contents;
                    result = 1;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.ToString());
                return result;
            }
            return result;

        }

        /// <summary>
        /// Lists every HostSystem on the server, starting at the root folder.
        /// </summary>
        public int GetAllHosts(ref Vim25Api.ObjectContent[] objContent)
        {
            return GetAllHosts(_mconnection.ServiceContent.rootFolder, ref objContent);
        }

        /// <summary>
        /// Returns the name of every HostSystem reached from rootObject through folders,
        /// datacenters, standalone compute resources and clusters. It returns 1 when the call
        /// returns a result (even an empty one) and 0 otherwise.
        /// </summary>
        public int GetAllHosts(Vim25Api.ManagedObjectReference rootObject, ref Vim25Api.ObjectContent[] objContent)
        {
            String strMethodName = "GetAllHosts";

            int result = 0;
            try
            {

                // The four named rules below refer to each other by name: visitFolders recurses
                // through childEntity, dcToHf enters each datacenter's host folder, and crToH and
                // ccrToH step from a compute resource or cluster to its hosts.
                Vim25Api.TraversalSpec ss1 = new Vim25Api.TraversalSpec();
                ss1.name = "crToH";
                ss1.type = "ComputeResource";
                ss1.path = "host";
                ss1.skip = false;
                ss1.skipSpecified = true;

                Vim25Api.TraversalSpec ss2 = new Vim25Api.TraversalSpec();
                ss2.name = "ccrToH";
                ss2.type = "ClusterComputeResource";
                ss2.path = "host";
                ss2.skip = false;
                ss2.skipSpecified = true;

                Vim25Api.TraversalSpec ss3 = new Vim25Api.TraversalSpec();
                ss3.name = "dcToHf";
                ss3.type = "Datacenter";
                ss3.path = "hostFolder";
                // skip true on the folder and datacenter hops keeps the folders out of the
                // results. Only the HostSystem objects reached by the last hop are reported.
                ss3.skip = true;
                ss3.skipSpecified = true;
                ss3.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                ss3.selectSet[0].name = "visitFolders";

                Vim25Api.TraversalSpec ss4 = new Vim25Api.TraversalSpec();
                ss4.name = "visitFolders";
                ss4.type = "Folder";
                ss4.path = "childEntity";
                ss4.skip = true;
                ss4.skipSpecified = true;
                ss4.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec(), 
                                                new Vim25Api.SelectionSpec(), new Vim25Api.SelectionSpec(), 
                                                new Vim25Api.SelectionSpec() };
                ss4.selectSet[0].name = "visitFolders";
                ss4.selectSet[1].name = "dcToHf";
                ss4.selectSet[2].name = "crToH";
                ss4.selectSet[3].name = "ccrToH";

                Vim25Api.PropertySpec[] pspec = new Vim25Api.PropertySpec[1];

                pspec[0] = new Vim25Api.PropertySpec();
                pspec[0].all = false;
                pspec[0].pathSet = new string[] { "name" };
                pspec[0].type = "HostSystem";

                Vim25Api.PropertyFilterSpec fSpec = new Vim25Api.PropertyFilterSpec();
                fSpec.propSet = pspec;
                fSpec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                fSpec.objectSet[0].obj = rootObject;
                fSpec.objectSet[0].skip = false;
                // All four rules are attached to the start object, so the walk works whether
                // rootObject is a folder, a datacenter or a compute resource.
                fSpec.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { ss4, ss3, ss1, ss2 };

                Vim25Api.ObjectContent[] pObjectContent = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { fSpec });

                if (pObjectContent != null)
                {
                    objContent = pObjectContent;
                    result = 1;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.ToString());
                return result;
            }
            return result;
        }

        /// <summary>
        /// Finds a host moref by its exact inventory name, or returns null. The whole host list is
        /// fetched on every call; the name cache is written on a match but never read here.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetHostMoref(string strHostName)
        {
            String strMethodName = "GetHostMoref";

            Vim25Api.ObjectContent[] pObjectContent = new Vim25Api.ObjectContent[1];

            if (GetAllHosts(ref pObjectContent) == 0)
            {
                logger.Debug(strMethodName, "GetAllManagedObjects Failed");
                return null;
            }
            else if (pObjectContent.Length == 0)
            {
                logger.Debug(strMethodName, "returned empty list");
                return null;
            }
            else if (pObjectContent.Length == 1)
            {
                // There is only one host in inventory, which moref will be return irrespective of host name(ignored for perf reason)
                return pObjectContent[0].obj;
            }
            else
            {
                for (int i = 0; i < pObjectContent.Length; i++)
                {
                    Vim25Api.ObjectContent oc = pObjectContent[i];
                    Vim25Api.ManagedObjectReference mo = oc.obj;
                    // A null obj entry is skipped instead of failing the whole search.
                    if (null == mo)
                    {
                        logger.Debug(strMethodName, "Object Moref is NULL, continuing for Next object");
                        continue;
                    }
                    if (mo.type.Equals("HostSystem"))
                    {
                        Vim25Api.ManagedObjectReference mor = oc.obj;
                        Vim25Api.DynamicProperty[] dynaProps = oc.propSet;
                        foreach (Vim25Api.DynamicProperty dp in dynaProps)
                        {
                            // The match uses the value's string form and is case-sensitive. For
                            // example, "esx01.lab" does not match "ESX01.lab".
                            if (dp.name == "name" && dp.val.ToString() == strHostName)
                            {
                                CacheHostNameForHostMoref(mor, strHostName);
                                return mor;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The host's name is cached by its moref Value, so later GetMorefName and
        /// GetHostNameFromHostMoref calls for this host make no server round trip.
        /// </summary>
        private void CacheHostNameForHostMoref(Vim25Api.ManagedObjectReference hostMoref, string hostName)
        {
            CacheMorefName(hostMoref, hostName);
        }

        /// <summary>
        /// Reads the host from the VM summary's runtime. It returns null only when the summary
        /// cannot be read; a VM with no host in its runtime throws to the caller.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetHostMorefFromVMMoref(Vim25Api.ManagedObjectReference vmMoref)
        {
            var summary = (Vim25Api.VirtualMachineSummary)_GetPropFromMoref(vmMoref, "summary");
            if (summary == null)
                return null;
            return summary.runtime.host;
        }

        /// <summary>
        /// Thin wrapper over GetMorefName that maps a null moref or an exception to "".
        /// </summary>
        public String GetHostNameFromHostMoref(Vim25Api.ManagedObjectReference hostMoref)
        {
            String strMethodName = "GetHostNameFromHostMoref";

            String hostName = "";
            try
            {
                if (null == hostMoref)
                    return "";

                hostName = GetMorefName(hostMoref);
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return "";
            }

            return hostName;
        }

        /// <summary>
        /// A host's parent is its ComputeResource or ClusterComputeResource.
        /// GetHostEnvironmentBrowser and GetResourcePoolMorefFromHostAndPath both rely on that
        /// relation.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetHostComputeResource(Vim25Api.ManagedObjectReference hostMoref)
        {
            String strMethodName = "GetHostComputeResource";

            try
            {
                Vim25Api.ManagedObjectReference computeResource = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(hostMoref, "parent");
                if (computeResource == null)
                {
                    logger.Debug(strMethodName, "Unable to get host [{0}] compute resource.", hostMoref.Value);
                    return null;
                }

                return computeResource;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return null;
            }
        }


        /// <summary>
        /// Accepts a host, a compute resource or a cluster and returns the environmentBrowser of
        /// the matching compute resource. It returns null when the type is anything else or a read
        /// fails. QueryConfigOption callers use the result.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetHostEnvironmentBrowser(Vim25Api.ManagedObjectReference moref)
        {
            String strMethodName = "GetHostEnvironmentBrowser";
            try
            {
                Vim25Api.ManagedObjectReference computeResource = null;

                // A host is first moved up to its compute resource, because environmentBrowser is
                // a property of the compute resource, not of the host.
                if (moref.type == "HostSystem")
                    computeResource = GetHostComputeResource(moref);
                else if (moref.type == "ComputeResource" || moref.type == "ClusterComputeResource")
                    computeResource = moref;
                else
                {
                    logger.Error(strMethodName, "Moref {0} type {1} is not a Host or Compute Resource", moref.Value, moref.type);
                }

                if (computeResource == null)
                    return null;

                Vim25Api.ManagedObjectReference envBrowser = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(computeResource, "environmentBrowser");
                if (envBrowser == null)
                {
                    logger.Error(strMethodName, "Unable to get compute resource [{0}] environment browser.", computeResource.Value);
                    return null;
                }

                return envBrowser;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Finds a host by name, then reads configManager.advancedOption, the moref used to read or
        /// set the host's advanced options. Each failing step is logged separately and returns
        /// null.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetHostOptionManager(string strHostName)
        {
            String strMethodName = "GetHostOptionManager";
            Vim25Api.ManagedObjectReference hostMoref = GetHostMoref(strHostName);
            if (hostMoref == null)
            {
                logger.Error(strMethodName, "Could not find host [{0}]", strHostName);
                return null;
            }
            var configMgr = (Vim25Api.HostConfigManager)_GetPropFromMoref(hostMoref, "configManager");
            if (configMgr == null)
            {
                logger.Error(strMethodName, "Could not get configManager for host [{0}]", strHostName);
                return null;
            }
            Vim25Api.ManagedObjectReference optionMoRef = configMgr.advancedOption;
            if (optionMoRef == null)
            {
                logger.Error(strMethodName, "Could not option manager for host [{0}]", strHostName);
                return null;
            }
            return optionMoRef;
        }

        /// <summary>
        /// Packs an "a.b.c" version into one integer by base-10 shifts, for example "6.7.0" →
        /// ((6×10)+7)×10+0 = 670 and "7.0.3" → 703. A string without exactly three parts gives 0,
        /// and a non-numeric part makes int.Parse throw to the caller.
        /// </summary>
        public int ConvertVersionString(string versionString)
        {
            int result = 0;
            string[] versions = versionString.Split(new char[] { '.' });
            if (versions.Length != 3)
            {
                logger.error("version {0} contains {1} components", versionString, versions.Length);
                return 0;
            }
            foreach (string str in versions)
            {
                result *= 10;
                result += int.Parse(str);
            }
            return result;
        }

        /// <summary>
        /// Returns the host's product version such as "7.0.3", or its full product name when
        /// fullVersion is true. It returns "" for a null moref, an unreadable summary or an
        /// exception.
        /// </summary>
        public String GetHostVersionString(Vim25Api.ManagedObjectReference hostMoref, bool fullVersion)
        {
            String strMethodName = "GetHostVersion";

            try
            {
                if (null == hostMoref)
                    return "";

                Vim25Api.HostListSummary hostsummary = (Vim25Api.HostListSummary)_GetPropFromMoref(hostMoref, "summary");
                if (hostsummary == null)
                {
                    logger.Error(strMethodName, "Failed to get host summary for host {0}", hostMoref.Value);
                    return "";
                }

                if (fullVersion)
                    return hostsummary.config.product.fullName;
                return hostsummary.config.product.version;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Returns the packed host version by name, or 0 when the host cannot be found.
        /// </summary>
        public int GetHostVersion(String hostName)
        {
            Vim25Api.ManagedObjectReference hostMoref = GetHostMoref(hostName);
            if (null == hostMoref)
                return 0;

            return GetHostVersion(hostMoref);
        }


        /// <summary>
        /// 0 means "unknown": an unreadable version string, or one that does not have three parts.
        /// </summary>
        public int GetHostVersion(Vim25Api.ManagedObjectReference hostMoref)
        {
            int nVersion = 0;

            string version = GetHostVersionString(hostMoref, false);
            if (!string.IsNullOrEmpty(version))
                nVersion = ConvertVersionString(version);

            return nVersion;
        }

        /// <summary>
        /// Walks every datacenter's datastore folder tree from the root and returns entity
        /// properties plus datastore summaries for each object reached. It returns 1 with
        /// objContent set, or 0 when the call returns null or throws. strErr is not written here.
        /// </summary>
        public int GetAllManagedObjectForDS(ref string strErr, ref Vim25Api.ObjectContent[] objContent)
        {
            String strMethodName = "GetAllManagedObjectForDS";

            int result = 0;
            try
            {

                Vim25Api.TraversalSpec ts1 = new Vim25Api.TraversalSpec();
                ts1.type = "Datacenter";
                ts1.path = "datastoreFolder";
                ts1.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                ts1.selectSet[0].name = "traverseChild";
                // skip true on the datacenter hop keeps the datastoreFolder itself out of the
                // results while its children are walked.
                ts1.skip = true;

                Vim25Api.TraversalSpec ts2 = new Vim25Api.TraversalSpec();
                ts2.type = "Folder";
                ts2.path = "childEntity";
                ts2.name = "traverseChild";
                ts2.skip = false;
                ts2.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec(), ts1 };
                ts2.selectSet[0].name = ts2.name;

                Vim25Api.PropertySpec[] pspec = new Vim25Api.PropertySpec[2];

                pspec[0] = new Vim25Api.PropertySpec();
                pspec[0].all = true;
                pspec[0].type = "ManagedEntity";

                pspec[1] = new Vim25Api.PropertySpec();
                pspec[1].all = true;
                pspec[1].pathSet = new string[] { "summary" };
                pspec[1].type = "Datastore";

                Vim25Api.PropertyFilterSpec fSpec = new Vim25Api.PropertyFilterSpec();
                fSpec.propSet = pspec;
                fSpec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                fSpec.objectSet[0].obj = _mconnection.ServiceContent.rootFolder;
                fSpec.objectSet[0].skip = false;
                fSpec.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { ts2 };

                Vim25Api.ObjectContent[] pObjectContent = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { fSpec });

                if (pObjectContent != null)
                {
                    objContent = pObjectContent;
                    result = 1;
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "GetAllManagedObjects failed! - {0}", e.ToString());
            }
            return result;
        }

        public Vim25Api.ManagedObjectReference GetDatastoreMorefFromDatacenter(Vim25Api.ManagedObjectReference dcMoref, string strDSName)
        {
            Vim25Api.ObjectContent[] contents;

            if (GetDatastoreSummaryListFromMoref(dcMoref, out contents) == 0)
                return null;

            foreach (var content in contents)
            {
                foreach (var dynamicProperty in content.propSet)
                {
                    if (dynamicProperty.name == "summary")
                    {
                        var summary = (Vim25Api.DatastoreSummary)dynamicProperty.val;
                        if (summary.name.Equals(strDSName, StringComparison.OrdinalIgnoreCase))
                        {
                            return content.obj;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a datastore either by uuid, when strDSGUID is longer than one character, or by
        /// name ignoring case, with an optional check that hostMoref mounts it. It returns the
        /// first match, or null when nothing matches or an exception is logged.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetDatastoreMoref(string strDSName, string strDSGUID, Vim25Api.ManagedObjectReference hostMoref)
        {
            Vim25Api.ManagedObjectReference dataStoreMoref = null;
            string mLastError = "";

            // are we dealing with a datastore url?
            string dsName;
            // A name in bracket form is unwrapped, so "[ds1]" and "ds1" both search for ds1. The
            // uuid branch does not use this name at all.
            if (strDSName.StartsWith("[") && strDSName.EndsWith("]"))
                dsName = strDSName.Substring(1, strDSName.Length - 2);
            else
                dsName = strDSName;

            try
            {
                Vim25Api.ObjectContent[] objContent = new Vim25Api.ObjectContent[1];
                if (GetAllManagedObjectForDS(ref mLastError, ref objContent) == 0)
                {
                    mLastError = "GetAllManagedObjectForDs failed for ! ";
                    return dataStoreMoref;
                }

                // Datastores are compared in the order the server returned them. Folders and other
                // entities from the same walk are passed over by the type test.
                for (int i = 0; i < objContent.Length; i++)
                {
                    Vim25Api.ObjectContent obj = objContent[i];
                    dataStoreMoref = obj.obj;

                    if (dataStoreMoref.type.Equals("Datastore"))
                    {
                        foreach (var dynamicProperty in obj.propSet)
                        {
                            if (dynamicProperty.name == "summary")
                            {
                                Vim25Api.DatastoreSummary dataStoreSummary = (Vim25Api.DatastoreSummary)dynamicProperty.val;
                                if (dataStoreSummary == null)
                                {
                                    continue;
                                }
                                // For uuid matching, the uuid is cut from the summary url: a fixed
                                // number of leading characters and the trailing character are
                                // removed, with one prefix length for VMFS and another for NFS.
                                // Other datastore types leave the uuid empty and never match here.
                                if (strDSGUID.Length > 1)
                                {
                                    string dataStoreGUID = "";
                                    if (dataStoreSummary.type == "VMFS")
                                    {
                                        dataStoreGUID = dataStoreSummary.url.Substring(19, dataStoreSummary.url.Length - 19 - 1);
                                    }
                                    else if (dataStoreSummary.type == "NFS")
                                    {
                                        dataStoreGUID = dataStoreSummary.url.Substring(5, dataStoreSummary.url.Length - 5 - 1);
                                    }

                                    if (dataStoreGUID.Equals(strDSGUID))
                                    {
                                        return dataStoreMoref;
                                    }
                                }
                                else
                                {
                                    // On a name match without a host, the first datastore with
                                    // that name wins, even when several datacenters hold a
                                    // datastore of the same name.
                                    if (dataStoreSummary.name.Equals(dsName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // if we don't have a host, we have done our job
                                        if (hostMoref == null)
                                            return dataStoreMoref;

                                        // if we have a host, check to see if the datastore is mounted there
                                        Vim25Api.DatastoreHostMount[] retVal = (Vim25Api.DatastoreHostMount[])
                                                    _GetPropFromMoref(dataStoreMoref, "host");
                                        // Among datastores that share the name, this picks the one
                                        // whose host mount list includes hostMoref, comparing
                                        // moref Values.
                                        for (int j = 0; j < retVal.Length; j++)
                                        {
                                            if (retVal[j].key.Value.Equals(hostMoref.Value))
                                                return dataStoreMoref;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.error("Exception getting datastore moref - {0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Lists every Datacenter with its name, walking folders from the root, including folders
        /// nested under datacenters' host folders. It returns 1 with objContent set, or 0 on a null
        /// result or an exception.
        /// </summary>
        public int GetAllDatacenters(ref Vim25Api.ObjectContent[] objContent)
        {
            String strMethodName = "GetAllDatacenters";

            int result = 0;
            try
            {
                Vim25Api.TraversalSpec tspec1 = new Vim25Api.TraversalSpec();
                tspec1.type = "Datacenter";
                tspec1.path = "hostFolder";
                tspec1.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                tspec1.selectSet[0].name = "traverseChild";
                // Unlike the other hostFolder hops in this class, skip is false here. The host
                // folder is reported but, being a Folder, gets no properties, since only
                // Datacenter names are requested.
                tspec1.skip = false;

                Vim25Api.TraversalSpec tspec2 = new Vim25Api.TraversalSpec();
                tspec2.type = "Folder";
                tspec2.path = "childEntity";
                tspec2.name = "traverseChild";
                tspec2.skip = false;
                tspec2.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec(),tspec1 };
                tspec2.selectSet[0].name = tspec2.name;

                Vim25Api.PropertySpec[] pspec = new Vim25Api.PropertySpec[1];

                pspec[0] = new Vim25Api.PropertySpec();
                pspec[0].all = false;
                pspec[0].pathSet = new string[] { "name" };
                pspec[0].type = "Datacenter";

                Vim25Api.PropertyFilterSpec fSpec = new Vim25Api.PropertyFilterSpec();
                fSpec.propSet = pspec;
                fSpec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                fSpec.objectSet[0].obj = _mconnection.ServiceContent.rootFolder;
                fSpec.objectSet[0].skip = false;
                fSpec.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { tspec2 };

                Vim25Api.ObjectContent[] pObjectContent = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { fSpec });

                if (pObjectContent != null)
                {
                    objContent = pObjectContent;
                    result = 1;
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return 0;
            }
            return result;
        }

        /// <summary>
        /// A name containing '/' is treated as a full inventory path and resolved by the search
        /// index, for example "Folder1/DC1". Any other name is matched exactly against each
        /// datacenter's name. It returns null when nothing matches or on an exception.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetDatacenterMoref(string datacenterName)
        {
            String strMethodName = "GetDatacenterMoref";
            try
            {           
                if (!string.IsNullOrEmpty(datacenterName) && datacenterName.Contains("/"))
                {
                    Vim25Api.ManagedObjectReference moref = _mconnection.Service.FindByInventoryPath(
                        _mconnection.ServiceContent.searchIndex, datacenterName);
                    return moref;
                }
                else
                {
                    Vim25Api.ObjectContent[] datacenters = null;
                    if (GetAllDatacenters(ref datacenters) == 0)
                        return null;

                    if (datacenters != null)
                    {
                        foreach (var datacenter in datacenters)
                        {
                            // propSet[0] is the only requested property, the name. The comparison
                            // is ordinal and case-sensitive, so "dc1" does not match "DC1".
                            if (datacenter.propSet[0].val.Equals(datacenterName))
                            {
                                return datacenter.obj;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Climbs through cached parents until it reaches a Datacenter and returns it. It returns
        /// null when the start object is itself a Datacenter, and also when the climb runs off the
        /// top, because a null parent throws and the catch logs it.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetDatacenterMorefFromHostMoref(Vim25Api.ManagedObjectReference hostMoref)
        {
            String strMethodName = "GetDatacenterMorefFromHostMoref";

            Vim25Api.ManagedObjectReference datacenterMoref = null;
            Vim25Api.ManagedObjectReference parent;

            try
            {
                parent = new Vim25Api.ManagedObjectReference();
                // Each step replaces hostMoref with its parent, so this works from any depth:
                // host, cluster, folder or VM folder.
                while (hostMoref.type.Equals("Datacenter") != true)
                {
                    parent = GetMorefParent(hostMoref);
                    if (parent.type.Equals("Datacenter"))
                    {
                        datacenterMoref = parent;
                        break;
                    }
                    hostMoref = parent;
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
            }

            return datacenterMoref;
        }

        /// <summary>
        /// Goes from a VM to its host through the summary's runtime, then up to the datacenter. A
        /// VM whose host cannot be read returns null.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetDatacenterMorefFromVMMoref(Vim25Api.ManagedObjectReference vmMoref)
        {
            String strMethodName = "GetDatacenterMorefFromVMMoref";
            try
            {
                Vim25Api.ManagedObjectReference hostMoref = GetHostMorefFromVMMoref(vmMoref);
                if (hostMoref == null)
                    return null;

                return GetDatacenterMorefFromHostMoref(hostMoref);
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the first device whose label matches exactly and case-sensitively, for example
        /// "Hard disk 1", or null. A device with no deviceInfo or no label throws to the caller.
        /// </summary>
        public Vim25Api.VirtualDevice GetDeviceFromLabel(string label, ref Vim25Api.VirtualDevice[] devices)
        {
            for (int i = 0; i < devices.Length; i++)
                if (devices[i].deviceInfo.label.Equals(label))
                    return devices[i];
            return null;
        }

        /// <summary>
        /// Same search as the array form, over VirtualHardware.device.
        /// </summary>
        public Vim25Api.VirtualDevice GetDeviceFromLabel(string label, Vim25Api.VirtualHardware hardware)
        {
            for (int i = 0; i < hardware.device.Length; i++)
                if (hardware.device[i].deviceInfo.label.Equals(label))
                    return hardware.device[i];
            return null;
        }

        /// <summary>
        /// Fills vmInfo from the VM's device list: disks, the SCSI controller, network cards, video
        /// memory and the VMIROM flag. It returns 1 after a full pass, or 0 for a missing hardware
        /// or device list or when any device throws. vmInfo keeps whatever was filled before an
        /// exception.
        /// </summary>
        public int GetVMHardwareInfoArr(string vmName, ref SVMInfoLib vmInfo, Vim25Api.VirtualHardware hardware)
        {
            int rc = 0;

            if (hardware == null)
                return rc;
            if (hardware.device == null)
                return rc;

            try
            {
                for (int i = 0; i < hardware.device.Length; i++)
                {
                    Type objType = hardware.device[i].GetType();
                    logger.DebugLvl("vmConfigInfo.hardware.device", 30, "VM={0} type={1} summary={2}", vmName, objType.Name.ToString(),
                        hardware.device[i].deviceInfo.summary.ToString());
                    // This test stands on its own and is not part of the else-if chain below, so a
                    // VMIROM device also runs through the type checks that follow.
                    if (objType.Name.Equals("VirtualMachineVMIROM"))
                    {
                        vmInfo.supportPVEnabled = true;
                    }
                    if (objType.Name.Equals("VirtualMachineVideoCard"))
                    {
                        Vim25Api.VirtualMachineVideoCard videoCard = (Vim25Api.VirtualMachineVideoCard)hardware.device[i];
                        if (videoCard != null)
                        {
                            vmInfo.videoRamSizeInKb = videoCard.videoRamSizeInKB;
                        }
                    }
                    else if (objType.Name.Equals("VirtualDisk"))
                    {
                        Vim25Api.VirtualDisk virtualDisk = (Vim25Api.VirtualDisk)hardware.device[i];
                        SDiskLib diskLib = new SDiskLib();
                        // capacityInKB × 1024 gives bytes; for example 10485760 KB becomes
                        // 10737418240 bytes, which is 10 GiB.
                        diskLib.llMaxSizeInBytes = virtualDisk.capacityInKB * 1024;
                        diskLib.strLabel = virtualDisk.deviceInfo.label;

                        // Find the controller associated with this disk
                        Vim25Api.VirtualDevice controller = Array.Find(hardware.device, (Vim25Api.VirtualDevice e) =>
                        {
                            if (e.key == virtualDisk.controllerKey)
                                return true;
                            return false;
                        });
                        // Every controller that is not IDE is reported as "scsi", including SATA,
                        // NVMe, and the case where no controller with that key exists.
                        diskLib.strControllerType = ((controller is Vim25Api.VirtualIDEController) ? "ide" : "scsi");

                        // Only disks with flat-version-2 backing are added to diskList. Disks with
                        // other backings, such as raw device mappings, are skipped and their
                        // controller is never recorded.
                        if (virtualDisk.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo"))
                        {
                            Vim25Api.VirtualDiskFlatVer2BackingInfo backingInfo = (Vim25Api.VirtualDiskFlatVer2BackingInfo)virtualDisk.backing;
                            if (backingInfo != null)
                            {
                                diskLib.strFileName = backingInfo.fileName;
                                // The mode flags are substring tests, so "independent_persistent"
                                // sets both nPersistentMode and nIndependentMode to 1.
                                if (backingInfo.diskMode.Contains("persistent"))
                                    diskLib.nPersistentMode = 1;
                                else
                                    diskLib.nPersistentMode = 0;
                                if (backingInfo.diskMode.Contains("independent"))
                                    diskLib.nIndependentMode = 1;
                                else
                                    diskLib.nIndependentMode = 0;
                                if (backingInfo.thinProvisioned)
                                    diskLib.nThinProvisioned = 1;
                                else
                                    diskLib.nThinProvisioned = 0;
                            }
                            vmInfo.diskList.Add(diskLib);
                        }
                    }
                    else if (objType.Name.Equals("VirtualLsiLogicController"))
                    {
                        // The four SCSI branches write to the same scsiController record, so when
                        // a VM has several SCSI controllers the last one in device order is the
                        // one kept.
                        Vim25Api.VirtualLsiLogicController vlc = (Vim25Api.VirtualLsiLogicController)hardware.device[i];
                        vmInfo.scsiController.label = vlc.deviceInfo.label;
                        vmInfo.scsiController.summary = vlc.deviceInfo.summary;
                        vmInfo.scsiController.key = vlc.key;
                    }
                    else if(objType.Name.Equals("ParaVirtualSCSIController"))
                    {
                        Vim25Api.ParaVirtualSCSIController vlc = (Vim25Api.ParaVirtualSCSIController)hardware.device[i];
                        vmInfo.scsiController.label = vlc.deviceInfo.label;
                        vmInfo.scsiController.summary = vlc.deviceInfo.summary;
                        vmInfo.scsiController.key = vlc.key;
                    }
                    else if (objType.Name.Equals("VirtualBusLogicController"))
                    {
                        Vim25Api.VirtualBusLogicController bus = (Vim25Api.VirtualBusLogicController)hardware.device[i];
                        vmInfo.scsiController.label = bus.deviceInfo.label;
                        vmInfo.scsiController.summary = bus.deviceInfo.summary;
                        vmInfo.scsiController.key = bus.key;
                    }
                    else if(objType.Name.Equals("VirtualLsiLogicSASController"))
                    {
                        Vim25Api.VirtualLsiLogicSASController vlc = (Vim25Api.VirtualLsiLogicSASController)hardware.device[i];
                        vmInfo.scsiController.label = vlc.deviceInfo.label;
                        vmInfo.scsiController.summary = vlc.deviceInfo.summary;
                        vmInfo.scsiController.key = vlc.key;
                    }
                    else if (hardware.device[i] is Vim25Api.VirtualEthernetCard)
                    {
                        Vim25Api.VirtualEthernetCard eCard = hardware.device[i] as Vim25Api.VirtualEthernetCard;
                        SVMNetworkCardLib vmNetworkCard = new SVMNetworkCardLib();
                        vmNetworkCard.label = eCard.deviceInfo.label;
                        vmNetworkCard.networkName = eCard.deviceInfo.summary;
                        vmNetworkCard.macAddress = eCard.macAddress;
                        vmNetworkCard.key = eCard.key;
                        // A card with no connectable info is reported as disconnected.
                        if(eCard.connectable!=null)
                            vmNetworkCard.isConnected = eCard.connectable.connected;
                        else
                            vmNetworkCard.isConnected = false;
                        vmInfo.networkCards.Add(vmNetworkCard);
                    }
                }
                rc = 1;
            }
            catch (Exception e)
            {
                logger.Debug("vmConfigInfo.hardware.device", "VM={0}: Exception while accessing devices - {1}:{2}", 
                    vmName, e.GetType(), e.ToString());
            }
            return rc;
        }

        /// <summary>
        /// Returns the VM's current snapshot moref, or null when the VM has no snapshot info.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetCurrentVMSnapshot(Vim25Api.ManagedObjectReference vmMoRef)
        {
            var snapshotInfo = (Vim25Api.VirtualMachineSnapshotInfo)_GetPropFromMoref(vmMoRef, "snapshot");
            if (snapshotInfo == null)
                return null;
            return snapshotInfo.currentSnapshot;
        }

        /// <summary>
        /// Resolves the VM through the cached name and uuid lookup, then returns its current
        /// snapshot.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetCurrentVMSnapshot(String strVMName, String strVMGuid)
        {
            String strMethodName = "GetLatestVMSnapshot";

            // Get Moref using VM Name
            Vim25Api.ManagedObjectReference vmMoRef = _GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoRef == null)
            {
                logger.Error(strMethodName, "Could not find VM {0}", strVMName);
                return null;
            }

            return GetCurrentVMSnapshot(vmMoRef);
        }

        /// <summary>
        /// Searches the snapshot tree breadth-first. A non-zero id is matched against the snapshot
        /// id alone. An id of 0 needs both the exact name and the exact createTime. It returns null
        /// when nothing matches. There is no catch, so a VM without snapshot info throws to the
        /// caller.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetVmSnapshot(Vim25Api.ManagedObjectReference vmMoRef, String snapshotName, DateTime creationTime, int id)
        {
            var snapshotInfo = (Vim25Api.VirtualMachineSnapshotInfo)_GetPropFromMoref(vmMoRef, "snapshot");

            // The queue holds whole child lists. Each pass removes the first list, scans its
            // entries and appends their child lists, so shallower snapshots are checked before
            // deeper ones.
            List<Vim25Api.VirtualMachineSnapshotTree[]> queue = new List<Vim25Api.VirtualMachineSnapshotTree[]> {snapshotInfo.rootSnapshotList};
            while (queue.Count > 0)
            {
                var snapshots = queue[0];
                queue.RemoveAt(0);
                for (int i = 0; i < snapshots.Length; i++)
                {
                    if (snapshots[i].childSnapshotList != null && snapshots[i].childSnapshotList.Length != 0)
                        queue.Add(snapshots[i].childSnapshotList);
                    if (id != 0)
                    {
                        if (id == snapshots[i].id)
                        {
                            return snapshots[i].snapshot;
                        }
                    }
                    else
                    {
                        // The creation time must be exactly equal, down to the tick, so a time
                        // rounded to seconds by the caller does not match.
                        if (snapshotName == snapshots[i].name && creationTime == snapshots[i].createTime)
                        {
                            return snapshots[i].snapshot;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Name-and-time form; the id 0 passed here switches GetVmSnapshot to that mode.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetVmSnapshot(Vim25Api.ManagedObjectReference vmMoRef, String snapshotName, DateTime creationTime)
        {
            return GetVmSnapshot(vmMoRef, snapshotName, creationTime, 0);
        }



        /// <summary>
        /// Builds a record in which every field the VM-creation code examines holds a "not set"
        /// marker: "" for strings, empty lists, and -2 for counts and sizes. BuildDeviceConfigSpec
        /// changes memory, CPUs or NIC count only for values above 0, or at least 0 for NICs, so -2
        /// leaves the VM's current value alone.
        /// </summary>
        public SVMInfoLib new_SVMInfoLib()
        {
            SVMInfoLib vmInfo = new SVMInfoLib();

            // This initialization is custom because we need to know if they were set
            // otherwise we will do stuff in the VM creation that is not expected
            vmInfo.strName = "";
            vmInfo.strGuestOSName = "";
            vmInfo.strConfigFile = "";
            vmInfo.strMoRef = "";
            vmInfo.strUuid = "";
            vmInfo.diskList = new List<SDiskLib>();
            vmInfo.diskControllerList = new List<SDiskControllerLib>();
            vmInfo.networkCards = new List<SVMNetworkCardLib>();
            vmInfo.scsiController = new VMScsiController();
            vmInfo.dataStores = new List<VMSVDataStore>();
            vmInfo.strDataCenterName = "";
            vmInfo.strDataCenterPath = "";
            vmInfo.numOfCPU = -2;
            vmInfo.numDisks = -2;
            vmInfo.memorySizeInMB = -2;
            vmInfo.memoryResvInMB = -2;
            vmInfo.vmVersion = "";
            vmInfo.changeTrackingEnabled = false;
            vmInfo.memoryReservation = -2;
            vmInfo.numEthernetCards = -2;
            vmInfo.toolsVersion = -2;
            vmInfo.connectionState = 0;
            vmInfo.faultToleranceState = 0;
            vmInfo.faultToleranceRole = 0;
            vmInfo.poweredState = -2;
            vmInfo.bootTime = "";
            vmInfo.memoryLimit = -2;
            vmInfo.memoryShares = -2;
            vmInfo.ipAddress = "";
            vmInfo.dnsHostName = "";
            vmInfo.toolsStatus = -2;
            vmInfo.hostMorefString = "";
            vmInfo.hostName = "";
            vmInfo.hostVersion = "";
            vmInfo.hostFullVersion = "";
            vmInfo.hostConnectionState = 0;
            vmInfo.clusterMorefString = "";
            vmInfo.clusterName = "";
            vmInfo.strGuestOSVersion = "";
            vmInfo.workingLocation = "";
            vmInfo.notSharedStorage = -2;
            vmInfo.memoryOverheadLimit = -2;
            vmInfo.vAppEnabled = false;
            vmInfo.supportPVEnabled = false;
            vmInfo.vmPaths = new List<string>();
            vmInfo.GxStubReparseData = "";
            vmInfo.strToolsStatus = "";
            vmInfo.strFirmware = "";
            vmInfo.guestSize = 0;
            vmInfo.vmStoragePolicyName = "";
            vmInfo.vmStoragePolicyId = "";
            return vmInfo;
        }
        /// <summary>
        /// One walk from the root that returns name and parent for every folder, datacenter,
        /// compute resource and cluster, plus runtime for every host. Callers can rebuild the tree
        /// by following the parent links. It returns 1 with objContent set, or 0 on a null result
        /// or an exception.
        /// </summary>
        public Int32 GetInventoryObjects(ref Vim25Api.ObjectContent[] objContent)
        {
            String strMethodName = "GetInventoryObjects";

            int result = 0;
            try
            {

                Vim25Api.TraversalSpec traversalSpec = new Vim25Api.TraversalSpec();
                traversalSpec.type = "ClusterComputeResource";
                traversalSpec.path = "host";
                traversalSpec.name = "traverseCluster";
                traversalSpec.skip = false;

                Vim25Api.TraversalSpec traversal1Spec = new Vim25Api.TraversalSpec();
                traversal1Spec.type = "ComputeResource";
                traversal1Spec.path = "host";
                traversal1Spec.name = "traverseCompute";
                traversal1Spec.skip = false;

                Vim25Api.TraversalSpec traversal3Spec = new Vim25Api.TraversalSpec();
                traversal3Spec.type = "Datacenter";
                traversal3Spec.path = "hostFolder";
                traversal3Spec.skip = false;
                traversal3Spec.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec() };
                traversal3Spec.selectSet[0].name = "traverseChild";

                Vim25Api.TraversalSpec traversalSpec1 = new Vim25Api.TraversalSpec();
                traversalSpec1.type = "Folder";
                traversalSpec1.path = "childEntity";
                traversalSpec1.name = "traverseChild";
                traversalSpec1.skip = false;
                // The folder rule links to itself, to the datacenter-to-host-folder hop, and to
                // both compute-resource-to-host hops, so hosts are reached whether standalone or
                // clustered.
                traversalSpec1.selectSet = new Vim25Api.SelectionSpec[] { new Vim25Api.SelectionSpec(), traversal3Spec, traversalSpec, traversal1Spec };
                traversalSpec1.selectSet[0].name = traversalSpec1.name;

                Vim25Api.PropertySpec[] propertySpec = new Vim25Api.PropertySpec[5];

                propertySpec[0] = new Vim25Api.PropertySpec();
                propertySpec[0].all = false;
                propertySpec[0].pathSet = new string[] { "name", "parent" };
                propertySpec[0].type = "ComputeResource";

                propertySpec[1] = new Vim25Api.PropertySpec();
                propertySpec[1].all = false;
                propertySpec[1].pathSet = new string[] { "name", "parent" };
                propertySpec[1].type = "ClusterComputeResource";

                propertySpec[2] = new Vim25Api.PropertySpec();
                propertySpec[2].all = false;
                propertySpec[2].pathSet = new string[] { "name", "parent" };
                propertySpec[2].type = "Datacenter";

                propertySpec[3] = new Vim25Api.PropertySpec();
                propertySpec[3].all = false;
                propertySpec[3].pathSet = new string[] { "name", "parent" };
                propertySpec[3].type = "Folder";

                propertySpec[4] = new Vim25Api.PropertySpec();
                propertySpec[4].all = false;
                propertySpec[4].pathSet = new string[] { "name", "parent", "runtime" };
                propertySpec[4].type = "HostSystem";

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = propertySpec;
                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = _mconnection.ServiceContent.rootFolder;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { traversalSpec1 };

                Vim25Api.ObjectContent[] contents = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });

                if (contents != null)
                {
                    objContent = contents;
                    result = 1;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.ToString());
                return result;
            }
            return result;
        }

        /// <summary>
        /// Returns the host's datacenter name and its inventory path from the top-level folder, for
        /// example ("DC1", "East/DC1"), with the pair cached per host. It returns false when the
        /// host has no parent or on an exception. When no Datacenter is found above the host, it
        /// returns true with both strings empty and nothing cached.
        /// </summary>
        public bool GetHostDatacenter(Vim25Api.ManagedObjectReference hostMoref, out String strDatacenterName, out String strDatacenterPath)
        {
            String strMethodName = "GetHostDatacenter";

            strDatacenterName = "";
            strDatacenterPath = "";
            try
            {
                if (m_hostDatacenterCache.ContainsKey(hostMoref.Value.ToString()))
                {
                    strDatacenterName = m_hostDatacenterCache[hostMoref.Value.ToString()].Item1;
                    strDatacenterPath = m_hostDatacenterCache[hostMoref.Value.ToString()].Item2;
                    return true;
                }

                var parent = GetMorefParent(hostMoref);
                if (parent == null)
                    return false;

                // Climbs from the host's parent upward; the first Datacenter found ends the climb.
                for (var curr = parent; curr != null; curr = GetMorefParent(curr))
                {
                    if (curr.type == "Datacenter")
                    {
                        // Builds the path from the datacenter's ancestors, skipping the topmost
                        // one, whose own parent is null. For example, root → folder "East" → DC1:
                        // "East" is prepended and the root is skipped, giving "East/" before the
                        // name is appended.
                        var pathRoot = GetMorefParent(curr);
                        Vim25Api.ManagedObjectReference pathRootParent = null;
                        while (pathRoot != null)
                        {
                            pathRootParent = GetMorefParent(pathRoot);
                            if (pathRootParent != null)
                            {
                                // Each name is prepended, so while the climb goes upward the
                                // string still reads from the top down.
                                var oldDatacenterPath  = strDatacenterPath;
                                strDatacenterPath = GetMorefName(pathRoot);
                                strDatacenterPath = strDatacenterPath + "/";
                                strDatacenterPath = strDatacenterPath + oldDatacenterPath;
                            }
                            pathRoot = pathRootParent;                            
                        }

                        strDatacenterName = GetMorefName(curr);
                        strDatacenterPath = strDatacenterPath + strDatacenterName;
                        // Only a successful find is cached. Hosts with no datacenter above them
                        // are looked up again on every call.
                        m_hostDatacenterCache[hostMoref.Value.ToString()] = new Tuple<string, string>(strDatacenterName, strDatacenterPath);
                        break;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception Geting Host Datacenter - {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Walks a slash-separated resource pool path from a root pool, matching one child name per
        /// level. For "/A/B": the name "A" is found under the root, the rest "A/B" is passed on,
        /// the next level takes "B", and "B" alone ends at that pool. It returns null when a name
        /// is missing at any level.
        /// </summary>
        Vim25Api.ManagedObjectReference FindResourcePoolRecursively(
                            string resourcePoolPath,
                            Vim25Api.ManagedObjectReference rootResourcePool, ref bool isVApp)
        {
            // isVApp is only ever set, never cleared. It becomes true when any pool on the path,
            // including the final one, is a VirtualApp.
            if (rootResourcePool.type == "VirtualApp")
                isVApp = true;

            // "" and "/" both mean the root pool itself.
            if (resourcePoolPath.Length == 0 || resourcePoolPath.Equals("/"))
                return rootResourcePool;

            // A path segment without any '/' also ends the walk at the current pool, which is what
            // stops the recursion once the last name has been used.
            int nIndex = resourcePoolPath.IndexOf('/');
            if (nIndex == -1)
                return rootResourcePool;

            string resourcePoolName, resourcePoolSubPath;
            resourcePoolSubPath = resourcePoolPath.Substring(nIndex + 1);

            // The name is the text between the first and second '/'. For "/A/B" the remainder is
            // "A/B" and the name is "A".
            nIndex = resourcePoolSubPath.IndexOf('/');
            if (nIndex == -1)
               resourcePoolName = resourcePoolSubPath;
            else
               resourcePoolName = resourcePoolSubPath.Substring(0, nIndex);

            // Child pools are read from the server at every level, without caching. Names are
            // compared case-sensitively, and a pool with no children throws inside the foreach,
            // which the public callers' catch turns into null.
            Vim25Api.ManagedObjectReference[] resourcePoolMorefs = (Vim25Api.ManagedObjectReference[])
                _GetPropFromMoref(rootResourcePool, "resourcePool");
            foreach (var resourcePoolMoref in resourcePoolMorefs)
            {
                string n = (string)_GetPropFromMoref(resourcePoolMoref, "name");
                if (n == resourcePoolName)
                    return FindResourcePoolRecursively(resourcePoolSubPath, resourcePoolMoref, ref isVApp);
            }

            return null;
        }

        /// <summary>
        /// Starts at the host's parent compute resource and walks the given path from that
        /// resource's root pool.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetResourcePoolMorefFromHostAndPath(Vim25Api.ManagedObjectReference hostMoref,
            string resourcePoolPath, out bool isVApp)
        {
            String strMethodName = "GetResourcePoolMorefFromHostAndPath";

            isVApp = false;
            try
            {
                // A host's parent is its ComputeResource or ClusterComputeResource, and its
                // resourcePool property is the root pool of that resource.
                Vim25Api.ManagedObjectReference computeResource = GetMorefParent(hostMoref);
                Vim25Api.ManagedObjectReference rootResourcePool = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(computeResource, "resourcePool");

                return FindResourcePoolRecursively(resourcePoolPath, rootResourcePool, ref isVApp);
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception Finding Resource Pool {0} - {1}", resourcePoolPath, e.ToString());
                return null;
            }

        }

        /// <summary>
        /// Same walk as GetResourcePoolMorefFromHostAndPath, starting from a cluster's root pool
        /// directly.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetResourcePoolMorefFromClusterAndPath(Vim25Api.ManagedObjectReference clusterComputeResourceMoref,
                string resourcePoolPath, out bool isVApp)
        {
            String strMethodName = "GetResourcePoolMorefFromClusterAndPath";

            isVApp = false;
            try
            {
                Vim25Api.ManagedObjectReference rootResourcePool = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(clusterComputeResourceMoref, "resourcePool");
                return FindResourcePoolRecursively(resourcePoolPath, rootResourcePool, ref isVApp);
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception Finding Resource Pool {0} - {1}", resourcePoolPath, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Decides Windows versus other guests by asking the VM's current host which guest OS
        /// descriptor matches the VM's guestId, and whether that descriptor's family is
        /// windowsGuest. It returns false whenever any lookup on the way fails.
        /// </summary>
        private bool IsCustomizeWindowsVM(SVMInfoLib vmInfo, Vim25Api.VirtualMachineConfigInfo vmConfigInfo)
        {
            Vim25Api.ManagedObjectReference hostMoref = GetHostMorefFromVMMoref(vmInfo.moRef);
            if (hostMoref == null)
                return false;

            Vim25Api.ManagedObjectReference envBrowser = GetHostEnvironmentBrowser(hostMoref);
            if (envBrowser == null)
                return false;

            // QueryConfigOption is asked for this specific host, so the descriptor list matches
            // what that host supports.
            Vim25Api.VirtualMachineConfigOption configOption = _mconnection.Service.QueryConfigOption(envBrowser, null, hostMoref);
            if (configOption == null)
            {
                logger.error("QueryConfigOption failed for host [{0}]", hostMoref.Value);
                return false;
            }

            foreach (var guestOSDescriptor in configOption.guestOSDescriptor)
            {
                // guestId matching ignores case. The first matching descriptor decides the answer.
                if (string.Compare(guestOSDescriptor.id, vmConfigInfo.guestId, true) == 0)
                {
                    logger.debug("Found that OS [{0}] is a [{1}]", guestOSDescriptor.id, guestOSDescriptor.family);
                    if (string.Compare(guestOSDescriptor.family, "windowsGuest", true) == 0)
                        return true;
                    else
                        return false;
                }
            }

            logger.error("Host [{0}] does not recognize guest os [{1}]", hostMoref.Value, vmConfigInfo.guestId);
            return false;
        }

        /// <summary>
        /// Fills custSpec for a guest customization. Every NIC gets DHCP. Windows guests get a
        /// sysprep identity, with the admin password when one is given. Other guests get a Linux
        /// prep identity using the VM's own name as host name. It returns 1 when the VM reports no
        /// tools version, otherwise 0.
        /// </summary>
        private Int32 BuildCustomizationSpec(ref SVMInfoLib vmInfo, string strAdminPass,
                    ref Vim25Api.VirtualMachineConfigInfo vmConfigInfo, ref Vim25Api.CustomizationSpec custSpec)
        {
            String strMethodName = "BuildCustomizationSpec";

            int retVal = 0;

            // Customization is refused when the tools version is not reported, and custSpec is
            // left untouched in that case.
            if(!vmConfigInfo.tools.toolsVersionSpecified)
            {
                logger.Error(strMethodName, "VMWare tools not installed on VM [{0}], can't customize it.", vmConfigInfo.name);
                return 1;
            }

            custSpec.globalIPSettings = new Vim25Api.CustomizationGlobalIPSettings();
            logger.Debug(strMethodName, "Configuring {0} NICs", vmInfo.numEthernetCards);
            // One DHCP adapter mapping is made per counted NIC, in adapter order. The count comes
            // from vmInfo.numEthernetCards, so it must be filled in before this is called.
            custSpec.nicSettingMap = new Vim25Api.CustomizationAdapterMapping[vmInfo.numEthernetCards];
            for (int i = 0; i < vmInfo.numEthernetCards; i++)
            {
                custSpec.nicSettingMap[i] = new Vim25Api.CustomizationAdapterMapping();
                custSpec.nicSettingMap[i].adapter = new Vim25Api.CustomizationIPSettings();
                custSpec.nicSettingMap[i].adapter.ip = new Vim25Api.CustomizationDhcpIpGenerator();
            }

            // The OS family comes from the host's descriptor for the VM's guestId, not from the
            // guest name string.
            if (IsCustomizeWindowsVM(vmInfo, vmConfigInfo))
            {
                logger.Debug(strMethodName, "[{0}] is a Windows VM.", vmConfigInfo.name);
                custSpec.identity = new Vim25Api.CustomizationSysprep();
                ((Vim25Api.CustomizationSysprep)custSpec.identity).userData = new Vim25Api.CustomizationUserData();
                ((Vim25Api.CustomizationSysprep)custSpec.identity).userData.computerName = new Vim25Api.CustomizationVirtualMachineName();
                ((Vim25Api.CustomizationSysprep)custSpec.identity).userData.fullName = "admin";
                ((Vim25Api.CustomizationSysprep)custSpec.identity).userData.orgName = "MyCompany";
                ((Vim25Api.CustomizationSysprep)custSpec.identity).userData.productId = "";
                ((Vim25Api.CustomizationSysprep)custSpec.identity).licenseFilePrintData = new Vim25Api.CustomizationLicenseFilePrintData();
                ((Vim25Api.CustomizationSysprep)custSpec.identity).licenseFilePrintData.autoMode = new Vim25Api.CustomizationLicenseDataMode();
                ((Vim25Api.CustomizationSysprep)custSpec.identity).identification = new Vim25Api.CustomizationIdentification();
                ((Vim25Api.CustomizationSysprep)custSpec.identity).guiUnattended = new Vim25Api.CustomizationGuiUnattended();
                // Without a password the password element stays unset, so no admin password is set
                // during customization.
                if (strAdminPass != null)
                {
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiUnattended.password = new Vim25Api.CustomizationPassword();
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiUnattended.password.plainText = true;
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiUnattended.password.value = strAdminPass;
                }
                ((Vim25Api.CustomizationSysprep)custSpec.identity).guiUnattended.autoLogon = true;
                ((Vim25Api.CustomizationSysprep)custSpec.identity).guiUnattended.autoLogonCount = 1;

                // These four guest ids get a command that enables the local administrator account;
                // all other Windows guests get a firewall command instead. Both lists run the same
                // registry change for remote desktop.
                if (vmConfigInfo.guestId.Equals("winVistaGuest") ||
                    vmConfigInfo.guestId.Equals("winVista64Guest") ||
                        vmConfigInfo.guestId.Equals("windows7Guest") ||
                            vmConfigInfo.guestId.Equals("windows7_64Guest"))
                {
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiRunOnce = new Vim25Api.CustomizationGuiRunOnce();
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiRunOnce.commandList =
                                    new string[] { "net user administrator /active:yes",
                                            "reg add \"HKLM\\System\\CurrentControlSet\\Control\\Terminal Server\" " +
                                " /v fDenyTSConnections /t REG_DWORD /d 0 /f"};
                }
                else
                {
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiRunOnce = new Vim25Api.CustomizationGuiRunOnce();
                    ((Vim25Api.CustomizationSysprep)custSpec.identity).guiRunOnce.commandList =
                                    new string[] { "netsh firewall set service remotedesktop enable",
                                          "reg add \"HKLM\\System\\CurrentControlSet\\Control\\Terminal Server\" " +
                                " /v fDenyTSConnections /t REG_DWORD /d 0 /f"};
                }
                // changeSID true asks sysprep to generate a new security identifier for the
                // machine.
                custSpec.options = new Vim25Api.CustomizationWinOptions();
                ((Vim25Api.CustomizationWinOptions)custSpec.options).changeSID = true;
            }
            else
            {
                logger.Debug(strMethodName, "[{0}] is a non-Windows VM.", vmConfigInfo.name);
                // The Linux identity names the host after the VM. Its domain is the fixed string
                // given below.
                custSpec.identity = new Vim25Api.CustomizationLinuxPrep();
                ((Vim25Api.CustomizationLinuxPrep)custSpec.identity).hostName = new Vim25Api.CustomizationVirtualMachineName();
                ((Vim25Api.CustomizationLinuxPrep)custSpec.identity).domain = "UNIXDOMAIN";
            }
            return retVal;
        }

        /// <summary>
        /// Public entry: reads the VM's config, then builds the spec. It returns 1 when the config
        /// cannot be read, otherwise the result of the private overload.
        /// </summary>
        public Int32 BuildCustomizationSpec(ref SVMInfoLib vmInfo, string strAdminPass,
                    ref Vim25Api.CustomizationSpec custSpec)
        {
            String strMethodName = "BuildCustomizationSpec";
            Vim25Api.VirtualMachineConfigInfo vmConfigInfo = new Vim25Api.VirtualMachineConfigInfo();
            if (!GetVMConfig(vmInfo.moRef, ref vmConfigInfo) || vmConfigInfo == null)
            {
                logger.Error(strMethodName, "Unable to get VM configuration for VM MoRef [{0}]", vmInfo.moRef.ToString());
                return 1;
            }
 
            return BuildCustomizationSpec(ref vmInfo, strAdminPass, ref vmConfigInfo, ref custSpec);
        }

        /// <summary>
        /// Builds one record per disk controller on the VM, each with the unit numbers already
        /// taken by its disks and CD-ROMs. AllocateUnitNumber later picks free units from these
        /// lists. A VM whose config cannot be read throws to the caller.
        /// </summary>
        private void GetVMDiskControllerList(Vim25Api.ManagedObjectReference vmMoRef, ref List<SDiskControllerLib> storageControllers)
        {
            const string logtag = "GetVMDiskControllerList";
            Vim25Api.VirtualMachineConfigInfo vmConfigInfo = (Vim25Api.VirtualMachineConfigInfo)_GetPropFromMoref(vmMoRef, "config");

            // First pass: only devices that FillDiskControllerInfo recognises as SCSI, IDE, SATA
            // or NVMe controllers are kept, each with an empty list of used units.
            foreach (Vim25Api.VirtualDevice vDevice in vmConfigInfo.hardware.device)
            {
                SDiskControllerLib diskController = new SDiskControllerLib();
                if (FillDiskControllerInfo(vDevice, ref diskController))
                {
                    diskController.allocatedUnitNumberList = new List<int>();
                    storageControllers.Add(diskController);
                }
            }

            // Second pass: each disk or CD-ROM marks its unit as used on the controller with the
            // same key. A device whose controller was not kept in the first pass is ignored.
            foreach (Vim25Api.VirtualDevice vDevice in vmConfigInfo.hardware.device)
            {
                if (vDevice is Vim25Api.VirtualDisk || vDevice is Vim25Api.VirtualCdrom)
                {
                    for (int i = 0; i < storageControllers.Count; i++)
                    {
                        if (storageControllers[i].key == vDevice.controllerKey)
                        {
                            storageControllers[i].allocatedUnitNumberList.Add(vDevice.unitNumber);
                            break;
                        }
                    }
                }
            }

            logger.Debug(logtag, "In use unit numbers.");
            foreach (var controller in storageControllers)
            {
                logger.Debug(logtag, "Controller type [{0}], key [{1}], bus number [{2}], busy unit numbers[{3}]",
                    controller.strControllerType, controller.key.ToString(), controller.nControllerBusNumber.ToString(),
                    string.Join(", ", controller.allocatedUnitNumberList));
            }
        }

        /// <summary>
        /// Number of devices allowed per controller: 2 for IDE, 30 for SATA, 15 for NVMe, 64 for
        /// paravirtual SCSI and 16 for any other SCSI. An unknown type gives 0, so
        /// AllocateUnitNumber can never allocate on it.
        /// </summary>
        private int GetMaxDeviceCount(string strControllerType, string strSCSIControllerType)
        {
            if (strControllerType == "ide")
                return 2;
            else if (strControllerType == "sata")
                return 30;
            else if (strControllerType == "nvme")
                return 15;
            else if (strControllerType == "scsi")
            {
                switch (strSCSIControllerType)
                {
                    case "ParaVirtualSCSIController":
                        return 64;
                    default:
                        return 16;
                }
            }
            return 0;
        }

        /// <summary>
        /// Picks a free unit number on the controller and records it as used. IDE uses 0 or 1.
        /// Other types take the first gap in the sorted list, or the next number after the highest.
        /// Example: used {0,1,3} gives 2; used {0,1,2} gives 3. On SCSI, unit 7 is the controller's
        /// own and is never given: used {0..6} gives 8. Returns false when the controller is full.
        /// </summary>
        private bool AllocateUnitNumber(ref SDiskControllerLib controller, out int unitNumber)
        {
            // The maximum counts every entry in the list, including the reserved SCSI unit 7 once
            // it is added below.
            int maxDeviceCount = GetMaxDeviceCount(controller.strControllerType, controller.strScsiControllerType);
            unitNumber = -1;
            // Once a SCSI unit is in use, the controller's own unit 7 counts as used too, so
            // neither the gap search nor the number after the highest can give it.
            if (controller.strControllerType == "scsi" && controller.allocatedUnitNumberList.Count > 0 &&
                !controller.allocatedUnitNumberList.Contains(7))
                controller.allocatedUnitNumberList.Add(7);
            // Checks the size of the list, not the highest unit number. A SCSI list of 16 entries
            // counts as full even when it has gaps.
            if (controller.allocatedUnitNumberList.Count < maxDeviceCount)
            {
                controller.allocatedUnitNumberList.Sort();
                // IDE allows only units 0 and 1. For example, used {1} gives 0 and used {0} gives
                // 1.
                if (controller.strControllerType == "ide")
                {
                    if (controller.allocatedUnitNumberList.Count > 0 &&
                        controller.allocatedUnitNumberList[0] == 0)
                        unitNumber = 1;
                    else
                        unitNumber = 0;
                    controller.allocatedUnitNumberList.Add(unitNumber);
                    return true;
                }
                else
                {
                    // A controller with nothing on it gets unit 0. Unit 7 was not reserved above
                    // because the list was empty, so the next call adds it and then finds the gap
                    // at 1.
                    if (controller.allocatedUnitNumberList.Count == 0)
                    {
                        unitNumber = 0;
                        controller.allocatedUnitNumberList.Add(unitNumber);
                        return true;
                    }

                    // Walks the sorted list and takes the first number missing after a used one.
                    // For example, {0,2,7} gives 1, and {0,1,2,7} gives 3.
                    int prevUnitNumber = controller.allocatedUnitNumberList[0];
                    for (int i = 1; i < controller.allocatedUnitNumberList.Count; i++)
                    {
                        if (controller.allocatedUnitNumberList[i] - prevUnitNumber > 1)
                        {
                            unitNumber = prevUnitNumber + 1;
                            controller.allocatedUnitNumberList.Add(unitNumber);
                            return true;
                        }
                        prevUnitNumber = controller.allocatedUnitNumberList[i];
                    }
                    
                    // unitNumber is still -1 only when no gap was found, so the next number after
                    // the highest is taken. For example, {0..7} gives 8.
                    if (unitNumber == -1)
                    {
                        unitNumber = controller.allocatedUnitNumberList[controller.allocatedUnitNumberList.Count - 1] + 1;
                        controller.allocatedUnitNumberList.Add(unitNumber);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tries each controller of the requested type in list order and uses the first one with a
        /// free unit. It returns false with both outputs at -1 when every controller of that type
        /// is full or none exists.
        /// </summary>
        private bool AllocateDiskControllerUnitNumber(string controllerType, ref List<SDiskControllerLib> storageControllers, out int controllerKey, out int unitNumber)
        {
            controllerKey = -1;
            unitNumber = -1;

            for (int i = 0; i < storageControllers.Count; i++)
            {
                if (controllerType == storageControllers[i].strControllerType)
                {
                    var controller = storageControllers[i];
                    if (AllocateUnitNumber(ref controller, out unitNumber))
                    {
                        controllerKey = controller.key;
                        // The updated controller is written back at index i, which keeps the
                        // change even if SDiskControllerLib is a value type.
                        storageControllers[i] = controller;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds vmConfigSpec for reconfiguring a VM from the difference between the requested
        /// vmInfo and the current oldVmInfo. Changes made: name, memory, CPUs and firmware;
        /// removal, growth or IDE move of existing disks; new disks and CD-ROMs; NICs that are
        /// added, moved to another network or removed. Each change is collected as a
        /// VirtualDeviceConfigSpec. It returns 0, or 1 when any step throws, in which case
        /// vmConfigSpec may be partly filled. vmInfo.diskList is changed: entries that match
        /// existing disks are removed.
        /// </summary>
        public Int32 BuildDeviceConfigSpec(ref SVMInfoLib vmInfo, ref SVMInfoLib oldVmInfo,
                ref Vim25Api.VirtualMachineConfigInfo vmConfigInfo, ref Vim25Api.VirtualMachineConfigSpec vmConfigSpec,
                Vim25Api.ManagedObjectReference dsMoRef, Vim25Api.ManagedObjectReference hostMoref)
        {
            String strMethodName = "BuildDeviceConfigSpec";
            int rc = 0;

            try
            {


                List<Vim25Api.VirtualDeviceConfigSpec> vmChangeList = new List<Vim25Api.VirtualDeviceConfigSpec>();

                //Populate Propertis from MOREF
                string strDataStoreName = "";
                // The name of the datastore for new disk files comes from dsMoRef when it is
                // given; otherwise it is the first datastore of the VM's current config.
                if (dsMoRef != null)
                {
                    strDataStoreName = ((Vim25Api.DatastoreInfo)_GetPropFromMoref(dsMoRef, "info")).name;
                }
                else
                {
                    strDataStoreName = vmConfigInfo.datastoreUrl[0].name;
                }

                //Create VM Config to add new disks

                vmConfigSpec.name = vmInfo.strName;
                logger.Debug(strMethodName, "Old VM memory [{0}]", oldVmInfo.memorySizeInMB);
                logger.Debug(strMethodName, "New VM memory requested [{0}]", vmInfo.memorySizeInMB);
                // Memory is changed only for a positive request that differs from the current
                // value, so the -2 "not set" marker leaves it alone.
                if (vmInfo.memorySizeInMB > 0 && vmInfo.memorySizeInMB != oldVmInfo.memorySizeInMB)
                {
                    vmConfigSpec.memoryMB = vmInfo.memorySizeInMB;
                    vmConfigSpec.memoryMBSpecified = true;
                    logger.Debug(strMethodName, "Resizing memory to [{0}]", vmInfo.memorySizeInMB);
                }

                logger.Debug(strMethodName, "Old VM CPUs [{0}]", oldVmInfo.numOfCPU);
                logger.Debug(strMethodName, "New VM CPUs requested [{0}]", vmInfo.numOfCPU);
                if (vmInfo.numOfCPU > 0 && vmInfo.numOfCPU != oldVmInfo.numOfCPU)
                {
                    vmConfigSpec.numCPUs = (int)vmInfo.numOfCPU;
                    vmConfigSpec.numCPUsSpecified = true;
                    logger.Debug(strMethodName, "Changing number of CPUs to [{0}]", vmInfo.numOfCPU);
                }

                // Firmware is copied only when a value is requested and differs from the current
                // firmware. It has no Specified flag to set.
                if (!string.IsNullOrEmpty(vmInfo.strFirmware))
                {
                    if (oldVmInfo.strFirmware != vmInfo.strFirmware)
                    {
                        vmConfigSpec.firmware = vmInfo.strFirmware;
                        logger.Debug(strMethodName, "Old boot firmware [{0}]", oldVmInfo.strFirmware);
                        logger.Debug(strMethodName, "New boot firmware [{0}]", vmInfo.strFirmware);
                    }
                }
                logger.Debug(strMethodName, "Existing VM Disks [{0}], [{1}]", oldVmInfo.numDisks, oldVmInfo.diskList.Count);
                logger.Debug(strMethodName, "VM Disks requested [{0}], [{1}]", vmInfo.numDisks, vmInfo.diskList.Count);

                // Each existing disk is first found in the live device list by label. A disk
                // listed in oldVmInfo but no longer present on the VM is skipped.
                for (int i = 0; i < oldVmInfo.diskList.Count; i++)
                {
                    String label = oldVmInfo.diskList[i].strLabel;
                    int matchIndex = Array.FindIndex(vmConfigInfo.hardware.device, (Vim25Api.VirtualDevice e) =>
                    {
                        return e.GetType().Name.Equals("VirtualDisk") && e.deviceInfo.label == label;
                    });

                    if (matchIndex == -1)
                    {
                        continue;
                    }

                    label = oldVmInfo.diskList[i].strLabel;
                    string diskName = oldVmInfo.diskList[i].strFileName;
                    // A requested disk matches an existing one by file name when it has a file
                    // name, and otherwise by label.
                    int prunedDiskIndex = vmInfo.diskList.FindIndex(e =>
                    {
                        if (!string.IsNullOrEmpty(e.strFileName))
                            return e.strFileName == diskName;
                        else 
                            return e.strLabel == label;
                    });

                    // Delete disk, despite being same do remove it from change list
                    if (prunedDiskIndex == -1)
                    {
                        // An existing disk with no requested counterpart is removed, and
                        // fileOperation destroy also deletes its backing file.
                        logger.Debug(strMethodName, "Removing disk : [{0}]", diskName);
                        Vim25Api.VirtualDeviceConfigSpec diskRemoval_ConfigSpec = new Vim25Api.VirtualDeviceConfigSpec();
                        diskRemoval_ConfigSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.remove;
                        diskRemoval_ConfigSpec.operationSpecified = true;
                        diskRemoval_ConfigSpec.fileOperation = Vim25Api.VirtualDeviceConfigSpecFileOperation.destroy;
                        diskRemoval_ConfigSpec.fileOperationSpecified = true;
                        diskRemoval_ConfigSpec.device = vmConfigInfo.hardware.device[matchIndex];
                        // The removed device is given the controller key recorded in
                        // oldVmInfo.scsiController, not the key it had.
                        diskRemoval_ConfigSpec.device.controllerKey = oldVmInfo.scsiController.key;
                        vmChangeList.Add(diskRemoval_ConfigSpec);
                    }
                    else
                    {
                        // Disks can only grow. For example, a 10 GiB disk (capacityInKB 10485760)
                        // requested at 20 GiB (21474836480 bytes) becomes capacityInKB 20971520,
                        // while a smaller request changes nothing.
                        if (vmInfo.diskList[prunedDiskIndex].llMaxSizeInBytes > ((Vim25Api.VirtualDisk)vmConfigInfo.hardware.device[matchIndex]).capacityInKB * 1024)
                        {
                            logger.Debug(strMethodName, "Resizing disk [{0}] from [{1}MB] to [{2}MB]",
                                oldVmInfo.diskList[i].strLabel,
                                ((Vim25Api.VirtualDisk)vmConfigInfo.hardware.device[matchIndex]).capacityInKB / 1024,
                                vmInfo.diskList[prunedDiskIndex].llMaxSizeInBytes / 1024 / 1024);

                            Vim25Api.VirtualDeviceConfigSpec diskResize_ConfigSpec = new Vim25Api.VirtualDeviceConfigSpec();
                            Vim25Api.VirtualDisk editingDisk = (Vim25Api.VirtualDisk)vmConfigInfo.hardware.device[matchIndex];
                            // The live device object is edited in place, so vmConfigInfo also
                            // shows the new size afterwards.
                            editingDisk.capacityInKB = vmInfo.diskList[prunedDiskIndex].llMaxSizeInBytes / 1024;
                            diskResize_ConfigSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.edit;
                            diskResize_ConfigSpec.operationSpecified = true;

                            Vim25Api.VirtualDiskFlatVer2BackingInfo backing =
                                    (Vim25Api.VirtualDiskFlatVer2BackingInfo)editingDisk.backing;

                            // A resize also sets thin provisioning from the request. The cast
                            // assumes a flat-version-2 backing, which is what GetVMHardwareInfoArr
                            // reports.
                            if (vmInfo.diskList[prunedDiskIndex].nThinProvisioned == 1)
                                backing.thinProvisioned = true;
                            else
                                backing.thinProvisioned = false;
                            backing.thinProvisionedSpecified = true;


                            diskResize_ConfigSpec.device = editingDisk;
                            vmChangeList.Add(diskResize_ConfigSpec);
                        }
                        
                        // A controller change is acted on only when the new type is "ide". Other
                        // changes of controller type are ignored.
                        if(vmInfo.diskList[prunedDiskIndex].strControllerType != oldVmInfo.diskList[i].strControllerType)
                        {
                            if(vmInfo.diskList[prunedDiskIndex].strControllerType =="ide")
                            {
                                Vim25Api.VirtualDeviceConfigSpec diskReConfigController = new Vim25Api.VirtualDeviceConfigSpec();
                                Vim25Api.VirtualDisk editingDisk = vmConfigInfo.hardware.device[matchIndex] as Vim25Api.VirtualDisk;
                                int switchIDEController = -1;
                                int switchIDEUnitNumber = -1;
                                // Tracks units 0–3 on the first IDE controller found. The first
                                // unit not used by a disk there is taken; when all are taken the
                                // move is silently left out.
                                int[] busyAvailableNumbers = new int[4];
                                foreach (var device in vmConfigInfo.hardware.device)
                                {
                                    if(device is Vim25Api.VirtualIDEController)
                                    {
                                        switchIDEController = device.key;
                                        break;
                                    }
                                }
                                foreach (var device in vmConfigInfo.hardware.device)
                                {
                                    if (device is Vim25Api.VirtualDisk && device.controllerKey == switchIDEController)
                                        busyAvailableNumbers[device.unitNumber] = 1;
                                }
                                for (int index = 0; index < busyAvailableNumbers.Length; index++)
                                { 
                                    if(busyAvailableNumbers[index] != 1)
                                    {
                                        switchIDEUnitNumber = index;
                                        break;
                                    }
                                }
                                if (switchIDEController != -1 && switchIDEUnitNumber != -1) {
                                    editingDisk.controllerKey = switchIDEController;
                                    editingDisk.unitNumber = switchIDEUnitNumber;
                                    editingDisk.controllerKeySpecified = true;
                                    editingDisk.unitNumberSpecified = true;
                                    diskReConfigController.operation = Vim25Api.VirtualDeviceConfigSpecOperation.edit;
                                    diskReConfigController.operationSpecified = true;
                                    diskReConfigController.device = editingDisk;
                                    vmChangeList.Add(diskReConfigController);
                                }
                            }
                        }
                        // Matched entries are removed, so after this loop vmInfo.diskList holds
                        // only disks and CD-ROMs to add.
                        vmInfo.diskList.RemoveAt(prunedDiskIndex);
                    }
                }


                // Create a scsi controller if none was present (key 0) and new disks are to be added
                if (vmInfo.diskList.Count > 0 && oldVmInfo.scsiController.key == 0)
                {
                    // Triggered only when new devices remain and oldVmInfo recorded no SCSI
                    // controller (key 0).
                    logger.Debug(strMethodName, "Adding new SCSI Controller");
                    Vim25Api.VirtualDeviceConfigSpec scsiCntlr_ConfigSpec = new Vim25Api.VirtualDeviceConfigSpec();
                    Vim25Api.VirtualLsiLogicController virtualController = new Vim25Api.VirtualLsiLogicController();
                    // A negative key marks a device created in this same spec. New disks refer to
                    // it by -44; the allocation below adds it to the controllers read from the VM.
                    virtualController.key = -44;
                    virtualController.sharedBus = Vim25Api.VirtualSCSISharing.noSharing;
                    scsiCntlr_ConfigSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                    scsiCntlr_ConfigSpec.operationSpecified = true;
                    scsiCntlr_ConfigSpec.device = virtualController;
                    vmChangeList.Add(scsiCntlr_ConfigSpec);
                    oldVmInfo.scsiController.key = -44;
                }

                List<SDiskControllerLib> storageControllers = new List<SDiskControllerLib>();
                // The controller list is read from the server here, after the removal decisions
                // above, so units of disks being removed still count as used in this spec.
                GetVMDiskControllerList(vmInfo.moRef, ref storageControllers);
                // The new controller's -44 key is added by hand, because the server does not know
                // this controller yet.
                if (oldVmInfo.scsiController.key == -44)
                    storageControllers.Add(new SDiskControllerLib { key = -44, strControllerType = "scsi",
                        strScsiControllerType = "VirtualLsiLogicController", allocatedUnitNumberList = new List<int>() });
                int cdRomCount = 0;
                logger.Debug(strMethodName, "Adding [{0}] new disks", vmInfo.diskList.Count);
                // Add new disks in Spec
                for (int i = 0; i < vmInfo.diskList.Count; i++)
                {
                    int controllerKey = -1;
                    int unitNumber = -1;

                    Vim25Api.VirtualDeviceConfigSpec diskAdd_ConfigSpec = new Vim25Api.VirtualDeviceConfigSpec();
                    // An entry flagged as a CD-ROM becomes a CD-ROM drive instead of a disk. An
                    // ISO path, taken from the entry or else from vmInfo.isoPath, gives an ISO
                    // backing; with no path the drive is a disconnected host device.
                    if (vmInfo.diskList[i].nCDRomDevice == 1)
                    {
                        Vim25Api.VirtualCdrom virCDRom = new Vim25Api.VirtualCdrom();
                        string isoPath;
                        if (!string.IsNullOrEmpty(vmInfo.diskList[i].strFileName))
                        {
                            isoPath = vmInfo.diskList[i].strFileName;
                        }
                        else
                            isoPath = vmInfo.isoPath;
                        if (!string.IsNullOrEmpty(isoPath))
                        {
                            Vim25Api.VirtualCdromIsoBackingInfo cdbacking = new Vim25Api.VirtualCdromIsoBackingInfo();
                            cdbacking.fileName = isoPath;
                            virCDRom.backing = cdbacking;

                            // The host moref is looked up by name only when vmInfo does not
                            // already carry it, and is stored back into vmInfo.
                            if (vmInfo.hostMoref == null)
                            {
                                logger.Debug(strMethodName, "Fetching moref of host [{0}]", vmInfo.hostName);
                                vmInfo.hostMoref = GetHostMoref(vmInfo.hostName);
                            }
                            Vim25Api.ManagedObjectReference[] datastoremors = (Vim25Api.ManagedObjectReference[])
                                _GetPropFromMoref(vmInfo.hostMoref, "datastore");

                            // The ISO's datastore is the host datastore whose info name equals the
                            // entry's strDataStoreName. When none matches, the backing has only
                            // the file name.
                            for (int j = 0; j < datastoremors.Length; j++)
                            {
                                if (((Vim25Api.DatastoreInfo)_GetPropFromMoref(datastoremors[j], "info")).name == vmInfo.diskList[i].strDataStoreName)
                                {
                                    cdbacking.datastore = datastoremors[j];
                                    logger.Debug(strMethodName, "Datastore Name [{0}] moref [{1}]",
                                                vmInfo.diskList[i].strDataStoreName, cdbacking.datastore.Value.ToString());
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // The host device name is built from "cdrom" and cdRomCount.
                            Vim25Api.VirtualCdromAtapiBackingInfo cdbacking = new Vim25Api.VirtualCdromAtapiBackingInfo();
                            cdbacking.deviceName = "cdrom" + cdRomCount.ToString();
                            virCDRom.backing = cdbacking;

                            Vim25Api.VirtualDeviceConnectInfo dsCon = new Vim25Api.VirtualDeviceConnectInfo();
                            dsCon.allowGuestControl = false;
                            dsCon.connected = false;
                            dsCon.startConnected = false;
                            virCDRom.connectable = dsCon;
                        }

                        string controllerType = "";
                        // CD-ROMs go to a SATA controller first and to IDE only when no SATA unit
                        // is free. With neither available, the drive is skipped and not added to
                        // the spec.
                        if(AllocateDiskControllerUnitNumber("sata", ref storageControllers, out controllerKey, out unitNumber))
                            controllerType = "sata";
                        else if (AllocateDiskControllerUnitNumber("ide", ref storageControllers, out controllerKey, out unitNumber))
                            controllerType = "ide";
                        else
                        { 
                            logger.Debug(strMethodName, "Couldn't reserve unit number to attach CD-ROM [{0}]", isoPath);
                            continue;
                        }
                        virCDRom.controllerKey = controllerKey;
                        virCDRom.controllerKeySpecified = true;
                        virCDRom.unitNumber = unitNumber;
                        virCDRom.unitNumberSpecified = true;
                        diskAdd_ConfigSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        diskAdd_ConfigSpec.operationSpecified = true;
                        diskAdd_ConfigSpec.device = virCDRom;
                        logger.Debug(strMethodName, "Attaching ISO [{0}] at [{1}-{2}:{3}]", vmInfo.isoPath,
                            controllerType, virCDRom.controllerKey, virCDRom.unitNumber);
                    }
                    else
                    {
                        logger.Debug(strMethodName, "Adding disk [{0}] of size [{1}MB]", vmInfo.diskList[i].strLabel, vmInfo.diskList[i].llMaxSizeInBytes / (1024 * 1024));
                        Vim25Api.VirtualDisk virtualDisk = new Vim25Api.VirtualDisk();
                        Vim25Api.VirtualDiskFlatVer2BackingInfo diskfileBacking = new Vim25Api.VirtualDiskFlatVer2BackingInfo();
                        // File name pattern: "[ds]vmname/Harddisk_<ticks>_<n>.vmdk", where n is 1
                        // + the index in the new list + the old disk count. For example, with 2
                        // existing disks the first new one gets _3. The ticks keep repeated runs
                        // from reusing a name.
                        string fileName = "[" + strDataStoreName + "]" + vmInfo.strName + "/Harddisk_" +
                                    DateTime.Now.Ticks + "_" + (1 + i + oldVmInfo.numDisks) + ".vmdk";
                        logger.Debug(strMethodName, "New disk filename: [{0}]", fileName);
                        diskfileBacking.fileName = fileName;
                        diskfileBacking.diskMode = "persistent";
                        //Enabling Thin Provisiopn for the disk. The disk size is increased when they are added, written and deleted on them since the previous snapshot was taken.
                        if (vmInfo.diskList[i].nThinProvisioned == 1)
                            diskfileBacking.thinProvisioned = true;
                        else
                            diskfileBacking.thinProvisioned = false;
                        diskfileBacking.thinProvisionedSpecified = true;
                        // New disks are placed only on SCSI controllers, the one created above
                        // when the VM had none. A disk with no free SCSI unit is skipped.
                        if (!AllocateDiskControllerUnitNumber("scsi", ref storageControllers, out controllerKey, out unitNumber))
                        {
                            logger.Debug(strMethodName, "Couldn't reserve unit number to attach disk {0}", fileName);
                            continue;
                        }
                        logger.Debug(strMethodName, "Controller Info: [{0}] [{1}]", oldVmInfo.scsiController.label, controllerKey);
                        logger.Debug(strMethodName, "Unit No: [{0}]", unitNumber);
                        //Explicit Controller and adding it to vmconfig spec
                        virtualDisk.controllerKey = controllerKey;
                        virtualDisk.controllerKeySpecified = true;
                        virtualDisk.unitNumber = unitNumber;
                        virtualDisk.unitNumberSpecified = true;
                        virtualDisk.backing = diskfileBacking;
                        //Disk Capacity in KB is updated here
                        virtualDisk.capacityInKB = vmInfo.diskList[i].llMaxSizeInBytes / 1024;
                        // Key 0 lets the server assign the device key. Unlike the new controller,
                        // no other device in this spec refers to it.
                        virtualDisk.key = 0;

                        diskAdd_ConfigSpec.fileOperation = Vim25Api.VirtualDeviceConfigSpecFileOperation.create;
                        diskAdd_ConfigSpec.fileOperationSpecified = true;
                        diskAdd_ConfigSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        diskAdd_ConfigSpec.operationSpecified = true;
                        diskAdd_ConfigSpec.device = virtualDisk;
                    }
                    // CD-ROM and disk specs both reach this line; entries skipped by a continue
                    // above never do.
                    vmChangeList.Add(diskAdd_ConfigSpec);
                }

                logger.Debug(strMethodName, "Existing VM NICs [{0}]", oldVmInfo.numEthernetCards);
                logger.Debug(strMethodName, "VM NICs requested [{0}] details [{1}]", vmInfo.numEthernetCards, vmInfo.networkCards.Count);

                // When only a NIC count is given, existing cards are carried over up to that
                // count. Extra cards use the first non-empty old network name. For example, 1 old
                // card on "VM Network" and a count of 3 give three cards on "VM Network".
                if (vmInfo.numEthernetCards > 0 && vmInfo.networkCards.Count == 0)
                {
                    logger.Debug(strMethodName, "Nic details are not supplied");
                    string networkName = "";
                    for (int i = 0; i < vmInfo.numEthernetCards; i++)
                    {
                        if (i < oldVmInfo.networkCards.Count)
                        {
                            vmInfo.networkCards.Add(oldVmInfo.networkCards[i]);
                            if (string.IsNullOrEmpty(networkName) && !string.IsNullOrEmpty(oldVmInfo.networkCards[i].networkName))
                            {
                                networkName = oldVmInfo.networkCards[i].networkName;
                            }
                        }
                        else
                        {
                            SVMNetworkCardLib nic = new SVMNetworkCardLib();
                            nic.networkName = networkName;
                            vmInfo.networkCards.Add(nic);
                        }
                    }
                }

                int cIndex = -1;
                const int keySeedBase = -4000;
                // New NICs take negative temporary keys -4000, -4001 and so on, so each one added
                // in the same spec has its own key.
                int keySeed = keySeedBase;
                foreach (var nic in vmInfo.networkCards)
                {
                    bool edit = false;
                    cIndex++;
                    // A requested NIC at a position the VM already has is matched with the old
                    // card at that position. The same network means no change; a different network
                    // means edit that card instead of adding one.
                    if (cIndex < oldVmInfo.networkCards.Count)
                    {
                        if (oldVmInfo.networkCards[cIndex].networkName == nic.networkName)
                        {
                            logger.Debug(strMethodName, "NIC [{0}] is already connected to network [{1}]",
                                            oldVmInfo.networkCards[cIndex].key, nic.networkName);
                            continue;
                        }

                        edit = true;
                    }

                    Vim25Api.VirtualDeviceConfigSpec newVmConfig = new Vim25Api.VirtualDeviceConfigSpec();
                    if (edit)
                    {
                        logger.Debug(strMethodName, "Editing [{0}] NIC to connect to network [{1}]",
                                            oldVmInfo.networkCards[cIndex].key, nic.networkName);
                        newVmConfig.operation = Vim25Api.VirtualDeviceConfigSpecOperation.edit;
                        newVmConfig.operationSpecified = true;
                        foreach (var device in vmConfigInfo.hardware.device)
                        {
                            if (device.key == oldVmInfo.networkCards[cIndex].key)
                            {
                                newVmConfig.device = device;
                                break;
                            }
                        }
                    }
                    else
                    {
                        logger.Debug(strMethodName, "Adding [{0}] NIC to connect to network [{1}]", nic.key, nic.networkName);
                        newVmConfig.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        newVmConfig.operationSpecified = true;
                        // The host's guest OS list is read for every new NIC, even when nicType
                        // already decides the card type.
                        var availableGuestOS = GetAllGuestOS(vmInfo.hostName);
                        if (!string.IsNullOrEmpty(nic.nicType))
                        {
                            newVmConfig.device = CreateVMNetworkCardByType(nic.nicType);
                        }
                        else if (availableGuestOS != null)
                        {
                            string ehternetCardType = "";
                            foreach (var guestOS in availableGuestOS)
                            {
                                if (guestOS.guestID == vmInfo.strGuestOSVersion)
                                {
                                    ehternetCardType = guestOS.recommendedEthernetCard;
                                    break;
                                }
                            }
                            if (string.IsNullOrEmpty(ehternetCardType))
                                newVmConfig.device = CreateVMNetworkCardByOS(vmInfo.strGuestOSVersion);
                            else
                                newVmConfig.device = CreateVMNetworkCardByType(ehternetCardType);
                        }
                        else
                        {
                            newVmConfig.device = CreateVMNetworkCardByOS(vmInfo.strGuestOSVersion);
                        }
                        // Only added devices get a temporary key. Edited cards keep their existing
                        // key.
                        newVmConfig.device.key = keySeed--;
                    }
                    Vim25Api.VirtualEthernetCard vCard = (Vim25Api.VirtualEthernetCard)newVmConfig.device;
                    string networkName = nic.networkName;
                    logger.Debug(strMethodName, "Network name {0}", networkName);

                    // A NIC whose network cannot be resolved on hostMoref is left out of the spec,
                    // so an unknown network drops the card instead of failing the whole build.
                    if (!ConnectVMNetworkCardToNetwork(ref vCard, networkName, nic.networkId, hostMoref))
                        continue;

                    vmChangeList.Add(newVmConfig);
                }

                // Surplus NICs are removed from the highest position down to the requested count,
                // when a count is given (a negative one, such as -2, means not set).
                // Example: 4 old and 2 requested removes positions 3 and 2.
                if (vmInfo.numEthernetCards >= 0 && vmInfo.numEthernetCards < oldVmInfo.numEthernetCards)
                {
                    cIndex = oldVmInfo.networkCards.Count - 1;
                    // The loop starts at the last old card and stops above position
                    // numEthernetCards - 1. A card that cannot be found in the live device list
                    // produces a remove spec with no device.
                    for (; cIndex > vmInfo.numEthernetCards - 1; cIndex--)
                    {
                        logger.Debug(strMethodName, "Removing NIC [{0}]", oldVmInfo.networkCards[cIndex].key);
                        Vim25Api.VirtualDeviceConfigSpec newVmConfig = new Vim25Api.VirtualDeviceConfigSpec();
                        newVmConfig.operation = Vim25Api.VirtualDeviceConfigSpecOperation.remove;
                        newVmConfig.operationSpecified = true;
                        foreach (var device in vmConfigInfo.hardware.device)
                        {
                            if (device.key == oldVmInfo.networkCards[cIndex].key)
                            {
                                newVmConfig.device = device;
                                break;
                            }
                        }
                        vmChangeList.Add(newVmConfig);
                    }
                }
                #region DeviceChange
                // create array of all the changes for VM like adding new scsi and new disks and call VmReconfigVM_Task with the disk spec
                vmConfigSpec.deviceChange = vmChangeList.ToArray();
                #endregion
            }
            catch (Exception e)
            {
                // Any exception discards the spec's device changes, because deviceChange is
                // assigned only at the end of the try block. Scalar fields such as name and memory
                // may already be set.
                var strErrMsg = strMethodName + " failed!" + e.GetType()?.ToString() + e.ToString();
                logger.Debug(strMethodName, "{0}", strErrMsg);
                rc = 1;
            }
            return rc;
        }

        /// <summary>
        /// Chooses PCNet32 for a fixed list of older guest ids and E1000 for every other guest. The
        /// card is connected at power-on, the guest may control the connection, and the MAC address
        /// is generated by the server.
        /// </summary>
        public Vim25Api.VirtualEthernetCard CreateVMNetworkCardByOS(string strGuestOSName)
        {
            Vim25Api.VirtualEthernetCard virNetCard = null;

            // Make Network Card first as the Network backing requires a valid network card object
            if (strGuestOSName.Equals("winXPProGuest") || strGuestOSName.Equals("winXPHomeGuest") ||
                    strGuestOSName.Equals("winNTGuest") || strGuestOSName.Equals("win2000ServGuest") ||
                        strGuestOSName.Equals("win2000ProGuest") || strGuestOSName.Equals("win2000AdvServGuest") ||
                            strGuestOSName.Equals("rhel5Guest") || strGuestOSName.Equals("suseGuest") || 
                            strGuestOSName.Equals("ubuntuGuest"))
            {
                // PCNet should be fine for Win client and for the Linux guests
                virNetCard = new Vim25Api.VirtualPCNet32();
            }
            else
            {
                // Everthing else will have the E1000
                virNetCard = new Vim25Api.VirtualE1000();
            }
            Vim25Api.VirtualDeviceConnectInfo disConnect = new Vim25Api.VirtualDeviceConnectInfo();
            disConnect.connected = true;
            disConnect.startConnected = true;
            disConnect.allowGuestControl = true;
            virNetCard.connectable = disConnect;

            virNetCard.addressType = "generated";

            return virNetCard;
        }


        /// <summary>
        /// Picks the card class by a case-insensitive substring of the type name, in this order:
        /// PCNet32, vmxnet3, e1000e, and E1000 for anything else. For example, "Vmxnet3", as
        /// produced by GetNetworkForVM, gives VirtualVmxnet3. Connection settings match
        /// CreateVMNetworkCardByOS.
        /// </summary>
        public Vim25Api.VirtualEthernetCard CreateVMNetworkCardByType(string networkCardType)
        {
            Vim25Api.VirtualEthernetCard virNetCard = null;

            // Make Network Card first as the Network backing requires a valid network card object
            if (networkCardType.IndexOf("PCNet32", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                virNetCard = new Vim25Api.VirtualPCNet32();
            }
            else if(networkCardType.IndexOf("vmxnet3", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                virNetCard = new Vim25Api.VirtualVmxnet3();
            }
            else if (networkCardType.IndexOf("e1000e", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                virNetCard = new Vim25Api.VirtualE1000e();
            }
            else
            {
                virNetCard = new Vim25Api.VirtualE1000();
            }
            Vim25Api.VirtualDeviceConnectInfo disConnect = new Vim25Api.VirtualDeviceConnectInfo();
            disConnect.connected = true;
            disConnect.startConnected = true;
            disConnect.allowGuestControl = true;
            virNetCard.connectable = disConnect;

            virNetCard.addressType = "generated";

            return virNetCard;
        }
        /// <summary>
        /// Maps a SCSI controller class name to a new controller object. Unknown names, including
        /// null, give an LSI Logic controller.
        /// </summary>
        public Vim25Api.VirtualSCSIController CreateVMScsiCardByType(string scsiControllerType)
        {
            Vim25Api.VirtualSCSIController virScsiCard = null;

            switch(scsiControllerType)
            {
                case "VirtualLsiLogicController":
                    virScsiCard = new Vim25Api.VirtualLsiLogicController();
                    break;
                case "VirtualBusLogicController":
                    virScsiCard = new Vim25Api.VirtualBusLogicController();
                    break;
                case "VirtualLsiLogicSASController":
                    virScsiCard = new Vim25Api.VirtualLsiLogicSASController();
                    break;
                case "ParaVirtualSCSIController":
                    virScsiCard = new Vim25Api.ParaVirtualSCSIController();
                    break;
                default:
                    virScsiCard = new Vim25Api.VirtualLsiLogicController();
                    break;
            }
            return virScsiCard;
        }

        /// <summary>
        /// Looks up the network by name or id on the host and attaches the matching backing to nic:
        /// standard port group by name, opaque network by id and type, or distributed port group by
        /// switch uuid and port group key. It returns false when the network is not found or has an
        /// unknown type.
        /// </summary>
        public bool ConnectVMNetworkCardToNetwork(ref Vim25Api.VirtualEthernetCard nic,
            string networkName, string networkId, Vim25Api.ManagedObjectReference hostMoref)
        {
            String strMethodName = "ConnectVMNetworkCardToNetwork";

            Vim25Api.ManagedObjectReference networkMoref = GetNetworkMoref(networkName, networkId, hostMoref);
            if (networkMoref == null)
            {
                logger.Debug(strMethodName, "Could not find Network name [{0}] or Network Id [{1}]", networkName, networkId);
                return false;
            }

            // A standard network backing refers to the network by the caller's name, not by the
            // name stored on the network found.
            if (networkMoref.type.Equals("Network"))
            {
                Vim25Api.VirtualEthernetCardNetworkBackingInfo backingInfo = new Vim25Api.VirtualEthernetCardNetworkBackingInfo();
                backingInfo.deviceName = networkName;
                nic.backing = backingInfo;
                logger.Debug(strMethodName, "Connecting NIC to Standard port group: [{0}]", networkName);
            }
            else if (networkMoref.type.Equals("OpaqueNetwork"))
            {
                Vim25Api.VirtualEthernetCardOpaqueNetworkBackingInfo backingInfo = new Vim25Api.VirtualEthernetCardOpaqueNetworkBackingInfo();
                Vim25Api.OpaqueNetworkSummary summary = (Vim25Api.OpaqueNetworkSummary)_GetPropFromMoref(networkMoref, "summary");
                backingInfo.opaqueNetworkId = summary.opaqueNetworkId;
                backingInfo.opaqueNetworkType = summary.opaqueNetworkType;
                nic.backing = backingInfo;
                logger.Debug(strMethodName, "Connecting NIC to Opaque Network: [{0}]", networkName);
            }
            else if (networkMoref.type.Equals("DistributedVirtualPortgroup"))
            {
                Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo backingInfo = new Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo();
                Vim25Api.DistributedVirtualSwitchPortConnection port = new Vim25Api.DistributedVirtualSwitchPortConnection();

                // The switch uuid is read from the port group's switch. When config cannot be
                // read, the uuid is left unset and only the port group key is filled.
                Vim25Api.DVPortgroupConfigInfo pgInfo = (Vim25Api.DVPortgroupConfigInfo)_GetPropFromMoref(networkMoref, "config");
                if (pgInfo != null)
                {
                    port.switchUuid = (string)_GetPropFromMoref(pgInfo.distributedVirtualSwitch, "uuid");
                }

                port.portgroupKey = (string)_GetPropFromMoref(networkMoref, "key");
                backingInfo.port = port;
                nic.backing = backingInfo;
                logger.Debug(strMethodName, "Connecting NIC to Distributed  port group: switchUuid [{0}] , portGroup [{1}], networkName [{2}]",
                                port.switchUuid, port.portgroupKey, networkName);
            }
            else
            {
                logger.Error(strMethodName, "Unknown network type [{0}] for [{1}]", networkMoref.type, networkMoref.Value);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the resource pool path of a VM below its compute resource's root pool, for
        /// example "/P1/P2" for a VM in P2 under P1. A VM directly in the root pool gives "" and
        /// true. It returns false when the VM has no resource pool or a read fails.
        /// </summary>
        public bool GetResourcePoolPathForVM(Vim25Api.ManagedObjectReference vmMoref, out String strResourcePoolPath)
        {
            String strMethodName = "GetResourcePoolPath";

            strResourcePoolPath = "";
            try
            {
                Vim25Api.ManagedObjectReference rpMoRef = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(vmMoref, "resourcePool");
                if (rpMoRef == null)
                    return false;

                // Every pool whose parent is another pool or vApp adds its own name. The pool
                // whose parent is a compute resource is the root and is left out, so the path
                // starts below it.
                Vim25Api.ManagedObjectReference parent = GetMorefParent(rpMoRef);
                while (parent != null)
                {
                    if (parent.type != "ComputeResource" && parent.type != "ClusterComputeResource")
                    {
                        // Pool names are read fresh from the server at each level; only the parent
                        // lookups are cached.
                        string resourcePoolName = (String)_GetPropFromMoref(rpMoRef, "name");
                        string temp = strResourcePoolPath;
                        strResourcePoolPath = "/";
                        strResourcePoolPath = strResourcePoolPath + resourcePoolName;
                        strResourcePoolPath = strResourcePoolPath + temp;

                        rpMoRef = parent;
                        parent = GetMorefParent(rpMoRef);
                    }
                    else
                    {
                        parent = null;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception Geting Resource Pool path for {0} - {1}", vmMoref.Value.ToString(), e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds "/name/name/..." from the VM's ancestors, for example "/DC1/vm/Team" for a VM in
        /// folder Team. Every ancestor except the topmost, whose parent is null, is included. The
        /// VM's own name is not part of the path. It returns false when the VM has no parent or a
        /// lookup throws.
        /// </summary>
        public bool GetInventoryPathForVM(Vim25Api.ManagedObjectReference vmMoref, out String strInventoryPath)
        {
            String strMethodName = "GetInventoryPath";
            List<string> inventoryPathNames = new List<string>();

            strInventoryPath = "";
            try
            {
                Vim25Api.ManagedObjectReference parent = GetMorefParent(vmMoref);
                if (parent == null)
                    return false;
                // Names are collected from the VM upward and written out in reverse, so the path
                // reads from the top down.
                while (parent != null)
                {
                    var currParent = GetMorefParent(parent);
                    if (currParent != null)
                    {
                        string resourcePoolName = GetMorefName(parent);
                        inventoryPathNames.Add(resourcePoolName);
                    }
                    parent = currParent;
                }

                StringBuilder sb = new StringBuilder();
                for (int i = inventoryPathNames.Count - 1; i >= 0; --i )
                {
                    sb.Append("/");
                    sb.Append(inventoryPathNames[i]);
                }
                strInventoryPath = sb.ToString();

                return true;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception Geting Inventory path for {0} - {1}", vmMoref.Value.ToString(), e.ToString());
                return false;
            }
        }



        /// <summary>
        /// Called after a NAS datastore creation task timed out: it polls for the datastore on the
        /// host and returns its moref once it is accessible. It returns null when the datastore
        /// exists but is not accessible, and also when the attempts run out.
        /// </summary>
        public Vim25Api.ManagedObjectReference HandleNASDatastoreCreationTimeout(
                                    Vim25Api.ManagedObjectReference hostmoref, String strDatastoreName)
        {
            String strMethodName = "HandleNASDatastoreCreationTimeout";

            // The registry round count (default 2) caps the outer loop. With the defaults a full
            // run is 3 rounds of up to 10 checks, one minute apart, which is about 30 minutes.
            int maxWaitAttempts = 2;
            int maxWaitAttemptsForDataStore = 10;
            int waitAttempts = 0;
            CVVSWrapperLibManaged.CVPIWrapper reg = new CVVSWrapperLibManaged.CVPIWrapper();
            reg.getRegistryValue("nMaxWaitForTaskAttempts", ref maxWaitAttempts, Int32.MinValue, Int32.MaxValue);

            Vim25Api.ManagedObjectReference dsCreationMoref = null;
            // Timeout happened waiting for ds creation task to complete.Check if the ds is there on esx server even 
            // though vi sdk did not recieve update from esx server.This is done because in vsphere 6.0, vi sdk takes 
            //more time (09 mins) to receive the update for ds creation task completion for nfs ds creation.
            logger.Debug(strMethodName, "Check if NAS datastore creation is working in background on ESX server for {0}", strDatastoreName);
            do
            {
                // Each round checks up to 10 times. An exception ends the round early, and it
                // counts toward the outer cap.
                for (int attempt = 0; attempt < maxWaitAttemptsForDataStore; attempt++)
                {
                    try
                    {
                        dsCreationMoref = GetDatastoreMoref(strDatastoreName, "", hostmoref);
                        // Give chance to datastore to create on ESX server if it is not there yet.
                        if (dsCreationMoref != null)
                        {
                            Vim25Api.DatastoreSummary retVal = (Vim25Api.DatastoreSummary)
                                            (_GetPropFromMoref(dsCreationMoref, "summary"));
                            // The first sighting decides: accessible returns the moref, and not
                            // accessible returns null at once instead of waiting for it to become
                            // accessible.
                            if (retVal.accessible == true)
                            {
                                logger.Debug(strMethodName, "Datastore already present.Return the success");
                                return dsCreationMoref;
                            }
                            else
                            {
                                logger.Debug(strMethodName, "Datastore is present on ESX server but not in accessible state.");
                                return null;
                            }
                        }
                        else
                        {
                            // A datastore that is not there yet is checked again after 60 seconds.
                            Thread.Sleep(60000);
                        }

                    }
                    catch (Exception e1)
                    {
                        logger.Error(strMethodName, "Exception getting datatsore Moref for {0} - {1}", strDatastoreName, e1.Message);
                        break;
                    }
                }

                // With the default cap of 2 the checks see 0, 1 and 2, so three rounds run before
                // the error is returned.
                if (waitAttempts >= maxWaitAttempts)
                {
                    logger.Error(strMethodName, "Exceeded Maximum Wait for NAS datastore creation {0}", strDatastoreName);
                    return null;
                }
                waitAttempts++;
            }
            while (dsCreationMoref == null);

            return dsCreationMoref;
        }


        /// <summary>
        /// Maps a moref type name to the inventory enum. ComputeResource and HostSystem both map to
        /// Host, so converting back through GetMorefTypeFromInventoryType turns a ComputeResource
        /// into "HostSystem". Unlisted types give Unknown.
        /// </summary>
        public EInventoryTypeLib GetInventoryTypeFromMorefType(Vim25Api.ManagedObjectReference moref)
        {
            string t = moref.type;
            switch (t)
            {
                case "Folder": return EInventoryTypeLib.Folder;
                case "Datacenter": return EInventoryTypeLib.Datacenter;
                case "ClusterComputeResource": return EInventoryTypeLib.Cluster;
                case "ComputeResource":
                case "HostSystem": return EInventoryTypeLib.Host;
                case "ResourcePool": return EInventoryTypeLib.ResourcePool;
                case "VirtualApp": return EInventoryTypeLib.VApp;
                case "Datastore": return EInventoryTypeLib.Datastore;
                case "StoragePod": return EInventoryTypeLib.DatastoreCluster;
                case "VirtualMachine": return EInventoryTypeLib.VM;

            }
            return EInventoryTypeLib.Unknown;
        }

        /// <summary>
        /// Reverse mapping for building morefs from an inventory type; any other value, including
        /// Unknown, gives "".
        /// </summary>
        public string GetMorefTypeFromInventoryType(EInventoryTypeLib inventoryType)
        {
            switch (inventoryType)
            {
                case EInventoryTypeLib.ResourcePool: return "ResourcePool";
                case EInventoryTypeLib.Datacenter: return "Datacenter";
                case EInventoryTypeLib.Folder: return "Folder";
                case EInventoryTypeLib.DatastoreCluster: return "StoragePod";
                case EInventoryTypeLib.VApp: return "VirtualApp";
                case EInventoryTypeLib.Host: return "HostSystem";
                case EInventoryTypeLib.Cluster: return "ClusterComputeResource";
                case EInventoryTypeLib.Datastore: return "Datastore";
                case EInventoryTypeLib.VM: return "VirtualMachine";
            }

            return "";
        }

        /// <summary>
        /// Lists the networks reachable through moref's "network" property and reads propList from
        /// those of the given type. It returns 1 with the list set, or 0 with it null on a null
        /// result or an exception.
        /// </summary>
        public Int32 GetNetworkPropListFromMoref(Vim25Api.ManagedObjectReference moref, String type, String[] propList, out Vim25Api.ObjectContent[] objectContentList)
        {
            String strMethodName = "GetNetworkPropListFromMoref";

            objectContentList = null;

            try
            {
                Vim25Api.SelectionSpec _ss1 = new Vim25Api.SelectionSpec();
                _ss1.name = "networklist";

                // The traversal follows "network" from the start object's own type and names
                // itself, so only that one hop is followed.
                Vim25Api.TraversalSpec _ts1 = new Vim25Api.TraversalSpec();
                _ts1.type = moref.type;
                _ts1.path = "network";
                _ts1.name = _ss1.name;
                _ts1.selectSet = new Vim25Api.SelectionSpec[] { _ss1 };

                Vim25Api.PropertyFilterSpec filter = new Vim25Api.PropertyFilterSpec();
                filter.propSet = new Vim25Api.PropertySpec[] { new Vim25Api.PropertySpec() };
                filter.propSet[0].allSpecified = false;
                filter.propSet[0].type = type;
                filter.propSet[0].pathSet = propList;

                filter.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                filter.objectSet[0].obj = moref;
                filter.objectSet[0].skip = false;
                filter.objectSet[0].selectSet = new Vim25Api.SelectionSpec[] { _ts1 };

                objectContentList = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { filter });
                if (objectContentList == null)
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Standard networks only by type name. The property collector matches subtypes too, so
        /// distributed port groups and opaque networks on the host also come back with their
        /// summary.
        /// </summary>
        public Int32 GetNetworkSummaryListFromMoref(Vim25Api.ManagedObjectReference moref, out Vim25Api.ObjectContent[] objectContentList)
        {
            return GetNetworkPropListFromMoref(moref, "Network", new string[] { "summary" }, out objectContentList);
        }


        public Vim25Api.ManagedObjectReference GetNetworkMoref(string strNetworkName, string strNetworkId, Vim25Api.ManagedObjectReference hostMoref)
        {
            Vim25Api.ObjectContent[] objectContentList;
            
            // When a new dvPortGroup is created without any ports assigned, the network name does not get 
            // the portgroup ID, and so we also need to check it without the portgroup ID
            String strInputNetworkName = "";
            // Names built by GetNetworkForVM look like "PG (Switch)". The last " (" is cut off.
            // Example: "Prod (dvs1)" becomes "Prod". If what remains still has " (" without a
            // closing ")", it is cut again. A card given only an id may have no name.
            if (strNetworkName != null && strNetworkName.Contains(" ("))
            {
                strInputNetworkName = strNetworkName.Substring(0, strNetworkName.LastIndexOf(" ("));
                if (strInputNetworkName.Contains(" (") && !strInputNetworkName.EndsWith(")"))
                {
                    // Input network name contains ( in the network name, need to search for last ( which is portgroup 
                    strInputNetworkName = strInputNetworkName.Substring(0, strInputNetworkName.LastIndexOf(" ("));
                }
            }

            // The host's network list is fetched once and scanned in two passes, so a distributed
            // port group matched by its cut-down name is preferred over any network with the full
            // name.
            if (GetNetworkSummaryListFromMoref(hostMoref, out objectContentList) == 0)
                return null;

            // First pass: only distributed port groups, compared with the name after the "
            // (switch)" suffix is cut off. For example, "Prod (dvs1)" finds the port group named
            // "Prod".
            foreach (var objectContent in objectContentList)
            {
                foreach (var dynamicProperty in objectContent.propSet)
                {
                    if (dynamicProperty.name == "summary")
                    {
                        var summary = (Vim25Api.NetworkSummary)dynamicProperty.val;
                        if (objectContent.obj.type.Equals("DistributedVirtualPortgroup"))
                        {
                            if (summary.name == strInputNetworkName)
                            {
                                return objectContent.obj;
                            }
                        }
                    }
                }
            }

            // Second pass: any network whose summary name equals the full caller name exactly, for
            // standard port groups and names that have no suffix.
            foreach (var objectContent in objectContentList)
            {
                foreach (var dynamicProperty in objectContent.propSet)
                {
                    if (dynamicProperty.name == "summary")
                    {
                        var summary = (Vim25Api.NetworkSummary)dynamicProperty.val;
                        if (summary.name == strNetworkName)
                        {
                            return objectContent.obj;
                        }
                    }
                }
            }

            // With no name match, a non-empty id is tried first as an opaque network id in the
            // host's datacenter, then as a distributed port group's logical switch uuid.
            if (!string.IsNullOrEmpty(strNetworkId))
            {
                Vim25Api.ManagedObjectReference datacenterMoref = GetDatacenterMorefFromHostMoref(hostMoref);
                // When the opaque lookup fails (no datacenter, or no opaque networks), the search goes
                // on with the port groups' logical switch uuids.
                if (!GetAllOpaqueNetworksForDatacenter(datacenterMoref, out objectContentList))
                    objectContentList = new Vim25Api.ObjectContent[0];
                foreach (var objectContent in objectContentList)
                {
                    if (objectContent.propSet != null)
                    {
                        foreach (var dynamicProperty in objectContent.propSet)
                        {
                            if (dynamicProperty.name == "summary")
                            {
                                var summary = (Vim25Api.OpaqueNetworkSummary)dynamicProperty.val;
                                if (summary.opaqueNetworkId == strNetworkId)
                                {
                                    return objectContent.obj;
                                }
                            }
                        }
                    }
                }

                // The port group search is scoped to the host's networks, not to the whole
                // datacenter. A failed listing returns null.
                if (GetNetworkPropListFromMoref(hostMoref, "DistributedVirtualPortgroup", new string[] { "config" }, out objectContentList) == 0)
                    return null;

                foreach (var objectContent in objectContentList)
                {
                    foreach (var dynamicProperty in objectContent.propSet)
                    {
                        if (dynamicProperty.name == "config" && dynamicProperty.val is Vim25Api.DVPortgroupConfigInfo)
                        {
                            var config = (Vim25Api.DVPortgroupConfigInfo)dynamicProperty.val;
                            if (config.logicalSwitchUuid == strNetworkId)
                            {
                                return objectContent.obj;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the newest snapshot, by createTime, whose name contains "GX_BACKUP". No match
        /// leaves the tree node null, and reading its snapshot then throws to the caller.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetRecentSnapshotMoref(Vim25Api.VirtualMachineSnapshotTree[] snapTreeRoot)
        {
            Vim25Api.VirtualMachineSnapshotTree CurrentsnapshotMorefForGX = null;
            GetRecentSnapshotMorefRecBySnapName(snapTreeRoot, "GX_BACKUP", ref CurrentsnapshotMorefForGX);
            return CurrentsnapshotMorefForGX.snapshot;
        }

        /// <summary>
        /// Same as the default overload, with the name substring chosen by the caller.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetRecentSnapshotMoref(Vim25Api.VirtualMachineSnapshotTree[] snapTreeRoot, String strSnapName)
        {
            Vim25Api.VirtualMachineSnapshotTree CurrentsnapshotMorefForGX = null;
            GetRecentSnapshotMorefRecBySnapName(snapTreeRoot, strSnapName, ref CurrentsnapshotMorefForGX);
            return CurrentsnapshotMorefForGX.snapshot;
        }

        /// <summary>
        /// Depth-first search that updates the best node in place. Children are visited before
        /// their parent, and only a strictly later createTime replaces the current best, so among
        /// equal times the first node visited is kept.
        /// </summary>
        private void GetRecentSnapshotMorefRecBySnapName(Vim25Api.VirtualMachineSnapshotTree[] snapTreeRoot,
                                        String strSnapName, ref Vim25Api.VirtualMachineSnapshotTree CurrentsnapshotMorefForGX)
        {
            foreach (var snapTree in snapTreeRoot)
            {
                if (snapTree.childSnapshotList != null)
                {
                    GetRecentSnapshotMorefRecBySnapName(snapTree.childSnapshotList, strSnapName, ref CurrentsnapshotMorefForGX);
                }

                // The test is containment and case-sensitive: "daily GX_BACKUP 2" matches the
                // substring "GX_BACKUP", but "gx_backup" does not.
                if (snapTree.name.Contains(strSnapName))
                {
                    if (CurrentsnapshotMorefForGX != null)
                    {
                        if (CurrentsnapshotMorefForGX.createTime < snapTree.createTime)
                            CurrentsnapshotMorefForGX = snapTree;
                    }
                    else
                    {
                        CurrentsnapshotMorefForGX = snapTree;
                    }
                }
            }
        }

        /// <summary>
        /// Wrapper over GetMorefName for networks and switches; a null moref or an exception gives
        /// "".
        /// </summary>
        public String GetNetworkNameFromNetworkMoref(Vim25Api.ManagedObjectReference networkMoref)
        {
            String strMethodName = "GetNetworkNameFromNetworkMoref";

            String networkName = "";
            try
            {
                if (null == networkMoref)
                    return "";

                networkName = GetMorefName(networkMoref);
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - {0}", e.ToString());
                return "";
            }

            return networkName;
        }

        /// <summary>
        /// Converts each VirtualMachine entry into an SVMInfoLib and appends it to vmInfoList.
        /// Entries without a name, secondary fault-tolerance copies, and names containing
        /// "_GX_BACKUP" (unless the include flag is set) are left out. An exception stops the loop,
        /// but entries already added stay.
        /// </summary>
        public void FillVMInfoListFromObjectContentList(ref List<SVMInfoLib> vmInfoList, Vim25Api.ObjectContent[] objectContentList, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            try
            {
                foreach (var oc in objectContentList)
                {
                    if (oc.obj.type == "VirtualMachine")
                    {
                        SVMInfoLib vmInfo;
                        FillVMInfoFromObjectContent(out vmInfo, oc, nBasicPropFlags, nExPropFlags);

                        // A role of 2 marks the secondary of a fault-tolerant pair. It is skipped
                        // so the VM appears only once.
                        if (vmInfo.faultToleranceState != 0)
                        {
                            if (vmInfo.faultToleranceRole == 2)
                            {
                                // Skip showing secondary FT VMs
                                continue;
                            }
                        }

                        // The name filter is a substring test, so "web01_GX_BACKUP_old" is also
                        // excluded unless VM_PROP_INCLUDE_GX_BACKUP is set.
                        if (vmInfo.strName.Length > 0 && (!vmInfo.strName.Contains("_GX_BACKUP") || ((nBasicPropFlags & VMInfoPropFlags.S_VM_PROP.VM_PROP_INCLUDE_GX_BACKUP) != 0)))
                        {
                            vmInfoList.Add(vmInfo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.debug("Failed [{0}]", e.ToString());
            }
        }

        /// <summary>
        /// Builds the record from whichever properties the ObjectContent holds. It starts from a
        /// plain SVMInfoLib, not new_SVMInfoLib, so fields no property sets keep their type
        /// defaults instead of the -2 markers.
        /// </summary>
        public void FillVMInfoFromObjectContent(out SVMInfoLib vmInfo, Vim25Api.ObjectContent obj, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            vmInfo = new SVMInfoLib();

            Vim25Api.CustomFieldDef[] customFieldDefs = null;
            Vim25Api.CustomFieldValue[] customFieldValues = null;
            foreach (var dynamicProperty in obj.propSet)
            {
                if (dynamicProperty.name == "name")
                {
                    vmInfo.strName = dynamicProperty.val.ToString();
                }
                else if (dynamicProperty.name == "summary")
                {
                    Vim25Api.VirtualMachineSummary vmSummary = (Vim25Api.VirtualMachineSummary)dynamicProperty.val;
                    if (vmSummary != null)
                    {
                        FillVMInfoFromVMSummary(ref vmInfo, vmSummary, nBasicPropFlags, nExPropFlags);
                    }
                }
                else if (dynamicProperty.name == "availableField")
                {
                    customFieldDefs = (Vim25Api.CustomFieldDef[])dynamicProperty.val;
                }
                else if (dynamicProperty.name == "customValue")
                {
                    customFieldValues = (Vim25Api.CustomFieldValue[])dynamicProperty.val;
                }
            }
            // Custom attributes are filled only when both the definitions and the values were
            // fetched, which needs VM_PROP_VM_ATTRIBUTES in the list query.
            if(customFieldValues != null && customFieldDefs !=null)
                FillCustomFields(obj.obj, out vmInfo.customAttributes, customFieldDefs, customFieldValues);
        }

        /// <summary>
        /// Copies identity, config, runtime, guest and storage fields from a VM summary into
        /// vmInfo, and resolves the host name through the cached name lookup. An exception part way
        /// through is logged, and vmInfo keeps the fields set before it.
        /// </summary>
        public void FillVMInfoFromVMSummary(ref SVMInfoLib vmInfo, Vim25Api.VirtualMachineSummary vmSummary, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            String strMethodName = "FillVMInfoFromVMSummary";
            try
            {
                vmInfo.moRef = vmSummary.vm;
                vmInfo.strMoRef = vmSummary.vm.Value;
                vmInfo.strName = vmSummary.config.name;
                // strUuid follows the instance-or-BIOS setting, while strBiosUuid and
                // strInstanceUuid keep both raw values for callers that need a specific one.
                vmInfo.strUuid = GetInstanceOrBiosUuid(vmSummary.config.instanceUuid, vmSummary.config.uuid);
                vmInfo.strBiosUuid = vmSummary.config.uuid;
                vmInfo.strInstanceUuid = vmSummary.config.instanceUuid;
                vmInfo.templateVM = vmSummary.config.template;

                // Save the config file
                vmInfo.strConfigFile = vmSummary.config.vmPathName;

                // Resolve the assocative datastore from file name
                vmInfo.strDataStoreName = GetDatastoreNameFromVMFileName(vmInfo.strConfigFile);
                vmInfo.memoryReservation = vmSummary.config.memoryReservation;
                vmInfo.memorySizeInMB = vmSummary.config.memorySizeMB;
                vmInfo.numEthernetCards = vmSummary.config.numEthernetCards;
                vmInfo.numOfCPU = vmSummary.config.numCpu;
                vmInfo.numDisks = vmSummary.config.numVirtualDisks;

                vmInfo.notes = vmSummary.config.annotation;

                if (vmSummary.config.managedBy != null)
                {
                    vmInfo.managedBy = vmSummary.config.managedBy.extensionKey;
                    vmInfo.managedByType = vmSummary.config.managedBy.type;
                }

                vmInfo.connectionState = (Int32)vmSummary.runtime.connectionState;
                vmInfo.faultToleranceState = (Int32)vmSummary.runtime.faultToleranceState;
                if (vmSummary.config.ftInfo != null)
                    vmInfo.faultToleranceRole = vmSummary.config.ftInfo.role;
                vmInfo.poweredState = (Int32)vmSummary.runtime.powerState;
                // Boot time is recorded only for a powered-on VM with a real boot time, as a UTC
                // string in sortable "u" form such as "2000-01-01 00:00:00Z". Otherwise the field
                // keeps its current value.
                if (vmSummary.runtime.powerState == Vim25Api.VirtualMachinePowerState.poweredOn && 
                           vmSummary.runtime.bootTimeSpecified && vmSummary.runtime.bootTime != DateTime.MinValue)
                    vmInfo.bootTime = vmSummary.runtime.bootTime.ToUniversalTime().ToString("u");
                vmInfo.memoryOverhead = vmSummary.runtime.memoryOverhead;
                vmInfo.hostMoref = vmSummary.runtime.host;
                vmInfo.hostMorefString = vmSummary.runtime.host.Value.ToString();
                vmInfo.hostName = GetHostNameFromHostMoref(vmSummary.runtime.host);

                // Values reported by the running guest win over the configured ones. The config
                // values are used when the guest reports nothing, for example when the tools are
                // not running.
                if (vmSummary.guest.guestFullName != null && vmSummary.guest.guestFullName.Length > 0)
                    vmInfo.strGuestOSName = vmSummary.guest.guestFullName;
                else
                    vmInfo.strGuestOSName = vmSummary.config.guestFullName;

                if (vmSummary.guest.guestId != null && vmSummary.guest.guestId.Length > 0)
                    vmInfo.strGuestOSVersion = vmSummary.guest.guestId;
                else
                    vmInfo.strGuestOSVersion = vmSummary.config.guestId;
                
                vmInfo.ipAddress = vmSummary.guest.ipAddress;
                vmInfo.dnsHostName = vmSummary.guest.hostName;
                vmInfo.toolsStatus = (Int32)vmSummary.guest.toolsStatus;
                vmInfo.strToolsStatus = GetToolsStatusString(vmSummary.guest.toolsStatus);

                if (null != vmSummary.storage)
                {
                    try
                    {
                        vmInfo.usedSize = vmSummary.storage.committed;
                        vmInfo.notSharedStorage = vmSummary.storage.unshared;
                        // Provisioned size is committed plus uncommitted. For example, 10 GB used
                        // and 30 GB not yet written give 40 GB provisioned.
                        vmInfo.provisionedSize = vmSummary.storage.committed + vmSummary.storage.uncommitted;
                    }
                    catch (Exception e1)
                    {
                        logger.Error(strMethodName, "Error processing VM {0} storage summary - {1}", vmInfo.moRef, e1.ToString());
                        vmInfo.notSharedStorage = -2;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
            }
        }

        /// <summary>
        /// Classifies a device as a SCSI, IDE, SATA or NVMe controller and fills the bus number,
        /// key, unit, type and shared-bus flag. It returns false for anything that is not a
        /// controller or is another kind of controller. Fields already written stay in
        /// diskController even when false is returned.
        /// </summary>
        public bool FillDiskControllerInfo(Vim25Api.VirtualDevice device, ref SDiskControllerLib diskController)
        {
            if (device is Vim25Api.VirtualController)
            {
                Vim25Api.VirtualController avDevice = (Vim25Api.VirtualController)device;
                diskController.nControllerBusNumber = avDevice.busNumber;
                diskController.key = device.key;
                diskController.unitNumber = device.unitNumber;
                diskController.sharedBus = false;
                if (device is Vim25Api.VirtualSCSIController)
                {
                    // A SCSI controller of none of the four listed classes is still reported as
                    // "scsi", but keeps whatever strScsiControllerType it already had.
                    // GetMaxDeviceCount then treats it as a 16-device controller.
                    Vim25Api.VirtualSCSIController scsicontroller = device as Vim25Api.VirtualSCSIController;
                    if (device is Vim25Api.VirtualBusLogicController)
                    {
                        diskController.strScsiControllerType = "VirtualBusLogicController";
                    }
                    else if (device is Vim25Api.VirtualLsiLogicSASController)
                    {
                        diskController.strScsiControllerType = "VirtualLsiLogicSASController";
                    }
                    else if (device is Vim25Api.ParaVirtualSCSIController)
                    {
                        diskController.strScsiControllerType = "ParaVirtualSCSIController";
                    }
                    else if (device is Vim25Api.VirtualLsiLogicController)
                    {
                        diskController.strScsiControllerType = "VirtualLsiLogicController";
                    }
                    diskController.strControllerType = "scsi";
                    if (scsicontroller.sharedBus != Vim25Api.VirtualSCSISharing.noSharing)
                        diskController.sharedBus = true;
                }
                else if (device is Vim25Api.VirtualIDEController)
                {
                    diskController.strControllerType = "ide";
                }
                else if (device is Vim25Api.VirtualAHCIController)
                {
                    diskController.strControllerType = "sata";
                }
                else if (string.Compare(device.deviceInfo.label, 0, "NVME", 0, "NVME".Length, true) == 0)
                {
                    // NVMe is recognised by a label starting with "NVME", ignoring case, for
                    // example "NVME controller 0".
                    diskController.strControllerType = "nvme";
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Joins the custom field definitions (key → name) with the VM's values (key → value) into
        /// name/value pairs. Every defined field is listed, with "" when the VM has no value for
        /// it. Arrays that are not given are read from the server. It returns false when either
        /// array cannot be obtained or anything throws.
        /// </summary>
        public bool FillCustomFields(Vim25Api.ManagedObjectReference vmMoref, out List<SVMOptionValueLib> customFields, 
                        Vim25Api.CustomFieldDef[] customFieldDefs, Vim25Api.CustomFieldValue[] customFieldValues)
        {
            String strMethodName = "FillCustomFields";
            customFields = new List<SVMOptionValueLib>();
            try
            {
                if(customFieldDefs == null)
                    customFieldDefs = (Vim25Api.CustomFieldDef[])_GetPropFromMoref(vmMoref, "availableField");
                if (customFieldDefs == null)
                    return false;

                if (customFieldValues == null)
                    customFieldValues = (Vim25Api.CustomFieldValue[])_GetPropFromMoref(vmMoref, "customValue");
                if (customFieldValues == null)
                    return false;

                Dictionary<int, string> customFieldsKeyItems = new Dictionary<int, string>();
                Dictionary<int, string> customFieldValueItems = new Dictionary<int, string>();

                // key:
                foreach (var customField in customFieldDefs)
                {
                    // The indexer is used, so a repeated key keeps the last name instead of
                    // throwing.
                    customFieldsKeyItems[customField.key] = customField.name;
                }

                // value:
                foreach (var value in customFieldValues)
                {
                    // Every value is cast to the string subtype. Any other subtype throws, and the
                    // catch makes the whole call return false.
                    Vim25Api.CustomFieldStringValue stringValue = (Vim25Api.CustomFieldStringValue)value;
                    customFieldValueItems[value.key] = stringValue.value;
                }

                // Output order follows the definition dictionary's key order, not the VM's value
                // order.
                foreach (var key in customFieldsKeyItems.Keys)
                {
                    SVMOptionValueLib valueLib = new SVMOptionValueLib();
                    valueLib.key = customFieldsKeyItems[key];
                    valueLib.value = "";
                    if (customFieldValueItems.ContainsKey(key))
                    {
                        valueLib.value = customFieldValueItems[key];
                    }
                    customFields.Add(valueLib);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception - {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the text between the first '[' and the next ']', for example "[ds1] vm1/vm1.vmx"
        /// → "ds1". A path without both brackets gives "".
        /// </summary>
        public String GetDatastoreNameFromVMFileName(String strVMFileName)
        {
            int index1 = strVMFileName.IndexOf('[');
            int index2 = (index1 == -1) ? -1 : strVMFileName.IndexOf(']', index1);

            if (index1 == -1 || index2 == -1)
                return "";
            else
                return strVMFileName.Substring(index1 + 1, index2 - index1 - 1);
        }

        /// <summary>
        /// Maps four tools states to display text; any other state gives "".
        /// </summary>
        public String GetToolsStatusString(Vim25Api.VirtualMachineToolsStatus toolstatus)
        {
            String status = "";

            switch (toolstatus)
            {
                case Vim25Api.VirtualMachineToolsStatus.toolsNotInstalled: //VMwareTools not installed
                    status = "Not installed";
                    break;
                case Vim25Api.VirtualMachineToolsStatus.toolsNotRunning: //Tools running status unknown
                    status = "Not running";
                    break;
                case Vim25Api.VirtualMachineToolsStatus.toolsOk: //VMware Tools is installed and is running and up-to-date.
                    status = "Current";
                    break;
                case Vim25Api.VirtualMachineToolsStatus.toolsOld: //Out of date custom tools
                    status = "Out of date";
                    break;
            }
            return status;
        }

        /// <summary>
        /// Builds one record per Ethernet card: label, MAC, key, card type, connection flag, IPv4
        /// addresses from guest info, and network name and id. A distributed port group is named
        /// "PortGroup (Switch)", which GetNetworkMoref later cuts back. It returns true with an
        /// empty list for a VM with no hardware, and false on any exception or failed network
        /// listing.
        /// </summary>
        public bool GetNetworkForVM(string vmName, Vim25Api.ManagedObjectReference vmMoRef, Vim25Api.VirtualHardware hardware,
                                Vim25Api.GuestInfo guestInfo, out List<SVMNetworkCardLib> networkCards)
        {
            String strMethodName = "GetNetworkForVM";
            Vim25Api.ObjectContent[] dpgObjectContent = null;
            Vim25Api.ObjectContent[] opaqueObjectContent = null;
            networkCards = new List<SVMNetworkCardLib>();

            /* vm has no hardware -- template? skip this vm */
            if (hardware == null || hardware.device == null)
            {
                logger.DebugLvl(strMethodName, 5, "VM {0} has no network adapters", vmName);
                return true;
            }

            try
            {
                #region Find and Fill Network Configuration Parameters
                for (int i = 0; i < hardware.device.Length; i++)
                {
                    if (hardware.device[i] is Vim25Api.VirtualEthernetCard)
                    {
                        Vim25Api.VirtualEthernetCard aEnetCard = hardware.device[i] as Vim25Api.VirtualEthernetCard;
                        string sNetworkName = "";
                        string sNetworkId = "";

                        if (aEnetCard.backing != null)
                        {
                            if (aEnetCard.backing is Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo)
                            {
                                Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo info = (Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo)aEnetCard.backing;
                                if (info.port != null && !string.IsNullOrEmpty(info.port.portgroupKey))
                                {
                                    // The datacenter lookup runs for each distributed card, even
                                    // though the port group list below is fetched only once.
                                    Vim25Api.ManagedObjectReference datacenterRef = GetDatacenterMorefFromVMMoref(vmMoRef);

                                    // The port group list of the first distributed card is reused
                                    // for later cards. This assumes all cards of the VM sit in one
                                    // datacenter.
                                    if (dpgObjectContent == null)
                                    {
                                        if (!GetAllDVPortGroupsForDatacenter(datacenterRef, out dpgObjectContent))
                                        {
                                            logger.Error(strMethodName, "Failed to get DistributedPortGroup properties");
                                            return false;
                                        }
                                    }
                                    sNetworkId = info.port.portgroupKey;

                                    foreach (Vim25Api.ObjectContent pGroup in dpgObjectContent)
                                    {
                                        if (pGroup.propSet != null)
                                        {
                                            string pGroupKey = "";
                                            Vim25Api.DVPortgroupConfigInfo configInfo = null;
                                            foreach (var dynamicProperty in pGroup.propSet)
                                            {
                                                if (dynamicProperty.name == "key" && dynamicProperty.val is string)
                                                    pGroupKey = (string)dynamicProperty.val;
                                                if (dynamicProperty.name == "config" && dynamicProperty.val is Vim25Api.DVPortgroupConfigInfo)
                                                    configInfo = (Vim25Api.DVPortgroupConfigInfo)dynamicProperty.val;
                                            }

                                            // Only the port group whose key equals the card's key
                                            // gives a name. Without a match, the name stays ""
                                            // while the id still holds the key.
                                            if (pGroupKey != info.port.portgroupKey)
                                            {
                                                continue;
                                            }

                                            if (configInfo != null && !string.IsNullOrEmpty(configInfo.name))
                                            {
                                                sNetworkName = configInfo.name;
                                                string dvSwitchName = GetNetworkNameFromNetworkMoref(configInfo.distributedVirtualSwitch);
                                                if (!string.IsNullOrEmpty(dvSwitchName))
                                                {
                                                    // For example, port group "Prod" on switch "dvs1"
                                                    // gives "Prod (dvs1)". A switch whose name cannot be
                                                    // read leaves just "Prod".
                                                    sNetworkName = sNetworkName + " (" + dvSwitchName + ")";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (aEnetCard.backing is Vim25Api.VirtualEthernetCardNetworkBackingInfo)
                            {
                                Vim25Api.VirtualEthernetCardNetworkBackingInfo info = (Vim25Api.VirtualEthernetCardNetworkBackingInfo)aEnetCard.backing;
                                if (!string.IsNullOrEmpty(info.deviceName))
                                    sNetworkName = info.deviceName;
                            }
                            else if (aEnetCard.backing is Vim25Api.VirtualEthernetCardOpaqueNetworkBackingInfo)
                            {
                                Vim25Api.VirtualEthernetCardOpaqueNetworkBackingInfo info = (Vim25Api.VirtualEthernetCardOpaqueNetworkBackingInfo)aEnetCard.backing;
                                if (!string.IsNullOrEmpty(info.opaqueNetworkId))
                                {
                                    Vim25Api.ManagedObjectReference datacenterRef = GetDatacenterMorefFromVMMoref(vmMoRef);

                                    // As with port groups, the opaque network list is fetched once
                                    // and reused for every opaque-backed card.
                                    if (opaqueObjectContent == null)
                                    {
                                        if (!GetAllOpaqueNetworksForDatacenter(datacenterRef, out opaqueObjectContent))
                                        {
                                            logger.Error(strMethodName, "Failed to get Opaque Network properties");
                                            return false;
                                        }
                                    }
                                    sNetworkId = info.opaqueNetworkId;

                                    foreach (Vim25Api.ObjectContent pGroup in opaqueObjectContent)
                                    {
                                        if (pGroup.propSet != null)
                                        {
                                            foreach (var dynamicProperty in pGroup.propSet)
                                            {
                                                if (dynamicProperty.name == "summary")
                                                {
                                                    Vim25Api.OpaqueNetworkSummary summary = (Vim25Api.OpaqueNetworkSummary)dynamicProperty.val;
                                                    if (summary.opaqueNetworkId == info.opaqueNetworkId)
                                                    {
                                                        sNetworkName = summary.name;
                                                        break;
                                                    }
                                                }
                                                if (!string.IsNullOrEmpty(sNetworkName))
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        SVMNetworkCardLib vmNetworkCard = new SVMNetworkCardLib();
                        vmNetworkCard.label = aEnetCard.deviceInfo.label;
                        vmNetworkCard.networkName = sNetworkName;
                        vmNetworkCard.macAddress = aEnetCard.macAddress;
                        vmNetworkCard.key = aEnetCard.key;
                        vmNetworkCard.networkId = sNetworkId;
                        // The card type is the class name after "Vim25Api.Virtual". For example, a
                        // type name ending in "Vim25Api.VirtualVmxnet3" gives "Vmxnet3", which
                        // CreateVMNetworkCardByType maps back to the same card class. Classes
                        // without that prefix, such as ParaVirtual types, leave nicType unset.
                        var strNicType = aEnetCard.GetType().ToString();
                        var strSubStringToFind = "Vim25Api.Virtual";
                        var substrIndex = strNicType.IndexOf(strSubStringToFind);
                        if (substrIndex != -1)
                        {
                            substrIndex += strSubStringToFind.Length;
                            vmNetworkCard.nicType = strNicType.Substring(substrIndex);
                        }

                        // A card counts as connected when it is connected now or set to connect at
                        // power-on.
                        if (aEnetCard.connectable != null)
                            vmNetworkCard.isConnected = aEnetCard.connectable.connected || aEnetCard.connectable.startConnected;
                        else
                            vmNetworkCard.isConnected = false;

                        // Guest NICs are matched to cards by deviceConfigId, which equals the
                        // card's device key. Cards the guest does not report get no address.
                        if (guestInfo != null && guestInfo.net != null)
                        {
                            foreach (Vim25Api.GuestNicInfo tmpNicInfo in guestInfo.net)
                            {
                                if (tmpNicInfo.deviceConfigId == vmNetworkCard.key)
                                {
                                    //IPv4 support for now
                                    if (tmpNicInfo.ipAddress != null)
                                        vmNetworkCard.ipAddress =
                                            BuildIPAddressString(tmpNicInfo.ipAddress, AddressFamily.InterNetwork);
                                    else
                                        logger.DebugLvl(strMethodName, 5, "VM {0} has no ipaddress assigned.", vmName);
                                }
                            }
                        }
                        logger.DebugLvl(strMethodName, 5, "VM {0} network label: {1}", vmName, vmNetworkCard.label);
                        networkCards.Add(vmNetworkCard);
                    }
                }
                #endregion FindNetworkConfigurationParameters

            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "VM {0}: Exception while accessing VM network devices - {1}", vmName, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps only addresses of the given family that parse, joined with ", ". For example, one
        /// IPv4 entry, one IPv6 entry and one unparsable string give just the IPv4 entry.
        /// </summary>
        private string BuildIPAddressString(string[] ipAddressesList, AddressFamily family)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string ipAddress in ipAddressesList)
            {
                IPAddress address;
                if (IPAddress.TryParse(ipAddress, out address))
                {
                    if (address.AddressFamily == family)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");
                        sb.Append(ipAddress);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fills nPowerOffHours from the VM's event history. When that yields nothing and a host
        /// name is given, it tries the host's events instead. It returns 0 for a null moref, a host
        /// that cannot be found, a failed host query or an exception, and 1 otherwise.
        /// </summary>
        public int GetVMPowerOffTime(Vim25Api.ManagedObjectReference vmMoref, string hostName, ref int nPowerOffHours)
        {
            String strMethodName = "GetVMPowerOffTime";

            try
            {
                // Can not query without a valid moref
                if (null == vmMoref) return 0;

                // Each monitor creates its own event history collector and destroys it after
                // parsing. An exception in between skips that destroy call.
                EventHistoryCollectorMonitor eventMon = new EventHistoryCollectorMonitor();
                eventMon.initialize(_mconnection, _mconnection.Service, _mconnection.ServiceContent, vmMoref, logger);
                eventMon.CreateEventHistoryCollector();
                Vim25Api.PropertyFilterSpec spec = eventMon.CreateEventFilterSpec();
                int retVal = eventMon.ParseEvents(spec, ref nPowerOffHours);
                eventMon.DestroyEventHistoryCollector();
                // A return of 0 from ParseEvents sends the lookup on to the host's events.
                if (retVal == 0)
                {
                    logger.Error(strMethodName, "Failed to get events from VM, now we will try to get events from {0} host", hostName);
                    if (hostName.Length > 0)
                    {
                        Vim25Api.ManagedObjectReference hostMoref = GetHostMoref(hostName);
                        if (hostMoref == null)
                        {
                            logger.Error(strMethodName, "Failed to get host moref for {0} host", hostName);
                            return 0;
                        }
                        else
                        {
                            EventHistoryCollectorMonitor eventMonHost = new EventHistoryCollectorMonitor();
                            eventMonHost.initialize(_mconnection, _mconnection.Service, _mconnection.ServiceContent, hostMoref, logger);
                            eventMonHost.CreateEventHistoryCollector();
                            Vim25Api.PropertyFilterSpec eventFilter = eventMonHost.CreateEventFilterSpec();
                            retVal = eventMonHost.ParseHostEvents(eventFilter, ref nPowerOffHours);
                            eventMonHost.DestroyEventHistoryCollector();
                            if (retVal == 0)
                            {
                                logger.Error(strMethodName, "Failed to get events from host.");
                                return 0;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception VMName moref={0} {1}", vmMoref, e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// True only when the host's summary reports connectionState connected. Disconnected, not
        /// responding, any other state, an unreadable summary and exceptions all give false. It
        /// also caches the host's name as a side effect.
        /// </summary>
        public bool IsHostConnected(Vim25Api.ManagedObjectReference hostMoref)
        {
            String strMethodName = "IsHostConnected";
            if (null == hostMoref)
            {
                logger.Debug(strMethodName, "Host moref is NULL");
                return false;
            }

            try
            {
                Vim25Api.HostListSummary summary = (Vim25Api.HostListSummary)_GetPropFromMoref(hostMoref, "summary");
                if (null == summary)
                {
                    logger.Debug(strMethodName, "HostListSummary is null");
                    return false;
                }

                if (null == summary.runtime)
                {
                    logger.Debug(strMethodName, "HostListSummary.runtime is null");
                    return false;
                }

                if (null == summary.config)
                {
                    logger.Debug(strMethodName, "HostListSummary.config is null");
                    return false;
                }

                bool retVal = false;
                string hostName = summary.config.name.ToString();
                // The config name is cached, so later GetMorefName calls for this host make no
                // server round trip.
                CacheMorefName(hostMoref, hostName);
                // States not listed here leave retVal false.
                switch (summary.runtime.connectionState)
                {
                    case Vim25Api.HostSystemConnectionState.connected:
                        retVal = true;
                        break;
                    case Vim25Api.HostSystemConnectionState.disconnected:
                        logger.Debug(strMethodName, "Host [{0}] is disconnected", hostName);
                        retVal = false;
                        break;
                    case Vim25Api.HostSystemConnectionState.notResponding:
                        logger.Debug(strMethodName, "Host [{0}] is not responding", hostName);
                        retVal = false;
                        break;

                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Debug("Exception - [{0}]", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// True when the datastore summary reports accessible; a null moref, an unreadable summary
        /// or an exception gives false.
        /// </summary>
        public bool IsDatastoreConnected(Vim25Api.ManagedObjectReference dsMoref)
        {
            String strMethodName = "IsDatastoreConnected";

            if (null == dsMoref)
            {
                logger.Debug(strMethodName, "Datastore moref is null");
                return false;
            }

            try
            {
                Vim25Api.DatastoreSummary summary = (Vim25Api.DatastoreSummary)_GetPropFromMoref(dsMoref, "summary");
                if (null == summary)
                {
                    logger.Debug(strMethodName, "DatastoreSummary is null");
                    return false;
                }

                string dsName = summary.name.ToString();
                if (!summary.accessible)
                {
                    logger.Debug(strMethodName, "Datastore [{0}] is not accessible", dsName);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - [{0}]", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the guest OSes supported by a host or cluster, with their recommended SCSI
        /// controller and Ethernet card. BuildDeviceConfigSpec uses the Ethernet card choice. The
        /// argument is tried first as a host name, then as a moref Value. It returns null when any
        /// step fails.
        /// </summary>
        public List<SGuestOSInfoLib> GetAllGuestOS(string strHostNameOrClusterMoref)
        {
            String strMethodName = "GetAllGuestOS";

            try
            {
                var guestOSInfoList = new List<SGuestOSInfoLib>();
                Vim25Api.ManagedObjectReference computeResource = null;
                Vim25Api.ManagedObjectReference envBrowser = null;
                // A host name that matches no host, or a moref Value given instead, gives null
                // here and moves the lookup to the cluster branch.
                Vim25Api.ManagedObjectReference hostMoref = GetHostMoref(strHostNameOrClusterMoref);
                Vim25Api.VirtualMachineConfigOption configOption;

                // Track the host so we can query ConfigOption about this specific host
                if (hostMoref != null)
                {
                    computeResource = (Vim25Api.ManagedObjectReference)GetDynamicProperty(hostMoref, "parent");
                    if (computeResource == null)
                    {
                        logger.Error(strMethodName, "Unable to get compute resource for host [{0}]", strHostNameOrClusterMoref);
                        return null;
                    }
                }
                // Not a host moref, so it should be a cluster moref
                else
                {
                    hostMoref = GetMoref(strHostNameOrClusterMoref);
                    if (hostMoref == null)
                    {
                        logger.Error(strMethodName, "Unable to get host/cluster moref {0}", strHostNameOrClusterMoref);
                        return null;
                    }
                    // use the cluster for queries about the cluster
                    computeResource = hostMoref;
                    // For the host id, find the lowest version host in the cluster to ensure that we support all versions in the cluster
                    Vim25Api.ManagedObjectReference[] hostMorefs = (Vim25Api.ManagedObjectReference[])GetDynamicProperty(hostMoref, "host");
                    // For a cluster, the host with the lowest packed version is chosen, so the
                    // list contains only guests every host supports. For example, hosts at "6.5.0"
                    // (650) and "7.0.3" (703) give the 650 host.
                    int lowestVersion = int.MaxValue;
                    foreach (var temp in hostMorefs)
                    {
                        Vim25Api.ManagedObjectReference tempMoref = GetMoref(temp.Value);
                        Vim25Api.HostListSummary tempsummary = (Vim25Api.HostListSummary)_GetPropFromMoref(tempMoref, "summary");
                        int tempVersion = ConvertVersionString(tempsummary.config.product.version);
                        if (tempVersion < lowestVersion)
                        {
                            lowestVersion = tempVersion;
                            hostMoref = tempMoref;
                        }
                    }
                }

                // EnvironmentBrowser
                envBrowser = (Vim25Api.ManagedObjectReference)GetDynamicProperty(computeResource, "environmentBrowser");
                if (envBrowser == null)
                {
                    logger.Error(strMethodName, "Failed to get environmentBrowser for host [{0}] compute resource [{1}]", 
                                    strHostNameOrClusterMoref, computeResource.Value.ToString());
                    return null;
                }

                // The environment browser belongs to the compute resource or cluster, while the
                // host argument narrows the answer to that host's version.
                configOption = _mconnection.Service.QueryConfigOption(envBrowser, null, hostMoref);
                if (configOption == null)
                {
                    logger.Error(strMethodName, "No VirtualHardwareInfo found in ComputeResource");
                    return null;
                }
            
                foreach (var guestIdOS in configOption.guestOSDescriptor)
                {
                    SGuestOSInfoLib guestInfo = new SGuestOSInfoLib();
                    guestInfo.fullName = guestIdOS.fullName;
                    guestInfo.guestID = guestIdOS.id;
                    guestInfo.recommendedSCSIController = guestIdOS.recommendedSCSIController;
                    guestInfo.recommendedEthernetCard = guestIdOS.recommendedEthernetCard;
                    guestOSInfoList.Add(guestInfo);
                }

                return guestOSInfoList;
            }
            catch (Exception e)
            {
                logger.Debug(strMethodName, "Exception - [{0}]", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Extracts the first argument value and the message text from a Vim25 fault's faultMessage
        /// element. It returns false with both outputs "" when either element is missing or the
        /// detail cannot be parsed. The detail is read before the try, so a SOAP exception without
        /// detail throws to the caller.
        /// </summary>
        public bool ParseReasonAndMessageFromSoapException(SoapException soapException, out string reason, out string message)
        {
            String strMethodName = "ParseReasonFromFault";
            string f = soapException.Detail.FirstChild.InnerXml;
            string argPath = "//v:faultMessage/v:arg/v:value";
            string msgPath = "//v:faultMessage/v:message";

            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                // The detail's inner XML can hold several sibling elements. A placeholder root
                // element makes it one well-formed document.
                doc.LoadXml("<dummy>" + f + "</dummy>");
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("v", "urn:vim25");
                // Both paths search the whole document, so only the first faultMessage argument
                // value and the first message are used. A missing node makes InnerText throw,
                // which the catch turns into false.
                reason = doc.SelectSingleNode(argPath, nsmgr).InnerText;
                message = doc.SelectSingleNode(msgPath, nsmgr).InnerText; 
                return true;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Unable to parse reason from fault: {0} - {1}", f, e.ToString());
                reason = "";
                message = "";
                return false;
            }
        }

        /// <summary>
        /// A fixed reference, with no server call, for the single datacenter that a standalone host
        /// exposes.
        /// </summary>
        protected static Vim25Api.ManagedObjectReference GetDefaultDatacenter()
        {
            // There is always only one datacenter under rootFolder, therefore we get a constant moref
            Vim25Api.ManagedObjectReference tdcMoRef = new Vim25Api.ManagedObjectReference();
            tdcMoRef.type = "Datacenter";
            tdcMoRef.Value = "ha-datacenter";
            return tdcMoRef;
        }

        /// <summary>
        /// Looks up a registered extension by key through the extension manager. It returns null
        /// when the lookup throws, and the exception is logged.
        /// </summary>
        public Vim25Api.Extension FindExtension(string key)
        {
            String strMethodName = "FindExtension";
            try
            {
                Vim25Api.Extension extension = _mconnection.Service.FindExtension(_mconnection.ServiceContent.extensionManager, key);
                return extension;
            }
            catch (Exception e)
            {
                logger.Error(strMethodName, "Exception in FindExtension - {0}", e.ToString());
                return null;
            }
        }
        #endregion
    }
}
