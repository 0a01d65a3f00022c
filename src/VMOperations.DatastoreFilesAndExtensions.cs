/*
 * Wraps vSphere SDK calls for datastore upkeep, checks, copies and deletes of datastore files,
 * extension registration, VM disk consolidation, snapshot-location and NIC reconfiguration, and
 * parallel host storage rescans. Most methods resolve names to managed object references through
 * vmUtils and call a method on the shared _mconnection.Service. Task-based calls then block on
 * vmUtils.WaitForTask or WaitForTaskInfo, where only the string "success" or TaskInfoState.success
 * counts as success. Most failures are logged and turned into 0 or false rather than thrown, and
 * some paths also store a message in m_lastErrorString. Several methods feed each other:
 * SetVMSnapshotLocation calls CheckDatastoreFile and CreateDataStoreFolder, and the delete helpers
 * hand off to lower-level overloads. RescanAll_Parallel chains two asynchronous rescans per host
 * through a pair of event handlers that stay subscribed only while it waits.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using CVVSWrapperLibManaged;
using Vim25Api;

namespace VISDKWrapper
{
    public partial class VMOperations
    {
		/// <summary>
		/// Finds the host by name and then the datastore scoped to that host, and delegates the
		/// removal to the overload taking both references, returning its status. A missing host, a
		/// missing datastore or any exception gives 0 with m_lastErrorString set.
		/// </summary>
		public int RemoveDatastore(string strHostName, string strDSName)
		{
            int ret = 0;
            // Cleared first so that a message left by an earlier call is not reported after this
            // one.
            m_lastErrorString = "";

            try
            {   
                var mo_hostmoref = vmUtils.GetHostMoref(strHostName);
                if (mo_hostmoref == null)
                {
                    logger.error("unable to find host {0}", strHostName);
                    m_lastErrorString = "Unable to find host";
                    return 0;
                }

                // The lookup is scoped to the host reference found above, so a datastore with this
                // name that the host does not see is reported as not found.
                ManagedObjectReference mo_datastoremoref = vmUtils.GetDatastoreMoref(strDSName, "", mo_hostmoref);
                if (mo_datastoremoref == null)
                {
                    logger.error("unable to find datastore {0}", strDSName);
                    m_lastErrorString = "Unable to find datastore";
                    return 0;
                }

                ret = RemoveDatastore(mo_hostmoref, mo_datastoremoref);
            }

            catch (Exception e)
            {
                logger.error("failed to remove datastore - {0}", e.ToString());
                m_lastErrorString = e.Message;
                ret = 0;
            }

            return ret;
		}

        /// <summary>
        /// Renames the datastore in one synchronous service call. It returns 1 when the call
        /// returns without throwing and 0 when it throws, and the error is only logged at debug
        /// level, with no m_lastErrorString update.
        /// </summary>
        public int RenameDatastore(ManagedObjectReference Moref,
                               string strdatastoreName)
        {
            int returnStatus = 0;
            String sMethod = "RenameDatastore";

            try
            {
                _mconnection.Service.RenameDatastore(Moref, strdatastoreName);

                returnStatus = 1;
            }
            catch (Exception e)
            {
                returnStatus = 0;
                var message = "RenameDatastore Failed with error:" + e.GetType() + e.ToString();
                logger.Debug(sMethod, "{0}", message);
            }

            return returnStatus;
        }

        /// <summary>
        /// Sets the host's LVM.EnableResignature advanced option to 1 for true or 0 for false
        /// through the host's advanced option manager. Returns 1 when UpdateOptions does not throw,
        /// otherwise 0.
        /// </summary>
        public int EnableResigature(ManagedObjectReference hostmoref, bool bFlag)
        {
            int returnStatus = 0;
            String sMethod = "EnableResignature";

            try
            {
                // configManager holds references to the host's manager objects, and advancedOption
                // is the one that accepts UpdateOptions.
                HostConfigManager hostConfigManager = (HostConfigManager) vmUtils._GetPropFromMoref(hostmoref, "configManager");
                ManagedObjectReference advancedConfigOptionMgr = hostConfigManager.advancedOption;

                // UpdateOptions takes an array, so the single setting is wrapped in a one-element
                // array.
                OptionValue[] optArr = new OptionValue[1];
                OptionValue optionsValue = new OptionValue();

                optionsValue.key = "LVM.EnableResignature";
                if (bFlag)
                    optionsValue.value = 1;
                else
                    optionsValue.value = 0;
                
                optArr[0] = optionsValue;

                _mconnection.Service.UpdateOptions(advancedConfigOptionMgr, optArr);
                returnStatus = 1;

            }
            catch (Exception e)
            {
                var message = "EnableResigature Failed with error:" + e.GetType() + e.ToString();
                logger.Debug(sMethod, "{0}", message);
            }

            return returnStatus;
        }

		/// <summary>
		/// Copies a file to a new name inside the same datastore folder, using the datacenter of
		/// the given host; strDataCenterName appears only in log text. Attempts whose task does not
		/// report success are retried, while an exception ends the loop at once. Returns 1 when an
		/// attempt succeeds, else 0.
		/// </summary>
		public int CopyDatastoreFile(string strSrcFileName,                              
									 string strDstFileName,
                                     string strVMFolderName,
									 string strDataStoreName,
									 string strDataCenterName,
                                     string strHostName)
		{
            var methodName = "CopyDatastoreFile";
			// Example: store "DS1", folder "vm1" and file "a.vmdk" give "[DS1] vm1/a.vmdk"; the
			// source and destination paths differ only in the file name.
			var strSrcPath = string.Format("[{0}] {1}/{2}", strDataStoreName, strVMFolderName, strSrcFileName);
			var strDstPath = string.Format("[{0}] {1}/{2}", strDataStoreName, strVMFolderName, strDstFileName);

			int retStatus = 0;

			// Retrieve fileMgr from ServiceContent object
            var fileMgr = vmUtils._mconnection.ServiceContent.fileManager;
            ManagedObjectReference task = null;


			try
			{
                var hostMoref = vmUtils.GetHostMoref(strHostName);
                if(hostMoref == null)
                {
                    logger.Error(methodName, "Failed to get host Moref for host [{0}]", strHostName.ToString());
                    return 0;
                }

                ManagedObjectReference dataCenterMoref = vmUtils.GetDatacenterMorefFromHostMoref(hostMoref);
				if (dataCenterMoref == null)
				{
                    logger.Error(methodName, "Could not find data center [{0}] for host [{1}]", strDataCenterName, strHostName);
					return 0;
				}

                logger.Debug(methodName, "Copying [{0}] to [{1}] on host [{2} ({3})] datacenter [{4} ({5})]", strSrcPath, strDstPath, strHostName, hostMoref.Value.ToString(), strDataCenterName, dataCenterMoref.Value.ToString());

                // retry is the attempt limit, 5 unless the registry lookup below changes it;
                // retryCount counts the attempts made.
                int retry = 5;
                int retryCount = 0;
                bool bRetry = false;
                CVPIWrapper cvpi = new CVPIWrapper();

                // The value is read into retry by reference. A limit of 1 or less still allows one
                // attempt, because the do-while body runs before its condition is checked.
                cvpi.getRegistryValue("nCopyDatastoreFileAttempts", ref retry, int.MinValue, int.MaxValue);

                do
                {
                    retryCount++;
				    // Both datacenter arguments are the same reference, so source and destination
				    // resolve in one datacenter. The final pair of true values fill a boolean
				    // option and its Specified companion, which the generated proxy needs before
				    // it serializes that option.
				    task = vmUtils._mconnection.Service.CopyDatastoreFile_Task(fileMgr,
														                   strSrcPath,            // Source path (string)
														                   dataCenterMoref,          // Destination Datacenter (ManagedObjectReference)
														                   strDstPath,            // Destination path (string)
														                   dataCenterMoref ,         // Source Data Center (ManagedObjectReference)
														                   true,
                                                                           true);

				    // WaitForTask returns a status string. Only the exact text "success" counts;
				    // any other text is logged and leads to a retry.
				    string wRet = vmUtils.WaitForTask(task,false);
				    if (wRet.Equals("success"))
                    {
					    retStatus = 1;
                        bRetry = false;
                    }
                    else
                    {
                        logger.Error(methodName, "CopyDataStoreFile Failed! {0}", wRet);
                        bRetry = true;
                        // One second pause after each failed attempt. Example: with the default of
                        // 5, four failures then a success sleep about four seconds and return 1,
                        // while five failures return 0.
                        System.Threading.Thread.Sleep(1000);
                    }
                }while (bRetry && retryCount < retry);
			}
			catch (Exception e)
			{
                // retStatus is set to 1 only by a success, which also ends the loop, so an
                // exception in any attempt leaves the result at 0.
                logger.Error(methodName, "CopyDataStoreFile Exception! {0}", e.ToString());
			}

			return retStatus;
		}

        /// <summary>
        /// Copies in a single attempt between datastores and folders that may differ, all within
        /// the datacenter found by name. Returns 1 only when the task reports "success".
        /// </summary>
        public int CopyDatastoreFile(string strSrcFileName,   
                                     string strSrcVMFolderName,
                                     string strSrcDataStoreName,
                                     
                                     string strDstFileName,
                                     string strDstVMFolderName,
                                     string strDstDataStoreName,
                                     
                                     string strDataCenterName)
        {
            var methodName = "CopyDatastoreFile";
            var strSrcPath = string.Format("[{0}] {1}/{2}", strSrcDataStoreName, strSrcVMFolderName, strSrcFileName);
            var strDstPath = string.Format("[{0}] {1}/{2}", strDstDataStoreName, strDstVMFolderName, strDstFileName);

            int retStatus = 0;

            // Retrieve fileMgr from ServiceContent object
            var fileMgr = vmUtils._mconnection.ServiceContent.fileManager;
            ManagedObjectReference task = null;

            // copy to dest data store

            ManagedObjectReference dataCenterMoref = vmUtils.GetDatacenterMoref(strDataCenterName);
            // The datacenter lookup sits before the try block, so an exception it throws reaches
            // the caller instead of being logged here.
            if (dataCenterMoref == null)
            {
                logger.Error(methodName, "Could not find data center {0}", strDataCenterName);
                return 0;
            }

            try
            {
                task = vmUtils._mconnection.Service.CopyDatastoreFile_Task(fileMgr,
                                                                       strSrcPath,            // Source path (string)
                                                                       dataCenterMoref,          // Destination Datacenter (ManagedObjectReference)
                                                                       strDstPath,            // Destination path (string)
                                                                       dataCenterMoref,         // Source Data Center (ManagedObjectReference)
                                                                       true,
                                                                       true);


                // There is no retry here: one failed or thrown attempt gives 0.
                String wRet = vmUtils.WaitForTask(task);
                if (wRet.Equals("success"))
                    retStatus = 1;
                else
                {
                    logger.Error(methodName, "CopyDataStoreFile Failed! {0}", wRet);

                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "CopyDataStoreFile Exception! {0}", e.ToString());
            }

            return retStatus;
        }

        /// <summary>
        /// Reports whether a file exists by searching with the host's datastore browser. The path
        /// is split at its last '/', e.g. "[DS1] vm1/a.vmdk" gives folder "[DS1] vm1/" and name
        /// "a.vmdk". Returns true only when a returned entry's path equals that name under a
        /// case-sensitive comparison. There is no try block, so service exceptions reach the
        /// caller.
        /// </summary>
        public bool CheckDatastoreFile(ManagedObjectReference hostMoref, string fullFilePath)
        {
            String methodName = "CheckDatastoreFile";

            ManagedObjectReference hostDatastoreBrowserMoRef = (ManagedObjectReference)vmUtils._GetPropFromMoref(hostMoref, "datastoreBrowser");
            if (hostDatastoreBrowserMoRef == null)
            {
                logger.Error(methodName, "Could not get datastore browser from host");
                return false;
            }

            // Without a '/' there is no folder part to search in.
            if (!fullFilePath.Contains("/"))
            {
                logger.Error(methodName, "Full file path is required");
                return false;
            }

            // The folder keeps its trailing slash because the substring length includes it.
            string folderPath = fullFilePath.Substring(0, fullFilePath.LastIndexOf("/") + 1);
            string file = fullFilePath.Substring(fullFilePath.LastIndexOf("/") + 1);

            HostDatastoreBrowserSearchSpec searchSpec = new HostDatastoreBrowserSearchSpec();
            // matchPattern narrows the search to the file name, and the loop below still compares
            // names exactly.
            searchSpec.matchPattern = new string[1] { file };

            // The subfolder search can return entries for several folders, and every one of them
            // is scanned below.
            ManagedObjectReference task = vmUtils._mconnection.Service.SearchDatastoreSubFolders_Task(hostDatastoreBrowserMoRef, folderPath, searchSpec);
            TaskInfo taskInfo = vmUtils.WaitForTaskInfo(task);

            // A missing task info or an empty result counts as not found.
            if (taskInfo == null || taskInfo.result == null)
                return false;

            HostDatastoreBrowserSearchResults[] results = (HostDatastoreBrowserSearchResults[])taskInfo.result;
            foreach (HostDatastoreBrowserSearchResults result in results)
            {
                if (result.file != null)
                    foreach (FileInfo info in result.file)
                        if (String.Compare(info.path, file) == 0)
                            return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 1 if the file exists in the datastore folder, or, with an empty strFileName, if
        /// the folder search returns any result. The datastore is found under the named datacenter
        /// when one is given, otherwise by its name alone. When bDoNotFormPath is true,
        /// strVMFolderName is the complete search path; otherwise the path is built from the
        /// datastore and folder names. Exceptions are logged and give 0.
        /// </summary>
        public int CheckDatastoreFile(string strFileName,
                                      string strVMFolderName,
                                      string strDataStoreName,
                                      string strDataCenterName,
                                      bool bDoNotFormPath)
        {
            var methodName = "CheckDatastoreFile";
            int retStatus = 0;
            try
            {
                ManagedObjectReference mo_datastoremoref = null;
                if (!String.IsNullOrEmpty(strDataCenterName))
                {
                    var mo_datacentermoref = vmUtils.GetDatacenterMoref(strDataCenterName);
                    if (mo_datacentermoref == null)
                    {
                        logger.Error(methodName, "Datacenter moref is null for [{0}]", strDataCenterName);
                        return retStatus;
                    }

                    mo_datastoremoref = vmUtils.GetDatastoreMorefFromDatacenter(mo_datacentermoref, strDataStoreName);
                }
                else
                    mo_datastoremoref = vmUtils.GetDatastoreMoref(strDataStoreName, "", null);

                if (mo_datastoremoref == null)
                {
                    logger.Debug(methodName, "Unable to find datastore moref for [{0}] under datacenter [{1}]", strDataStoreName, strDataCenterName);
                    return 0;
                }

                // The search uses the datastore's own browser, not a host's.
                var datastoreBrowser = (ManagedObjectReference)vmUtils._GetPropFromMoref(mo_datastoremoref, "browser");
                var searchSpec = new HostDatastoreBrowserSearchSpec();
                // An empty name searches with "*.*"; otherwise the name is passed through
                // Regex.Escape, e.g. "a.vmdk" becomes "a\.vmdk". The exact comparison below still
                // uses the unescaped name.
                string fileMatch = strFileName.Length == 0 ? "*.*" : System.Text.RegularExpressions.Regex.Escape(strFileName);
                logger.DebugLvl(methodName, 2, "Looking for [{0}]", fileMatch);
                searchSpec.matchPattern = new string[] { fileMatch };
                string dsPath = "";
                
                // Brackets are added only where missing, so "DS1" and "[DS1]" both give "[DS1]".
                // With folder "vm1" the path becomes "[DS1] vm1/", and an empty folder leaves just
                // "[DS1]".
                if (!bDoNotFormPath)
                {
                    if (!strDataStoreName.StartsWith("["))
                        dsPath += "[";
                    dsPath += strDataStoreName;
                    if (!strDataStoreName.EndsWith("]"))
                        dsPath += "]";

                    if (strVMFolderName.Length > 0)
                    {
                        dsPath += " ";
                        dsPath += strVMFolderName;
                        if (!strVMFolderName.EndsWith("/"))
                            dsPath += "/";
                    }
                }
                else
                {
                    // In this case strDataStoreName only finds the datastore and plays no part in
                    // the path.
                    dsPath = strVMFolderName;
                }

                var task = vmUtils._mconnection.Service.SearchDatastoreSubFolders_Task(datastoreBrowser, dsPath, searchSpec);
                var taskInfo = vmUtils.WaitForTaskInfo(task);
                if (taskInfo.result == null)
                {
                    return 0;
                }

                var searchResult = (HostDatastoreBrowserSearchResults[])taskInfo.result;
                // With an empty name, any result counts as the folder existing;
                // SetVMSnapshotLocation relies on this when it checks its snapshot folder.
                if (strFileName.Length == 0) // check for empty folder
                {
                    return 1;
                }
                // Only the first search result is examined. The status is 1 only when one of its
                // files has exactly the requested name.
                if (searchResult[0].file != null)
                {
                    foreach (var info in searchResult[0].file)
                    {
                        if (string.Compare(strFileName, info.path) == 0)
                        {
                            retStatus = 1;
                            break;
                        }
                    }
                }
            }

            catch (Exception e)
            {
                logger.Error(methodName, "Exception in CheckDatastoreFile - {0}", e.ToString());
                retStatus = 0;
            }

            return retStatus;
        }

        /// <summary>
        /// Deletes one file given datastore, folder and file name, in the datacenter found by name;
        /// the path has the form "[DS1] vm1/a.vmdk". Returns 0 when the datacenter is missing,
        /// otherwise the result of _DeleteDatastoreFile.
        /// </summary>
        public int DeleteDatastoreFile(string strFileName,
                                       string strVMFolderName,
                                       string strDataStoreName,
                                       string strDataCenterName)
        {
            var methodName = "DeleteDatastoreFile";
            var strDsFilePath = string.Format("[{0}] {1}/{2}", strDataStoreName, strVMFolderName, strFileName);

            // Retrieve fileMgr from ServiceContent object
            var fileMgr = vmUtils._mconnection.ServiceContent.fileManager;
            ManagedObjectReference dataCenterMoref = null;

            dataCenterMoref = vmUtils.GetDatacenterMoref(strDataCenterName);

            if (dataCenterMoref == null)
            {
                logger.Error(methodName, "Could not find data center {0}", strDataCenterName);
                return 0;
            }

            return _DeleteDatastoreFile(strDsFilePath, dataCenterMoref);
        }

        /// <summary>
        /// Deletes a file by its full datastore path through a file manager task and waits for it.
        /// Returns 1 on "success" and 0 on any other status or an exception.
        /// </summary>
        public int _DeleteDatastoreFile(string strFullFilePath,
                                                 ManagedObjectReference dataCenterMoref)
        {
            var methodName = "_DeleteDatastoreFile";
            int retStatus = 0;

            // Retrieve fileMgr from ServiceContent object
            var fileMgr = vmUtils._mconnection.ServiceContent.fileManager;

            try
            {
                var task = vmUtils._mconnection.Service.DeleteDatastoreFile_Task(fileMgr, strFullFilePath, dataCenterMoref);

                var wRet = vmUtils.WaitForTask(task);
                if (wRet.Equals("success"))
                    retStatus = 1;
                else
                {
                    logger.Error(methodName, "_DeleteDatastoreFile_Task Failed! {0}", wRet);
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "_DeleteDatastoreFile_Task Exception! {0}", e.ToString());
            }

            return retStatus;

        }

        /// <summary>
        /// Looks up the host's datastore browser and the host's datacenter, returning false if
        /// either is missing, then hands both to the overload that chooses the delete call.
        /// </summary>
        public bool DeleteDiskFromDatastore(ManagedObjectReference hostMoref, string fullFilePath)
        {
            String methodName = "DeleteDiskFromDatastore";

            ManagedObjectReference hostDatastoreBrowserMoRef = (ManagedObjectReference)vmUtils._GetPropFromMoref(hostMoref, "datastoreBrowser");
            if (hostDatastoreBrowserMoRef == null)
            {
                logger.Error(methodName, "Could not get datastore browser from host");
                return false;
            }

            ManagedObjectReference hostDataCenterMoRef = vmUtils.GetDatacenterMorefFromHostMoref(hostMoref);
            if (hostDataCenterMoRef == null)
            {
                logger.Error(methodName, "Could not get datastore browser from host");
                return false;
            }

            return DeleteDiskFromDatastore(fullFilePath, hostDatastoreBrowserMoRef, hostDataCenterMoRef);
        }

        public bool DeleteDiskFromDatastore(string strFullFilePath,
                                             ManagedObjectReference hostDatastoreBrowserMoRef,
                                             ManagedObjectReference datacenterMoref)
        {
            // if we are talking to a 5.0 or higher, then use the deleteVirtualdisk call from virtualdisk manager
            // else we use the datastoreBrowser delete call
            if (vmUtils._mconnection.GetConnectionVersion() >= 500)
            {
                return DeleteVirtualDisk(strFullFilePath, hostDatastoreBrowserMoRef, datacenterMoref);
            }
            else
            {
                // Turns the 0/1 status of DeleteDataStoreFile into false/true so that both
                // branches return bool.
                if (DeleteDataStoreFile(strFullFilePath, hostDatastoreBrowserMoRef) == 0)
                    return false;

                else
                    return true;
            }
        }

        /// <summary>
        /// Deletes a disk through the service's virtual disk manager, resolving the path in the
        /// given datacenter, and waits on the task. Returns true only on "success".
        /// </summary>
        public bool DeleteVirtualDisk(string strFullFilePath,
                                             ManagedObjectReference hostDatastoreBrowserMoRef,
                                             ManagedObjectReference datacenterMoref)
        {
            String methodName = "DeleteVirtualDisk";

            bool retStatus = false;
            try
            {
                ManagedObjectReference task = vmUtils._mconnection.Service.DeleteVirtualDisk_Task(vmUtils._mconnection.ServiceContent.virtualDiskManager,
                                    strFullFilePath,
                                    datacenterMoref);

                string wRet = vmUtils.WaitForTask(task);
                if (wRet.Equals("success"))
                    retStatus = true;
                else
                {
                    logger.Error(methodName, "DeleteVirtualDisk_Task Failed! {0}", wRet);
                }
            }
            catch (System.Exception e)
            {
                logger.Error(methodName, "Exception! {0}", e.ToString());
            }
            return retStatus;
        }

        /// <summary>
        /// Deletes through the browser's DeleteFile, a direct call with no task to wait on. Returns
        /// 1 if the call returns and 0 if it throws.
        /// </summary>
        public int DeleteDataStoreFile(string strFullFilePath,
                                             ManagedObjectReference hostDatastoreBrowserMoRef)
        {
            var methodName = "DeleteDataStoreFile";
            int retStatus = 0;

            try
            {
                vmUtils._mconnection.Service.DeleteFile(hostDatastoreBrowserMoRef, strFullFilePath);
                retStatus = 1;
            }
            catch (System.Exception e)
            {
                logger.Error(methodName, "Exception! {0}", e.ToString());
            }

            return retStatus;
        }

        /// <summary>
        /// Registers the extension with the service's extension manager. Returns false with
        /// m_lastErrorString set when the service throws, otherwise true.
        /// </summary>
        public bool RegisterExtension(ref Vim25Api.Extension extension)
        {
            var methodName = "RegisterExtension";

            try
            {
                _mconnection.Service.RegisterExtension(_mconnection.ServiceContent.extensionManager, extension);
            }
            catch (System.Exception e)
            {
                logger.Error(methodName, "Exception in RegisterExtension - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Unregisters the extension with this key, with the same results and error handling as
        /// RegisterExtension.
        /// </summary>
        public bool UnRegisterExtension(string key)
        {
            var methodName = "RegisterExtension";

            try
            {
                _mconnection.Service.UnregisterExtension(_mconnection.ServiceContent.extensionManager, key);
            }
            catch (System.Exception e)
            {
                logger.Error(methodName, "Exception in UnRegisterExtension - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a datastore folder through the file manager in the given datacenter. Returns 1
        /// when the call returns and 0 on an exception, logging only the exception message.
        /// </summary>
        public int CreateDataStoreFolder(string folderName, ManagedObjectReference dataCenterMoref)
        {
            try
            {
                var fileManager = vmUtils._mconnection.ServiceContent.fileManager;
                // folderName is a datastore path such as "[DS1] snaps/". The trailing true pair
                // sets a boolean option and its Specified companion so the generated proxy
                // serializes it.
                vmUtils._mconnection.Service.MakeDirectory(fileManager, folderName, dataCenterMoref, true, true);
                return 1;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().Name, "CreateDataStoreFolder Failed - {0}", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Finds the datacenter from an ESX host name and creates the folder there; an exception in
        /// either lookup is logged and gives 0.
        /// </summary>
        public int CreateDataStoreFolder(string folderName, string strEsxHostName)
        {

            try
            {
                var hostMoref = vmUtils.GetHostMoref(strEsxHostName);
                var dataCenterMoref = vmUtils.GetDatacenterMorefFromHostMoref(hostMoref);
                return CreateDataStoreFolder(folderName, dataCenterMoref);

            }
            catch (System.Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().Name, "CreateDataStoreFolder Exception! {0}", e.ToString());
                return 0;
            }
        }

        #region VM Based Functions
        /// <summary>
        /// Consolidates a VM's disks only when its runtime info says this is needed. Returns true
        /// when nothing is needed or the task succeeds, and false when the VM or its runtime info
        /// is missing, the task fails, or no task info comes back.
        /// </summary>
        public Boolean ConsolidateVMDisks(String strVMName, String strVMGuid)
        {
            var methodName = "ConsolidateVMDisks";

            try
            {
                var mo_sourcevmmoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (mo_sourcevmmoref == null)
                {
                    logger.Error(methodName, "Unable to find source VM Name:[{0}], Guid[{1}]", strVMName.ToString(), strVMGuid.ToString());
                    return false;
                }

                var runtimeInfo = (VirtualMachineRuntimeInfo)vmUtils._GetPropFromMoref(mo_sourcevmmoref, "runtime");

                if (runtimeInfo == null)
                {
                    logger.Error(methodName, "Unable to get runtime information for VM {0}", strVMName);
                    m_lastErrorString = String.Format("Unable to get runtime information for VM");
                    return false;
                }

                // Skipping here avoids starting a task the VM does not need, and this case counts
                // as success.
                if (!runtimeInfo.consolidationNeeded)
                {
                    logger.Debug(methodName, "Consolidation is not needed for {0} VM", strVMName.ToString());
                    return true;
                }

                var consolidatetask = _mconnection.Service.ConsolidateVMDisks_Task(mo_sourcevmmoref);

                // WaitForTaskInfo returns the whole TaskInfo, so the failure reason can be read
                // from error.localizedMessage.
                var taskInfo = vmUtils.WaitForTaskInfo(consolidatetask);

                if (taskInfo != null)
                {
                    if (taskInfo.state == TaskInfoState.success)
                    {
                        logger.Debug(methodName, "ConsolidateVMDisks_Task for VM {0} completed successfully.", strVMName.ToString());
                        return true;
                    }

                    logger.Error(methodName, "ConsolidateVMDisks_Task for VM {0} failed. Reason {1}", strVMName.ToString(), taskInfo.error.localizedMessage.ToString());
                    m_lastErrorString = taskInfo.error.localizedMessage;
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().Name, "ConsolidateVMDisks Exception! {0}", e.ToString());
                return false;
            }

            // Reached only when WaitForTaskInfo returned null.
            return false;
        }

        //strDatastoreName is in the format [datastore name] 
        public Boolean SetVMSnapshotLocation(String strVMName, String strVMGuid, String strDataStoreName, string folderName, bool version4host)
        {
            // Points the VM's snapshot directory at a datastore folder, creating the folder when
            // the check cannot find it, then reconfigures the VM and waits. Returns true only on
            // "success"; on failure m_lastErrorString gets the task status or the exception
            // message.
            var methodName = "SetVMSnapshotLocation";
            try
            {
                var mo_sourcevmmoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (mo_sourcevmmoref == null)
                {
                    logger.Error(methodName, "Unable to find VM Name:[{0}], Guid[{1}]", strVMName.ToString(), strVMGuid.ToString());
                    return false;
                }

                // The datacenter comes from the VM's current host and is used only if the folder
                // has to be created.
                var mo_hostmoref = vmUtils.GetHostMorefFromVMMoref(mo_sourcevmmoref);
                var mo_datacentermoref = vmUtils.GetDatacenterMorefFromHostMoref(mo_hostmoref);

                String datastorePath = "";
                // Builds the path the same way CheckDatastoreFile does: store "DS1" and folder
                // "snaps" give "[DS1] snaps/". When both names are empty the path stays empty and
                // no folder check or creation happens.
                if (!String.IsNullOrEmpty(strDataStoreName) || !String.IsNullOrEmpty(folderName))
                {
                    if (!strDataStoreName.StartsWith("["))
                        datastorePath += "[";
                    datastorePath += strDataStoreName;
                    if (!strDataStoreName.EndsWith("]"))
                        datastorePath += "]";

                    // An empty folder name leaves the bare "[DS1]". The finished path goes to
                    // CheckDatastoreFile with bDoNotFormPath true, so it is searched exactly as
                    // built.
                    if (folderName.Length > 0)
                    {
                        datastorePath += " ";
                        datastorePath += folderName;
                        if (!folderName.EndsWith("/"))
                            datastorePath += "/";
                    }

                    // The snapshot folder is created only if the folder check (an empty file
                    // name) cannot find it, and failing to create it stops the reconfiguration.
                    if (CheckDatastoreFile("", datastorePath, strDataStoreName, "", true) != 1)
                        if (CreateDataStoreFolder(datastorePath, mo_datacentermoref) == 0)
                            return false;

                }

                // Only the files section, plus one extra option on hosts that are not version 4,
                // goes into the change spec, so other VM settings are left out of it.
                VirtualMachineConfigSpec vmwconfigspec = new VirtualMachineConfigSpec();
                vmwconfigspec.files = new VirtualMachineFileInfo();
                vmwconfigspec.files.snapshotDirectory = datastorePath;
                // On hosts that are not version 4, snapshot.redoNotWithParent is also set: "true"
                // when a path was built, empty otherwise.
                if (!version4host)
                {
                    vmwconfigspec.extraConfig = new OptionValue[1];
                    vmwconfigspec.extraConfig[0] = new OptionValue();
                    vmwconfigspec.extraConfig[0].key = "snapshot.redoNotWithParent";
                    if (String.IsNullOrEmpty(datastorePath))
                    {
                        vmwconfigspec.extraConfig[0].value = "";
                    }

                    else
                    {
                        vmwconfigspec.extraConfig[0].value = "true";
                    }


                }

                ManagedObjectReference reconfigVMTask = _mconnection.Service.ReconfigVM_Task(mo_sourcevmmoref, vmwconfigspec);
                String wRet = vmUtils.WaitForTask(reconfigVMTask);

                if (wRet.Equals("success"))
                {
                    return true;
                }
                else
                {
                    logger.Error(methodName, "Failed to reconfigure VM {0} snapshot location to {1} - {2}", strVMName, datastorePath, wRet);
                    m_lastErrorString = wRet;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "Exception while reconfiguring VM {0} - {1}", strVMName, e.ToString());
                m_lastErrorString = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Disconnects each virtual NIC of the VM by switching its backing to a network backing
        /// named "none", and sends all NIC edits in one reconfiguration. Returns true when there
        /// are no NICs or the task reports "success", otherwise false.
        /// </summary>
        public Boolean ResetNetworkConnections(String vmname, String vmguid)
        {
            var methodName = "ResetNetworkConnections";

            try
            {
                var vmmoref = vmUtils._GetMorefFromVMName(vmname, vmguid);

                var vmconfig = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmmoref, "config");
                if (vmconfig == null)
                {
                    logger.Error(methodName, "Failed to get vm config info");
                    return false;
                }

                var configSpecs = new List<VirtualDeviceConfigSpec>();

                // The device objects come from the fetched config and are edited in place, then
                // sent back as the devices to change, so each keeps its key and other settings.
                foreach (var vd in vmconfig.hardware.device)
                {
                    if ((vd == null) || !(vd is VirtualEthernetCard))
                    {
                        continue;
                    }

				    logger.Debug(methodName, "Found nic to be reset for VM {0}", vmname);

                    // Interesting find. A device change of REMOVE followed by an ADD is required to make the change happen.
                    // So instead of actually removing the nic we CHANGE the backing 
                    var nicBacking = new VirtualEthernetCardNetworkBackingInfo();
                    nicBacking.deviceName = "none";
                    vd.backing = nicBacking;

                    var nicSpec = new VirtualDeviceConfigSpec();
                    nicSpec.operation = VirtualDeviceConfigSpecOperation.edit;
                    // operationSpecified must be true, or the generated proxy leaves the edit
                    // operation out of the request.
                    nicSpec.operationSpecified = true;

                    nicSpec.device = vd;

                    configSpecs.Add(nicSpec);
                }

                // With no NICs there is nothing to change; this counts as success and no
                // reconfigure task is started.
                if (configSpecs.Count == 0)
                {
				    logger.Debug(methodName, "There are no network connections to be reset for VM {0}", vmname);
				    return true;
                }

                var spec = new VirtualMachineConfigSpec();
                spec.deviceChange = configSpecs.ToArray();

                // Reconfigure the VM
                var rRet = _mconnection.Service.ReconfigVM_Task(vmmoref, spec);
                var tRet = vmUtils.WaitForTask(rRet);
                if (tRet.Equals("success"))
                {
                    logger.Debug(methodName, "Network connections reset successfully for VM {0}", vmname);
                    return true;
                }
                else
                {
                    logger.Error(methodName, "Failed to reset network connections for VM {0} - {1}", vmname, tRet);
                }
            }
            catch (System.Exception e)
            {
                logger.Error(methodName, "Exception while reseting network connections for VM {0} - {1}", vmname, e.Message);
            }

            return false;
        }

        #endregion

        #region RescanAll
        /// <summary>
        /// Rescans HBAs and then VMFS on each host's storage system in parallel, and waits for all
        /// of them. Each host's ManualResetEvent is set once its VMFS rescan ends or either step
        /// fails. So 1 means every host had a rescan started and each started rescan finished, not
        /// that each one succeeded. Returns 0 if a host is skipped, a start throws, or the waits
        /// time out.
        /// </summary>
        public int RescanAll_Parallel(ManagedObjectReference[] hostMorefArray)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            // Create ManualResetEvents for tasks within rescanAll
            var hostRescanDictionary = new List<Tuple<ManagedObjectReference, System.Threading.ManualResetEvent>>();
            for (int i = 0; i < hostMorefArray.Length; i++)
            {
                System.Threading.ManualResetEvent ev = new System.Threading.ManualResetEvent(false);

                HostConfigManager hostConfigMgr = (HostConfigManager)vmUtils._GetPropFromMoref(hostMorefArray[i], "configManager");
                // A host without a config manager or storage system is skipped, which later makes
                // the count check fail.
                if (hostConfigMgr == null)
                {
                    logger.Error(methodName, "failed to get host config for {0}", hostMorefArray[i].Value);
                    continue;
                }

                ManagedObjectReference storageSysMoref = hostConfigMgr.storageSystem;
                if (storageSysMoref == null)
                {
                    logger.Error(methodName, "failed to get host storage system for {0}", hostMorefArray[i].Value);
                    continue;    
                }


                var t = new Tuple<ManagedObjectReference, System.Threading.ManualResetEvent>(storageSysMoref, ev);
                hostRescanDictionary.Add(t);
            }

            // Handlers are attached to the shared service object before any rescan starts, so no
            // completion arrives unhandled, and they are removed once the wait ends.
            _mconnection.Service.RescanAllHbaCompleted += RescanAllHbaCompletedEventHandler;
            _mconnection.Service.RescanVmfsCompleted += RescanVmfsCompleted;

            // call to rescan funcs
            var tasks = new List<System.Threading.ManualResetEvent>();
            foreach (var item in hostRescanDictionary)
            {
                logger.Debug(methodName, "Rescanning All HBAs on {0}", item.Item1.Value);
                try
                {
                    // Passing the tuple as user state lets RescanAllHbaCompletedEventHandler reach
                    // both the storage system and the event.
                    _mconnection.Service.RescanAllHbaAsync(item.Item1, item);
                    // Only started rescans are waited on; a failed start leaves the count short
                    // and gives 0 at the end.
                    tasks.Add(item.Item2);
                }
                catch (Exception e)
                {
                    logger.Debug(methodName, "Exception Rescanning All HBAs on {0} - {1}", item.Item1.Value, e.ToString());
                }
            }

            // Wait for all tasks to complete
            var retryCounter = 0;
            // The wait runs at most once per started rescan: with 3 hosts, up to 3 rounds, each
            // giving every event up to ReadServiceTimeout. With no started rescans, All on the
            // empty array is true and the loop ends at once.
            var numberOfRetries = tasks.Count;
            var waitComplete = false;
            do
            {
                retryCounter++;

                var waitArray = tasks.ToArray();
                // Each handle is waited on in turn, so any number of them, none included, is fine.
                if (waitArray.All(h => h.WaitOne(_mconnection.ReadServiceTimeout(), true)))
                    waitComplete = true;
                else
                    logger.DebugLvl(methodName, 2, "timeout while waiting for all rescans to complete");
            } while (!waitComplete && retryCounter < numberOfRetries);

            // Detached after waiting, whatever the outcome.
            _mconnection.Service.RescanAllHbaCompleted -= RescanAllHbaCompletedEventHandler;
            _mconnection.Service.RescanVmfsCompleted -= RescanVmfsCompleted;

            if (!waitComplete)
            {
                logger.Error(methodName, "Wait failed while rescanning All HBAs");
                return 0;
            }

            // Every host must have had a rescan started; e.g. 4 hosts with 3 started gives 0.
            if (hostMorefArray.Length != tasks.Count)
            {
                logger.Error(methodName, "Not all of the hosts were rescanned.");
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// First stage of a host's rescan chain. When the HBA rescan reports an error, or starting
        /// the VMFS rescan throws, it sets the host's event at once. Otherwise it starts the VMFS
        /// rescan and passes only the event as user state, so that RescanVmfsCompleted can set it.
        /// </summary>
        private void RescanAllHbaCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            var t = e.UserState as Tuple<ManagedObjectReference, System.Threading.ManualResetEvent>;
            if (e.Error != null)
            {
                logger.error("Error rescanning all HBAs for {0} - {1}", t.Item1.Value, e.Error);
                t.Item2.Set();
            }
            else
            {
                logger.debug("Rescanning vmfs on {0} {1}", t.Item1.Value, t.Item2.SafeWaitHandle.ToString());
                try
                {
                    _mconnection.Service.RescanVmfsAsync(t.Item1, t.Item2);
                }
                catch (Exception ae)
                {
                    logger.error("Exception rescanning Vmfs for {0} - {1}", t.Item1.Value, ae.ToString());
                    t.Item2.Set();
                }
            }
        }

        /// <summary>
        /// Last stage of the chain: it sets the event whether or not the VMFS rescan failed,
        /// logging only the error, so the wait in RescanAll_Parallel is released in both cases.
        /// </summary>
        private void RescanVmfsCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            var r = e.UserState as System.Threading.ManualResetEvent;
            if (e.Error != null)
            {
                logger.error("Error rescanning vmfs - {0}", e.Error);
            }
            r.Set();
        }
        #endregion
    }
}
