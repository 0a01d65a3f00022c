/*
 * Reads and writes vSphere tags by building PowerCLI command strings and running them in an
 * in-process PowerShell instance, then turning the returned objects into tag records or managed
 * object references. _Connect finds PowerCLI by checking the module list, then PSModulePath, then
 * the registry. It loads PowerCLI as a snap-in or as modules into a new runspace and runs
 * connect-viserver. Public operations go through RunScript, which calls Connect() and then
 * _RunScript; _RunScript waits with a timeout and retries on timeout-category errors. All scripts
 * share the one m_powershell whose command list is cleared per run, so concurrent calls would
 * interfere with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using CVVSWrapperLibManaged;
using Microsoft.Win32;

namespace VISDKWrapper
{
    /// <summary>
    /// PowerCLI-backed VMTags implementation; m_connection, m_logger and m_vmUtils come from the
    /// base class and are set by the constructor.
    /// </summary>
    class VMTagsPowerCLI : VMTags
    {
        /// <summary>
        /// Powershell object to help us execute PS commands
        /// </summary>
        PowerShell m_powershell = null;
        /// <summary>
        /// We need a Runspace when we run powershell 5.0
        /// </summary>
        Runspace m_runspace = null;         

        /// <summary>
        /// Only stores the dependencies; m_powershell and m_runspace stay null until _Connect runs,
        /// so no script can run before that.
        /// </summary>
        public VMTagsPowerCLI(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _vmUtils)
        {
            m_connection = _connection;
            m_logger = _logger;
            m_vmUtils = _vmUtils;
        }

        /// <summary>
        /// Escapes a value so it can be placed inside a single-quoted powershell string
        /// </summary>
        private static string EscapePSString(string value)
        {
            // Doubling a single quote is how PowerShell escapes it inside a single-quoted literal,
            // e.g. a'b becomes a''b; every user-supplied value below goes through here before
            // string.Format, so it cannot end the literal early.
            return value == null ? null : value.Replace("'", "''");
        }

        internal override bool GetCategoryList(out List<VISDKWrapper.STagCategoryInfoLib> categories)
        {
            categories = null;
            PSDataCollection<PSObject> PSResult;
            // Select narrows each output object to its Name property; the lookup of "name" below
            // still works because PSObject property names are matched case-insensitively.
            if (!RunScript("Get-Tagcategory | Select -Property Name", out PSResult))
                return false;                        

            categories = new List<STagCategoryInfoLib>();
            foreach (PSObject tagCategory in PSResult)
            {
                STagCategoryInfoLib localCategory = new STagCategoryInfoLib();
                localCategory.name = tagCategory.Properties["name"].Value.ToString();
                // The category id is set to its name, because the scripts in this class, such as
                // Get-Tag -category and Get-TagAssignment -category, select categories by name.
                localCategory.id = localCategory.name;
                categories.Add(localCategory);                
            }
            return true;
        }

        internal override bool GetTagsForCategoryId(STagCategoryInfoLib category, out List<VISDKWrapper.STagInfoLib> tags)
        {
            tags = null;
            PSDataCollection<PSObject> PSResult;
            string script = string.Format("Get-Tag -category '{0}' | Select -Property name", EscapePSString(category.name));
            if (!RunScript(script, out PSResult))
                return false;

            tags = new List<STagInfoLib>();
            foreach (PSObject tag in PSResult)
            {
                STagInfoLib local = new STagInfoLib();
                local.name = tag.Properties["name"].Value.ToString();
                // Tag ids are built as category/tag, e.g. Backup/Daily; GetVMInfoListForTag splits
                // such an id back at the first '/'.
                local.id = string.Format("{0}/{1}",category.name,local.name);
                tags.Add(local);
            }

            return true;
        }

        private string GetTaggedObjListScript(string categoryName, string tagName)
        {
            // The builder holds a format template, not a final script; {0} and {1} are filled at
            // the end with the escaped category and tag names.
            StringBuilder script = new StringBuilder("Get-TagAssignment -category '{0}' | where Tag -like ");            
            // For connection versions of 650 and above, the Tag value is matched against the tag
            // name alone; for lower versions it is matched against the pattern category/tag.
            if (m_connection.GetConnectionVersion() >= 650)
            {
                script.Append("'{1}'");;
            }
            else
            {
                script.Append("'{0}/{1}'");
            }
                        
            // Both names are escaped before substitution; a null name becomes an empty string in
            // the formatted script.
            return string.Format(script.ToString(), EscapePSString(categoryName), EscapePSString(tagName));
        }

        internal override bool GetTaggedObjList(STagCategoryInfoLib category, STagInfoLib tag, out List<Vim25Api.ManagedObjectReference> taggedObjList)
        {
            taggedObjList = null;
            // Despite its name, this variable holds the complete Get-TagAssignment script, which
            // the overload below runs and parses.
            string categoryOrCategoryName = GetTaggedObjListScript(category.name, tag.name);
            return GetTaggedObjList(categoryOrCategoryName,out taggedObjList);
        }

        /// <summary>
        /// Runs an assignment query and turns each result's Uid into a managed object reference; it
        /// is shared by the category, tag and tag-object lookups. It returns false with a null list
        /// only when the script fails; an empty result gives true and an empty list.
        /// </summary>
        internal bool GetTaggedObjList(string script, out List<Vim25Api.ManagedObjectReference> taggedObjList)
        {
            const string MOCALLED = "VMTagsPowerCLI::GetTaggedObjList";
            taggedObjList = null;
            PSDataCollection<PSObject> PSResult;
            if (!RunScript(script, out PSResult))
            {
                m_logger.Debug(MOCALLED, "No results for {0}", script);
                return false;
            }

            taggedObjList = new List<Vim25Api.ManagedObjectReference>();
            foreach (PSObject result in PSResult)
            {
                /*
                 * Uid looks like
                 * /VIServer=user@host:443/VirtualMachine=VirtualMachine-vm-23/TagAssignment=cv%3dtrueARNtsltrueARNtsl-ARNvsm%3a5022d437-3f54-1d7d-6c52-71d2fee2dc59/
                 * We want to extract the vmMoref - VirtualMachine-vm-23 and MoRef - 5022d437-3f54-1d7d-6c52-71d2fee2dc59
                 */
                string uuid = result.Properties["Uid"].Value.ToString();
                // Everything before /TagAssignment= names the tagged entity; if the marker is
                // absent, splits[0] is the whole Uid.
                string[] splits = Regex.Split(uuid, "/TagAssignment=");
                // For the sample Uid this gives VIServer=user@host:443 and
                // VirtualMachine=VirtualMachine-vm-23; only the last segment, the entity, is used.
                string[] vmMoref = splits[0].Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
                if (vmMoref.Length < 1)
                    continue;

                int type_startIndex = vmMoref[vmMoref.Length-1].IndexOf('=');
                if (type_startIndex == -1)
                    continue; // invalid chunk

                // vmMorefData becomes VirtualMachine-vm-23; segments without '=' or without a '-'
                // after it are skipped rather than failing the whole list.
                var vmMorefData = vmMoref[vmMoref.Length - 1].Substring(type_startIndex+1);
                var type_ValueIndex = vmMorefData.IndexOf('-');

                if (type_ValueIndex == -1)
                    continue; // possibly rootFolder

                // The split is at the first '-', so type is VirtualMachine and moval is vm-23;
                // later dashes stay in the value.
                string type = vmMorefData.Substring(0,type_ValueIndex);
                string moval = vmMorefData.Substring(type_ValueIndex + 1);

                var moref = m_vmUtils.CreateMoref(moval, type);
                taggedObjList.Add(moref);                
            }

            return true;
        }

        /// <summary>
        /// The list is created before the script runs, so on failure the caller gets an empty list
        /// rather than null.
        /// </summary>
        internal override bool GetTagsForVM(string vmMoref, out List<SInventoryInfoLib> tagsList)
        {
            const string MOCALLED = "GetTagsForVM";
            tagsList = new List<SInventoryInfoLib>();
            PSDataCollection<PSObject> PSResult;
            string script = string.Format("Get-TagAssignment -Entity $(Get-vm -Id '{0}')", EscapePSString(vmMoref));
            if (!RunScript(script, out PSResult))
            {
                m_logger.Error(MOCALLED, "Could not fetch tag associations for VM {0}", vmMoref);
                return false;
            }

            foreach (PSObject tag in PSResult)
            {
                SInventoryInfoLib localTags = new SInventoryInfoLib();
                localTags.strName = tag.Properties["Tag"].Value.ToString();
                string uid = tag.Properties["Uid"].Value.ToString();
                // get guid from uid
                localTags.strGUID = Regex.Split(uid, "/Tag=")[1].TrimEnd(new char[] { '/' });
                localTags.type = EInventoryTypeLib.Tag;
                tagsList.Add(localTags);
            }
            return true;
        }

        /// <summary>
        /// Attaches tags one at a time and keeps going after a failure. Entries missing a name or
        /// GUID are skipped without counting as failures. The result is false if any attachment
        /// failed; an empty list gives true.
        /// </summary>
        internal override bool AttachTagsToVM(string vmMoref, List<SInventoryInfoLib> tagsList)
        {
            const string MOCALLED = "AttachTagsToVM";
            bool allAttached = true;
            foreach (var tag in tagsList)
            {
                if (string.IsNullOrEmpty(tag.strName) || string.IsNullOrEmpty(tag.strGUID))
                {
                    m_logger.DebugLvl(MOCALLED, 5, "Skipping invalid tag for VM {0}", vmMoref);
                    continue;
                }
                if (!AttachTagToVM(vmMoref, tag))
                {
                    m_logger.Error(MOCALLED, "Could not attach {0} tag to {1} vm", tag.strName, vmMoref);
                    allAttached = false;
                }              
            }            
            return allAttached;
        }

        private bool AttachTagToVM(string vmMoref, SInventoryInfoLib tag)
        {
            const string MOCALLED = "AttachTagToVM";
            PSDataCollection<PSObject> PSResult;
            // The tag is looked up by its id (strGUID) and the VM by its moref id; strName is used
            // only for logging.
            string script = string.Format("new-tagassignment -Tag $(Get-Tag -id '{0}') -Entity $(Get-VM -id '{1}')", EscapePSString(tag.strGUID), EscapePSString(vmMoref));
            m_logger.DebugLvl(MOCALLED, 5, "Tagging vm {0} with tag  {1}", vmMoref, tag.strName);
            return RunScript(script, out PSResult);           
        }

        /// <summary>
        ///     This function checks for the powercli version and returns true
        ///     if the the current powercli version supports as a snapin , otherwise 
        ///     returns as fasle
        /// </summary>
        /// <param name="powercliVersion"></param>
        /// <returns>True if snapin is supported , false if module is required</returns>
        private bool IsSnapInSupported(string powercliVersion)
        {
            // Version.Parse throws on text such as 6 with no minor part; _Connect calls this
            // inside its try block, so that case is logged and the connection fails.
            Version pcliver = Version.Parse(powercliVersion);
            Version sixdotfivever = new Version(6, 0);
            // Versions below 6.0 load as a snap-in, e.g. 5.8 gives true; 6.3, which is set when
            // PowerCLI is found through PSModulePath, gives false and so takes the module path.
            if (pcliver.CompareTo(sixdotfivever) < 0)
                return true;
            else
                return false;
        }

        /// <summary>
        ///     This function fetches the powercli version and its associated module path
        ///     For powercli 6.5+  - we try to discover from powershell module list
        ///     For powercli 6.3,6.0 - we try fetching from the registry.
        ///     We assume only one powercli version is present on the VC
        /// </summary>
        /// <param name="PCLIModulesPath">Powercli Modules path</param>
        /// <param name="PCLIVersion">PowerCli Version</param>
        /// <returns>true if we can get the module path and version , false if we cannot determine</returns>
        public bool getPowerCliProperties(out string PCLIVersion,
                                          out string PCLIModulesPath)
        {
            // Three lookups are tried in order, and the first hit wins. Each return path assigns
            // both out values.
            const string METHOD_NAME = "PowerCLIWrapper::getPowerCliProperties";
            // First , check if powerCLI 6.5 (module based) is already loaded in this powershell
            const string myScript = "Get-Module -Name VMware.PowerCLI -ListAvailable";
            PSDataCollection<PSModuleInfo> results;
            // This calls _RunScript directly, without the Connect() step RunScript adds, because
            // it runs from inside _Connect; it relies on m_powershell having been created at the
            // start of _Connect.
            if (_RunScript<PSModuleInfo>(myScript, out results) && results != null && results.Count > 0)
            {
                // An empty module path makes _Connect import the modules by name rather than by
                // .psd1 path.
                PCLIVersion = results.First().Version.ToString();
                //Looks like this dll is present in the GAC, note there can be more than one module listed
                //but we assume we are only intereested on the first one.
                PCLIModulesPath = "";
                m_logger.DebugLvl(METHOD_NAME, 5, "VMware.PowerCLI module is found");
                return true;
            }

            m_logger.DebugLvl(METHOD_NAME, 5, "VMware.PowerCLI module is not found");
            
            // Moment of truth, this is not present - so crawl the Registry to
            // get the powercli version and path to load it manually as a module :(

            // First of all, check if the environment variable for powershell module
            // path contains the powercli installed path in the registry
            const string PSMODULEPATH = "PSModulePath";
            string pathString = Environment.GetEnvironmentVariable(PSMODULEPATH);
            if (pathString == null)
            {
                m_logger.DebugLvl(METHOD_NAME, 5, "Environment variable PSModulePath is not present");
            }
            else
            {
                // PSModulePath entries are separated by ';'; the first entry that contains the
                // PowerCLI install folder is taken as the modules path.
                foreach (string path in pathString.Split(';'))
                {
                    if (path.Contains(@"VMware\Infrastructure\PowerCLI"))
                    {
                        //We found the powerCLI modules installed location.
                        PCLIModulesPath = path;
                        // The fixed 6.3 is only used to make IsSnapInSupported choose module
                        // loading.
                        PCLIVersion = "6.3"; // we shouldnt be needing the actual version
                        m_logger.DebugLvl(METHOD_NAME, 5, "Found powercli module path {0}", PCLIModulesPath);
                        return true;
                    }
                }
            }
            
            string powercliKeyFormat64Bit = @"software\wow6432node\VMware, Inc.\VMware vSphere PowerCLI";
            // Both outputs are reset here so that they hold empty strings if the registry lookup
            // fails or throws.
            PCLIVersion = "";
            PCLIModulesPath = "";
            RegistryKey powercliKey = null;
            try
            {
                // In Windows
                powercliKey = Registry.LocalMachine.OpenSubKey(powercliKeyFormat64Bit);
                if (powercliKey == null)
                {
                    // In Win32
                    string powercliKeyFormat32Bit = @"software\VMware, Inc.\VMware vSphere PowerCLI";
                    powercliKey = Registry.LocalMachine.OpenSubKey(powercliKeyFormat32Bit);

                    if (powercliKey == null)
                    {
                        m_logger.DebugLvl(METHOD_NAME, 5, "Cannot open VMWare registry hive");                        
                        return false;
                    }
                }

                // If either value is missing, GetValue returns null and ToString throws; the catch
                // below turns that into false.
                PCLIVersion = powercliKey.GetValue("InstalledVersion").ToString();
                // Modules is appended to the install path, and getRequiredPSFilePath resolves each
                // module's .psd1 under it.
                PCLIModulesPath = Path.Combine(powercliKey.GetValue("InstallPath").ToString(),
                                                "Modules");
                powercliKey.Close();
                
            }
            catch (Exception e)
            {
                m_logger.Error(METHOD_NAME, "Exception while fetching powershell properties {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attempts to connect to powercli and establishes a powerCLISession
        /// </summary>
        /// <returns>true if successfully connected, false otherwise</returns>
        internal override bool _Connect()
        {
            // Steps must run in this order: create the shell, find PowerCLI, build and open a
            // runspace with PowerCLI loaded, then run connect-viserver on it. Any exception after
            // discovery is logged with the version and path and gives false.
            const string MOCALLED = "PowerCLIWrapper::_Connect";
            // First create a powershell instance - need a runspace
            m_powershell = PowerShell.Create();
            string PCLIVersion;
            string PowerCliModulePath;
            if (!getPowerCliProperties(out PCLIVersion, out PowerCliModulePath))
                return false;
            m_logger.DebugLvl(MOCALLED, 5, "Powercli version {0} : Powercli Modules path {1}",
                PCLIVersion, PowerCliModulePath);
            
            try
            {
                if (IsSnapInSupported(PCLIVersion))
                {
                    m_logger.DebugLvl(MOCALLED, 5, "Loading Powercli version {0} as a snapin ",PCLIVersion);
                    // Create a RunspaceConfiguration and add the PSSnapin to use
                    RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                    m_runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                    m_runspace.Open();

                    // Create a shell based on this runspace
                    m_powershell = PowerShell.Create();
                    PSSnapInException e;
                    runspaceConfiguration.AddPSSnapIn("VMware.VimAutomation.Core", out e);
                    m_powershell.Runspace = m_runspace;
                }
                else
                {
                    m_logger.DebugLvl(MOCALLED, 5, "Loading Powercli version {0} as a Module", PCLIVersion);
                    InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
                    
                    // The four modules are passed to ImportPSModule in this order: sdk, common,
                    // cis.core, core.
                    string[] powercli6PSModulesNames = new[]
                    {
                        "VMWare.vimautomation.sdk", 
                        "VMWare.vimautomation.common",
                        "VMWare.vimautomation.cis.core",
                        "VMWare.vimautomation.core"
                    };
                    
                    // With a known path, each name becomes a full .psd1 path; with an empty path,
                    // as when the module list already has VMware.PowerCLI, names are imported as
                    // they are.
                    if (!string.IsNullOrEmpty(PowerCliModulePath))
                        powercli6PSModulesNames = powercli6PSModulesNames.Select(s => getRequiredPSFilePath(PowerCliModulePath, s)).ToArray();
                    
                    initialSessionState.ImportPSModule(powercli6PSModulesNames);
                    m_runspace = RunspaceFactory.CreateRunspace(initialSessionState);
                    m_runspace.Open();
                    m_powershell.Runspace = m_runspace;
                }
                // Connect to the VI Server
                string username;
                int port;
                string serverIP, password, script;
                m_connection.GetCredentials(out serverIP, out port, out username, out password);
                // Server, user and password are escaped for single quotes; the port is an int, so
                // it is inserted as digits.
                script = string.Format("connect-viserver '{0}' -port '{1}' -user '{2}' -password '{3}'",
                    EscapePSString(serverIP), port, EscapePSString(username), EscapePSString(password));
                PSDataCollection<PSObject> PSResult;
                // This again uses _RunScript directly, since RunScript would call Connect(); the
                // result of connect-viserver decides the result of _Connect.
                return _RunScript<PSObject>(script, out PSResult);
            }
            catch (Exception e)
            {
                m_logger.Error(MOCALLED,
                                "While connecting to PowerCli version {0} installed at {1} , Exception found - {2}",
                                PCLIVersion,
                                PowerCliModulePath,
                                e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Gets the psd1 file pathname given the module pathname
        /// </summary>
        /// <param name="pcliModulePath"></param>
        /// <param name="moduleName"></param>
        /// <returns></returns>
        private string getRequiredPSFilePath(string pcliModulePath, string moduleName)
        {
            //PowerCLI\Modules\VMware.VimAutomation.Core
            string destDir = Path.Combine(pcliModulePath, moduleName);
            //PowerCLI\Modules\VMware.VimAutomation.Core\VMware.VimAutomation.Core.psd1
            string psd1Path = Path.Combine(destDir, moduleName + ".psd1");
            //Use this to import the required module

            m_logger.DebugLvl("getRequiredModules",5,"Required Psd1 file path is {0}",psd1Path);
            // For a module name N this returns pcliModulePath\N\N.psd1.
            return psd1Path;
        }

        /// <summary>
        /// Runs the script on the the EX powershell instance
        /// </summary>
        /// <param name="script">Powershell script to run</param>
        /// <returns>true on success, false on failure</returns> 
        public bool RunScript(string script)
        {
            // Runs the script for its success or failure only and throws away the output.
            PSDataCollection<PSObject> PSResult;
            return RunScript(script, out PSResult);
        }
        /// <summary>
        /// Runs the script on the the EX powershell instance
        /// </summary>
        /// <param name="script">Powershell script to run</param>
        /// <param name="results">If not null, contains the Powershell results</param>
        /// <returns>true on success, false on failure</returns>        
        public bool RunScript(string script, out PSDataCollection<PSObject> results)
        {
            results = null;
            // Every script is preceded by Connect(); if that returns false, the script is not run
            // and results stay null.
            if (!Connect())
                return false;
            
            if (!_RunScript<PSObject>(script, out results))
                return false;

            return true;
        }

        /// <summary>
        ///     Generic result to differentiate between Modules and Snapins
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="script"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public bool _RunScript<T>( string script, out PSDataCollection<T> results)
        {
            //- nVSATagsRetryCount - The number of times we retry a powercli command (this includes the time taken to launch the powershell as well)
            int retryCount = 2;
            //- nPowerCliMaxWaitMS - Time to wait for the powershell command to complete the execution inmilli seconds
            int MaxWaitMs = 120000;
            const string MOCALLED = "PowerCLIWrapper::_RunScript";
            CVVSWrapperLibManaged.CVPIWrapper cvwrap = new CVPIWrapper();
            // Registry values, when present, override the defaults of 2 attempts and 120000 ms;
            // the bounds allow any int, and a retry count of 0 or less skips the loop and returns
            // false.
            cvwrap.getRegistryValue("nVSATagsRetryCount", ref retryCount,Int32.MinValue, Int32.MaxValue);
            cvwrap.getRegistryValue("nPowerCliMaxWaitMS", ref MaxWaitMs,Int32.MinValue, Int32.MaxValue);

            results = null;
            while (retryCount > 0)
            {
                try
                {
                    // Clearing the command list stops a previous script from being chained into
                    // this run on the shared instance.
                    m_powershell.Commands.Clear();
                    m_powershell.AddScript(script);                
                    m_logger.DebugLvl(MOCALLED, 5, "Starting to fetch results for {0}", GetLogableScript(script));
                    var outputItems = new PSDataCollection<T>();
                    // There is no pipeline input; output goes into a collection typed T, which
                    // lets getPowerCliProperties receive PSModuleInfo objects directly.
                    IAsyncResult asyncResult = m_powershell.BeginInvoke<PSObject, T>(null, outputItems);

                    // A timeout returns false at once and uses up no retry.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(MaxWaitMs,true))
                    {
                        m_logger.Error(MOCALLED, "Failed to execute {0} in the specified wait time of {1} milliseconds", GetLogableScript(script),MaxWaitMs);
                        return false;
                    }

                    m_powershell.Commands.Clear();

                    // Only errors that isErrorFatal treats as retriable use up one attempt; with
                    // the default of 2, a script runs at most twice.
                    if (m_powershell.HadErrors || !asyncResult.IsCompleted)
                    {
                        m_logger.Error(MOCALLED, "There were errors while running {0}", GetLogableScript(script));
                        if (isErrorFatal(m_powershell.Streams.Error))
                            return false;
                        retryCount--;
                        continue;
                    }

                    // EndInvoke rethrows pipeline failures, which the catch below turns into false
                    // without a retry.
                    m_powershell.EndInvoke(asyncResult);
                    results = outputItems;

                    return true;
                }
                catch (Exception e)
                {
                    // Any exception ends the call on the first attempt, with results left null.
                    m_logger.error("exception running script [{0}] - {1}", GetLogableScript(script), e.ToString());
                    return false;
                }
            }
            return false;
        }
    
        private string GetLogableScript(string script)
        {
            // connect-viserver scripts carry the password, so they are logged under a fixed label;
            // the match is case-sensitive and fits the lowercase script built in _Connect.
            if (script.StartsWith("connect"))
                return "the connection script";
            return script;
        }

        /// <summary>
        ///     Checks to determine success (or) retriable error
        /// </summary>
        /// <param name="errorRecords"></param>
        /// <returns></returns>
        private bool isErrorFatal(PSDataCollection<ErrorRecord> errorRecords)
        {
            // Only the first error record decides. OperationTimeout means non-fatal and any other
            // category means fatal, while an empty collection is non-fatal, so _RunScript retries.
            const string MOCALLED = "PowerCLIWrapper::isErrorFatal";
            foreach (ErrorRecord rec in errorRecords)
            {
                if (rec.CategoryInfo.Category != ErrorCategory.OperationTimeout)
                {                    
                    m_logger.Error(MOCALLED,"Fatal Error - {1} :{0}", rec.ToString(), rec.CategoryInfo.Category.ToString());
                    return true;
                }
                m_logger.Error(MOCALLED,"Non Fatal Error - {1} :{0}", rec.ToString(), rec.CategoryInfo.Category.ToString());
                return false;
            }
            return false;
        }
        /// <summary>
        /// Writes each property name and value of one PowerShell object to the console.
        /// </summary>
        public void DumpObject(PSObject psObj)
        {
            foreach (PSPropertyInfo prop in psObj.Properties)
            {
                Console.WriteLine("prop: {0}  Value: {1}", prop.Name, prop.Value.ToString());
            }
        }

        internal override bool GetVMInfoListForTag(string name, string id, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            // A non-empty id takes priority over the name; ids produced by GetTagsForCategoryId
            // have the form category/tag.
            var tag = string.IsNullOrEmpty(id) ? name : id;
            morefList = null;
            // The split stops at the first '/': Backup/Daily searches tag Daily in category
            // Backup, while Daily searches every category and may match several tags.
            var nameInfo = tag.Split(new[] { '/' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var script = nameInfo.Length == 2 ? string.Format("Get-Tag -Name '{1}' -Category '{0}'", EscapePSString(nameInfo[0]), EscapePSString(nameInfo[1]))
                : string.Format("Get-Tag -Name '{0}'", EscapePSString(tag));
            PSDataCollection<PSObject> results;
            if (!RunScript(script, out results)) 
                return false;
            var moreflist = new List<Vim25Api.ManagedObjectReference>();
            foreach (PSObject psObject in results)
            {
                var category = psObject.Properties["Category"].Value.ToString();
                var name1 = psObject.Properties["Name"].Value.ToString();
                // Each matching tag is searched within its own category by comparing Tag.Name, not
                // through the version-dependent pattern of GetTaggedObjListScript; the doubled
                // braces are literal braces for string.Format.
                script =  string.Format("Get-TagAssignment -category '{0}'| Where-Object {{$_.Tag.Name -like '{1}'}}", EscapePSString(category), EscapePSString(name1));
                List<Vim25Api.ManagedObjectReference> result;
                // Results from all matching tags are merged, but a single failed lookup returns
                // false and leaves morefList null.
                if (GetTaggedObjList(script, out result))
                    moreflist.AddRange(result);
                else
                    return false;
            }
            morefList = moreflist;
            return true;
        }

        internal override bool GetVMInfoListForCategory(string name, string id, out List<Vim25Api.ManagedObjectReference> morefList)
        {
            // Category ids from GetCategoryList equal the category name, so either value selects
            // the same category.
            var category = string.IsNullOrEmpty(id) ? name : id;
            var script = string.Format("Get-TagAssignment -category '{0}'", EscapePSString(category));
            return GetTaggedObjList(script, out morefList);
        }

        /// <summary>
        /// This does nothing; m_runspace and m_powershell are left as they are.
        /// </summary>
        internal override void Disconnect()
        {
            
        }
    }
}
