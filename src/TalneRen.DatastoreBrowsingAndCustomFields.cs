/*
 * Wraps vSphere web-service calls for one partial class: checking whether a VM is idle, listing
 * customization specs, deleting a VM's disk files, listing resource pools and datastores,
 * searching datastore folders and managing custom fields. Datastore listings start from a browser
 * moref and go through GetFilesOnDSFromDSBrowser. That method builds a "[datastore] folder/" path,
 * runs SearchDatastoreSubFolders_Task, waits for it and flattens the results through
 * _FillSearchResult. _FillFileInfo and GetFileListFromLayoutEx reuse that search to refresh the
 * size and modified time of each file in a VM's layoutEx, then sort the files into types. The
 * methods share _connection, vmUtils, vmOperation, logger and a lazily created m_perfInfo, and
 * many of them log failures and return 0, false or null instead of throwing.
 */
using System;
using Vim25Api;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Web;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Globalization;
using System.Web.Script.Serialization;
using CVVSWrapperLibManaged;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;

namespace VISDKWrapper
{
  public partial class TalneRen
  {
    /// <summary>
    /// Returns 0 without consulting performance data when the VM cannot be resolved or is not
    /// powered on; otherwise the answer comes from CPerfInfo.IsVMIdle using the caller's alarm
    /// conditions.
    /// </summary>
    public int IsVMIdle(string strVMName, string strVMGuid, Dictionary<wEAlarmCondition,
        Tuple<int, int>> cond)
    {
      string METHOD_NAME = "IsVMIdle";
      ManagedObjectReference vmRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
      if (vmRef == null)
      {
        return 0;
      }
      // Only the power state is read here; the two zero flags keep the info lookup to its basic
      // fields.
      SVMInfoLib vmInfo_Power = _GetVMInfoFromVMMoref(vmRef, 0, 0);
      if (vmInfo_Power.poweredState != EVMPowerStatusLib.VM_Powered_On)
      {
        logger.Error(METHOD_NAME, "[PowerMgmt] VM {0} is already powered off.", strVMName);
        return 0;
      }

      // m_perfInfo is created and initialised once and then kept on the instance; later calls only
      // re-check it against the current _connection, so Init runs a single time per instance
      // unless the field is cleared.
      if (m_perfInfo == null)
      {
        m_perfInfo = new CPerfInfo(_connection, strFocus, logger);

        m_perfInfo.Init();
      }
      else
      {
        m_perfInfo.checkConnection(_connection);
      }
      return m_perfInfo.IsVMIdle(vmRef, strVMName, cond);
    }

    /// <summary>
    /// Returns one entry per spec held by the customization spec manager, or null on any failure,
    /// including a missing manager or a null "info" property.
    /// </summary>
    public List<SCustomSpecInfoLib> GetCustomizationSpec()
    {
      String METHOD_NAME = "GetCustomizationSpec";
      List<SCustomSpecInfoLib> returnList = new List<SCustomSpecInfoLib>();
      String propName = "info";
      try
      {
        ServiceContent serviceContent = _connection.ServiceContent;
        VimService service = _connection.Service;

        ManagedObjectReference rootFolder = serviceContent.customizationSpecManager;

        if (rootFolder == null)
          throw new Exception("customizationSpecManager is NULL ");

        CustomizationSpecInfo[] customizationSpecInfoArr = (CustomizationSpecInfo[])_GetPropFromMoref(rootFolder, propName);
        if (customizationSpecInfoArr == null)
          throw new Exception("_GetPropFromMoref returned NULL for " + propName);

        foreach (CustomizationSpecInfo info in customizationSpecInfoArr)
        {
          SCustomSpecInfoLib specInfo;
          specInfo.changeVersion = info.changeVersion;
          specInfo.description = info.description;
          // lastUpdateTime is turned into text with the current thread culture, so the format
          // depends on where this runs.
          specInfo.lastUpdateTime = info.lastUpdateTime.ToString();
          specInfo.name = info.name;
          specInfo.type = info.type;
          returnList.Add(specInfo);
        }
      }
      catch (Exception e)
      {
        logger.Debug(METHOD_NAME, "Exception - {0}", e.ToString());
        returnList = null;
      }

      return returnList;
    }

    /// <summary>
    /// Returns 1 once every disk has been visited, even if some individual deletes failed; returns
    /// 0 when the VM, its snapshots, config, guid check, disk list or a datastore lookup fails.
    /// </summary>
    public int DeleteVMDiskFiles(string strVMName, string strVMGuid)
    {
      String METHOD_NAME = "DeleteVMDiskFiles";
      int ret = 0;
      try
      {
        ManagedObjectReference vmmRef = null;
        vmmRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
        if (vmmRef == null)
        {
          logger.Error(METHOD_NAME, "VM moref cannot be found VM={0} uuid={1}",
                          strVMName, strVMGuid);
          return ret;
        }

        // Snapshots are removed before any disk file is deleted, so delta disks are consolidated
        // and the disk list read below names the base files; a failed removal stops the method
        // before anything is deleted.
        VirtualMachineSnapshotInfo snapshotInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmmRef, "snapshot");
        if (snapshotInfo != null)
        {
          if (vmOperation.RemoveAllSnapshots(strVMName, snapshotInfo.rootSnapshotList) == 0)
          {
            logger.Error(METHOD_NAME, "RemoveAllSnapshots failed for VM={0} uuid={1}",
                              strVMName, strVMGuid);
            return ret;
          }
        }
        VirtualMachineConfigInfo configInfo =
                    (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmmRef, "config");
        if (configInfo == null)
        {
          logger.Error(METHOD_NAME, "Unable to get config for VM {0}", strVMName);
          return 0;
        }

        // The guid may match either the BIOS uuid or the instance uuid; this guards against a name
        // lookup that resolved to a different VM before files are deleted.
        if (configInfo.uuid != strVMGuid && configInfo.instanceUuid != strVMGuid)
        {
          logger.Error(METHOD_NAME, "Guid of VM {0} does not match VM {1}",
                                    strVMName, vmmRef.Value);
          return 0;
        }

        List<SDiskLib> diskLibArr = _GetDiskInfoArr(vmmRef, configInfo.hardware);
        if (diskLibArr == null)
        {
          logger.Error(METHOD_NAME, "Disk info not found for VM={0} uuid={1}",
                          strVMName, strVMGuid);
          return ret;
        }

        // lastDSName caches the datastore of the previous disk, so consecutive disks on the same
        // datastore reuse its browser moref; for disks on ds1, ds1, ds2 the lookup runs twice.
        String lastDSName = "";
        ManagedObjectReference dsHostMorefToUse = new ManagedObjectReference();
        ManagedObjectReference browserMoref = new ManagedObjectReference();
        foreach (SDiskLib diskLib in diskLibArr)
        {
          // A disk path such as "[ds1] vm1/vm1.vmdk" yields the bracketed datastore name; a path
          // with none gives an empty name and the disk is skipped, not treated as an error.
          String dsName = vmUtils.GetDatastoreNameFromVMFileName(diskLib.strFileName);
          if (dsName.Length <= 0)
          {
            logger.Debug(METHOD_NAME, "Datastore name cannot be found for disk={0} vm={1}",
                                        diskLib.strFileName, strVMName);
            continue;
          }
          if (dsName != lastDSName)
          {
            lastDSName = dsName;
            dsHostMorefToUse = vmUtils.GetDatastoreMoref(lastDSName, "", null);
            if (dsHostMorefToUse == null)
            {
              logger.Error(METHOD_NAME, "Datastore moref cannot be found for ds={0} vm={1}",
                                            lastDSName, strVMName);
              return ret;
            }
            browserMoref = (ManagedObjectReference)_GetPropFromMoref(dsHostMorefToUse, "browser");// dsBrowserMoref should not be null.
            if (browserMoref == null)
            {
              logger.Error(METHOD_NAME, "Datastore browser cannot be found for ds={0} vm={1}",
                                            lastDSName, strVMName);
              return ret;
            }
          }
          // A failed delete is logged and the loop goes on to the remaining disks, so one locked
          // file does not stop the others from being removed.
          if (vmOperation.DeleteDataStoreFile(diskLib.strFileName, browserMoref) == 0)
          {
            logger.Error(METHOD_NAME, " Failed to delete data store file ={0} vm={1}, continuing",
                          diskLib.strFileName, strVMName);

          }
        }
        ret = 1;
      }
      catch (Exception ex)
      {
        logger.Error(METHOD_NAME, "Exception - {0}", ex.ToString());
      }

      return ret;
    }

    public int PerformVMOperation(int nOperationType, long operationFlags, string strInputXML,
        ref string strOutputXML, uint locale)
    {
      // A fresh XMLWrapper is built for every call and is handed the shared vmOperation, vmUtils
      // and logger by reference; all XML parsing and dispatch happen inside it.
      XMLWrapper xmlWrapper = new XMLWrapper(ref vmOperation, ref vmUtils, ref logger, locale);
      return xmlWrapper.PerformVMOperation(nOperationType, operationFlags, strInputXML, ref strOutputXML);
    }

    public String PerformVMOperation(int nOperationType, long operationFlags, string strInputXML,
                                        string strInstance, string strApplication, uint locale)
    {
      // The VM focus is set before the operation runs; job id 0 is used when no logger exists.
      SetVMFocus(strInstance, strApplication, logger == null ? 0 : logger.GetJobId());
      string strOutputXML = "";
      PerformVMOperation(nOperationType, operationFlags, strInputXML, ref strOutputXML, locale);
      return strOutputXML;
    }

    /// <summary>
    /// The name is tried as a host first, in which case its parent compute resource is used;
    /// otherwise it is resolved as a generic moref such as a cluster. The result always holds
    /// exactly one entry, the root pool, with child pools nested beneath it.
    /// </summary>
    public List<SResourcePoolInfoLib> GetRPInfoListForHostOrCluster(String strHostNameOrClusterMoref,
        ulong nBasicPropFlags, int nExPropFlags)
    {
      String METHOD_NAME = "GetRPInfoListForHostOrCluster";
      try
      {
        List<SResourcePoolInfoLib> rpInfoList = new List<SResourcePoolInfoLib>();
        ManagedObjectReference computeResMoRef = null;
        ManagedObjectReference hostMoRef = vmUtils.GetHostMoref(strHostNameOrClusterMoref);
        if (hostMoRef != null)
        {
          computeResMoRef = (ManagedObjectReference)_GetPropFromMoref(hostMoRef, "parent");
          if (computeResMoRef == null)
          {
            logger.Error(METHOD_NAME, "Could not find compute resource for host {0}",
                                        strHostNameOrClusterMoref);
            return null;
          }
        }
        else
        {
          computeResMoRef = vmUtils.GetMoref(strHostNameOrClusterMoref);
          if (computeResMoRef == null)
          {
            logger.Error(METHOD_NAME, "Could not find host/cluster {0}.", strHostNameOrClusterMoref);
            return null;
          }
        }

        ManagedObjectReference rpMoref =
            (ManagedObjectReference)_GetPropFromMoref(computeResMoRef, "resourcePool");

        // The root pool's own "resourcePool" property lists its direct child pools, which
        // GetResourcePoolRecursively expands into the nested childPoolList.
        ManagedObjectReference[] childRPMorefs =
            (ManagedObjectReference[])_GetPropFromMoref(rpMoref, "resourcePool");

        SResourcePoolInfoLib rootRPInfo = new SResourcePoolInfoLib();
        // The root pool is reported with an empty name so callers can tell it apart from named
        // child pools.
        rootRPInfo.strResourcePoolName = "";
        rootRPInfo.type = vmUtils.GetInventoryTypeFromMorefType(rpMoref);
        rootRPInfo.childPoolList = new List<SResourcePoolInfoLib>();
        GetResourcePoolRecursively(ref rootRPInfo.childPoolList, childRPMorefs,
                                            nBasicPropFlags, nExPropFlags);

        // VM details are collected only when some basic property flag is requested; with flags 0
        // vmInfoList stays null and only the pool tree is returned.
        if (nBasicPropFlags != 0)
        {
          rootRPInfo.vmInfoList = new List<SVMInfoLib>();
          FillVMInfoList(ref rootRPInfo.vmInfoList, rpMoref, nBasicPropFlags, nExPropFlags);
          SortVMInfoList(ref rootRPInfo.vmInfoList);
        }

        rpInfoList.Add(rootRPInfo);

        return rpInfoList;
      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME, "Exception - {0}", e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Host resolution is tried first and then a generic moref; unlike the resource pool listing,
    /// the resolved host or cluster itself is passed on and not its parent. Returns null when
    /// neither lookup finds the object.
    /// </summary>
    public List<SDatastoreInfoLib> GetDSInfoListForHostOrCluster(String strHostNameOrClusterMoref,
        UInt64 nBasicPropFlags, int nExPropFlags)
    {
      String METHOD_NAME = "GetDSInfoListForHostOrCluster";
      try
      {
        List<SDatastoreInfoLib> dsInfoList =
            new List<SDatastoreInfoLib>();
        ManagedObjectReference hostOrCluster = vmUtils.GetHostMoref(strHostNameOrClusterMoref);
        if (hostOrCluster == null)
        {
          hostOrCluster = vmUtils.GetMoref(strHostNameOrClusterMoref);
          if (hostOrCluster == null)
            return null;
        }

        datastore.FillDSInfoList(ref dsInfoList, hostOrCluster,
                nBasicPropFlags, nExPropFlags);

        return dsInfoList;
      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME, "Exception - {0}", e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Returns only the full path strings of the matches, fetched without file details; null when
    /// the host or its browser cannot be found or the search fails.
    /// </summary>
    public List<string> GetFilesOnDSForHost(string strHostName, string strDataStoreName,
    string folderName, string filter, bool includeHidden)
    {
      string METHOD_NAME = "GetFilesOnDSForHost";
      try
      {
        var fileNameList = new List<string>();

        List<SVMFileLib> fileList = _GetFilesOnDSForHost(strHostName, strDataStoreName,
                                    folderName, filter, false, includeHidden);
        if (fileList == null) return null;
        foreach (SVMFileLib fileItem in fileList)
        {
          fileNameList.Add(fileItem.strName);
        }

        return fileNameList;
      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME, "Exception - {0}", e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Uses the host's own datastoreBrowser property, so any datastore mounted on that host can be
    /// searched through it; modified time and size flags are set, owner is off.
    /// </summary>
    private List<SVMFileLib> _GetFilesOnDSForHost(string strHostName, string strDataStoreName,
    string folderName, string filter, bool details, bool includeHidden)
    {
      var hostmoref = vmUtils.GetHostMoref(strHostName);
      if (hostmoref == null)
      {
        logger.error("Failed to find host [{0}]", strHostName);
        return null;
      }
      var datastoreBrowser = (ManagedObjectReference)vmUtils._GetPropFromMoref(hostmoref, "datastoreBrowser");
      if (datastoreBrowser == null)
      {
        logger.error("Failed to find host [{0}] datastoreBrowser", strHostName);
        return null;
      }
      return GetFilesOnDSFromDSBrowser(datastoreBrowser, strDataStoreName, folderName, filter, details, true, true, false, includeHidden);
    }

    /// <summary>
    /// All four names must be non-empty; the file is then looked up as the only match pattern in
    /// its folder, and the first result is copied into the caller's struct.
    /// </summary>
    public bool GetDetailsForFileOnHost(string strHostName, string strDatastoreName, string strFolderName,
      string strFileName, bool bGetModifiedTime, bool bGetFileSize, ref SVMFileLib file)
    {
      String METHOD_NAME = "GetDetailsForFileOnHost";
      if (String.IsNullOrEmpty(strHostName) || String.IsNullOrEmpty(strDatastoreName)
          || String.IsNullOrEmpty(strFolderName) || String.IsNullOrEmpty(strFileName))
      {
        logger.Error(METHOD_NAME, "Invalid input: Host: [{0}] DS: [{1}] Folder: [{2}] File: [{3}]",
          strHostName, strDatastoreName, strFolderName, strFileName);
        return false;
      }
      try
      {
        ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);
        if (hostMoref == null)
        {
          logger.Error(METHOD_NAME, "Cannot get moref for host: [{0}]", strHostName);
          return false;
        }

        var datastoreBrowser = (ManagedObjectReference)vmUtils._GetPropFromMoref(hostMoref,
                                                                       "datastoreBrowser");

        if (datastoreBrowser == null)
        {
          logger.Error(METHOD_NAME, "Cannot get moref for datastoreBrowser for datastore: [{0}]",
                            strDatastoreName);
          return false;
        }

        // Regex.Escape backslash-escapes special characters before the name becomes the match
        // pattern; "vm1.vmdk" becomes "vm1\.vmdk".
        String escapedFileName = Regex.Escape(strFileName);
        var listOfSVMFileLib = GetFilesOnDSFromDSBrowser(datastoreBrowser, strDatastoreName,
                              strFolderName, escapedFileName, true, bGetModifiedTime, bGetFileSize);

        if (listOfSVMFileLib == null || listOfSVMFileLib.Count == 0)
        {
          logger.Error(METHOD_NAME, "Could not get size for file: [{0}]", escapedFileName);
          return false;
        }

        // There should be just 1 file for the query above.
        file = listOfSVMFileLib[0];

        return true;
      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME, "Exception: [{0}]", e.ToString());
        return false;
      }
    }

    /// <summary>
    /// Both the datastore name and folder may be given with or without their brackets and trailing
    /// slash; the path is normalised before the search. Returns null when the task fails, yields no
    /// results or throws.
    /// </summary>
    private List<SVMFileLib> GetFilesOnDSFromDSBrowser(ManagedObjectReference datastoreBrowser, string strDataStoreName,
    string folderName, string filter, bool details, bool bGetModifiedTime = true, bool bGetFileSize = true,
    bool bGetFileOwner = false, bool includeHidden = false)
    {
      String METHOD_NAME = "GetFilesOnDSFromDSBrowser";
      try
      {
        logger.DebugLvl(METHOD_NAME, 2, "DataStore [{0}] Folder [{1}] Filter [{2}]", strDataStoreName,
          folderName, filter);
        var fileList = new List<SVMFileLib>();
        HostDatastoreBrowserSearchSpec searchSpec = new HostDatastoreBrowserSearchSpec();

        // Without details no FileQueryFlags are sent, so results carry names only and size and
        // time keep their defaults.
        if (details)
        {
          searchSpec.details = new FileQueryFlags();
          searchSpec.details.modification = bGetModifiedTime;
          searchSpec.details.fileSize = bGetFileSize;
          searchSpec.details.fileOwner = bGetFileOwner;
          searchSpec.details.fileOwnerSpecified = true;
        }

        // An empty filter widens to "*.*"; callers wanting every entry, including names without a
        // dot, pass "*" explicitly.
        if (filter.Length == 0)
        {
          filter = "*.*";
        }

        searchSpec.matchPattern = new string[] { filter };

        string searchPath = "";
        // The name gets brackets only where they are missing: "ds1" becomes "[ds1]", while "[ds1]
        // vm1" already has both and is kept as is, which lets a caller pass a folder inside the
        // datastore name.
        if (!strDataStoreName.StartsWith("["))
          searchPath += "[";
        searchPath += strDataStoreName;
        if (!strDataStoreName.Contains("]"))
          searchPath += "]";
        // If no folder was specified in the VmFilter then search all folders starting at root
        if (folderName.Length > 0)
        {
          // With folder "vm1" the path becomes "[ds1] vm1/"; the trailing slash is added only when
          // absent.
          searchPath += " ";
          searchPath += folderName;
          if (!folderName.EndsWith("/"))
            searchPath += "/";
        }
        logger.DebugLvl(METHOD_NAME, 2, "Search Path [{0}] searchSpec.matchPattern [{1}] ", searchPath, filter);

        ManagedObjectReference mRef =
                    _connection.Service.SearchDatastoreSubFolders_Task(datastoreBrowser, searchPath,
                                                                              searchSpec);

        // The search is asynchronous; WaitForTaskInfo blocks until the task finishes, and a null
        // TaskInfo is returned to the caller as null without an error being logged here.
        TaskInfo taskInfo = vmUtils.WaitForTaskInfo(mRef);
        if (taskInfo != null)
        {
          if (taskInfo.state == TaskInfoState.success)
          {
            HostDatastoreBrowserSearchResults[] searchResults =
                                    (HostDatastoreBrowserSearchResults[])taskInfo.result;
            if (searchResults == null)
            {
              logger.Error(METHOD_NAME, "SearchDatastoreSubFolders_Task returned no results");
              return null;
            }
            this._FillSearchResult(searchResults, fileList, includeHidden);

            return fileList;
          }
          else
          {
            logger.Error(METHOD_NAME, "SearchDatastoreSubFolders_Task task failed. Reason {0}",
                                taskInfo.error.localizedMessage);
            return null;
          }
        }
        else
          return null;

      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME, "Exception - {0}", e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Flattens per-folder results into fileList, prefixing each name with its folder path, and
    /// skips hidden folders unless asked to keep them.
    /// </summary>
    private void _FillSearchResult(
            HostDatastoreBrowserSearchResults[] searchResults,
            List<SVMFileLib> fileList, bool includeHiddenFiles)
    {
      String METHOD_NAME = "_FillSearchResult";
      if (searchResults == null)
      {
        logger.Error(METHOD_NAME, "SearchResults is not initialize");
        return;
      }

      string datastorePath = "";
      foreach (HostDatastoreBrowserSearchResults folderResult in searchResults)
      {
        // Include trailing / for root directory
        if (!folderResult.folderPath.EndsWith("/"))
          folderResult.folderPath += "/";

        // get datstore name for filtering hidden folders
        if (string.IsNullOrEmpty(datastorePath))
        {
          DatastoreSummary datastoreSummary = (DatastoreSummary)vmUtils._GetPropFromMoref(folderResult.datastore,
                                                                                                  "summary");
          if (datastoreSummary != null)
          {
            if (!datastoreSummary.name.StartsWith("["))
              datastorePath += "[";
            datastorePath += datastoreSummary.name;
            if (!datastoreSummary.name.EndsWith("]"))
              datastorePath += "]";
            datastorePath += " .";
          }
        }

        if (!includeHiddenFiles)
        {
          // Folder "[ds1] vm1/.snap/" is skipped by the "/." test, and "[ds1] .locker/" by the
          // root-prefix test.
          if (folderResult.folderPath.Contains("/.") || folderResult.folderPath.StartsWith(datastorePath))
            continue;
        }
        if (folderResult.file != null)
        {
          foreach (Vim25Api.FileInfo fileInfo in folderResult.file)
          {
            SVMFileLib fileLib = new SVMFileLib();
            // Names are full datastore paths, for example "[ds1] vm1/" plus "vm1.vmx";
            // GetFileListFromLayoutEx relies on this to match layoutEx names exactly.
            fileLib.strName = folderResult.folderPath + fileInfo.path;
            fileLib.lSize = fileInfo.fileSize;
            fileLib.modifiedTime = fileInfo.modification;
            fileList.Add(fileLib);
          }
        }
      }
    }

    /// <summary>
    /// Fills the snapshot list only when the snapshot flag is set and the VM has snapshots;
    /// otherwise vmInfo.snapshotList is left as it was.
    /// </summary>
    private void _FillSnapshotInfo(ref SVMInfoLib vmInfo, ManagedObjectReference vmMoRef,
                                 UInt64 nBasicPropFlags, int nExPropFlags)
    {
      if ((nBasicPropFlags & (UInt64)EVMInfoBasicPropFlagsLib.eVMInfoBasic_SnapShortInfo) != 0)
      {
        VirtualMachineSnapshotInfo snapshotInfo =
            (VirtualMachineSnapshotInfo)_GetPropFromMoref(vmMoRef, "snapshot");
        if (snapshotInfo == null)
          return;
        if (snapshotInfo.rootSnapshotList == null) return;
        vmInfo.snapshotList = new List<SSnapshotLib>();
        _AddSnapshotList(snapshotInfo.rootSnapshotList, ref vmInfo.snapshotList);
      }
    }
    /// <summary>
    /// Walks the snapshot tree depth first and appends to one flat list, adding each snapshot's
    /// children before the snapshot itself; root A with child B gives [B, A].
    /// </summary>
    private void _AddSnapshotList(VirtualMachineSnapshotTree[] snapshotTree,
                                  ref List<SSnapshotLib> snapshotList)
    {
      if (snapshotTree == null) return;
      foreach (VirtualMachineSnapshotTree snapshot in snapshotTree)
      {
        SSnapshotLib snapshotLib = new SSnapshotLib();
        snapshotLib.childSnapshots = new List<SSnapshotLib>();
        snapshotLib.moRef = snapshot.snapshot;
        snapshotLib.strMoRef = snapshot.snapshot.Value;
        snapshotLib.strName = snapshot.name;
        snapshotLib.strDescription = snapshot.description;
        snapshotLib.creationTime = snapshot.createTime;
        _AddSnapshotList(snapshot.childSnapshotList, ref snapshotList);
        snapshotList.Add(snapshotLib);
      }
    }

    /// <summary>
    /// Only two keys are read; a missing key leaves the field unchanged, and if a key repeats the
    /// last one wins.
    /// </summary>
    private void _FillExtraConfigInfo(ref SVMInfoLib vmInfo, VirtualMachineConfigInfo vmConfigInfo,
            UInt64 nBasicPropFlags, int nExPropFlags)
    {
      if (vmConfigInfo.extraConfig == null) return;
      foreach (OptionValue extraConfig in vmConfigInfo.extraConfig)
      {
        if (extraConfig.key.Equals("disk.EnableUUID"))
        {
          // The comparison is case sensitive, so "TRUE" or "True" set bDiskUUIDEnabled to false.
          if (extraConfig.value.Equals("true"))
            vmInfo.bDiskUUIDEnabled = true;
          else
            vmInfo.bDiskUUIDEnabled = false;
        }
        if (extraConfig.key.Equals("GxStub.ReparseData"))
        {
          vmInfo.GxStubReparseData = extraConfig.value.ToString();
        }
      }
    }

    /// <summary>
    /// Always returns 1; any exception is logged as non-fatal, and in that case vmInfo.fileLayout
    /// is not assigned at all.
    /// </summary>
    private Int32 _FillFileInfo(ref SVMInfoLib vmInfo, ref ManagedObjectReference vmMoRef,
            ref VirtualMachineConfigInfo vmConfigInfo, UInt64 nBasicPropFlags, int nExPropFlags)
    {
      String METHOD_NAME = "_FillFileInfo";
      try
      {
        VirtualMachineFileLayoutEx fileLayoutEx = null;
        SFileLayoutLib fileLayoutTemp;
        fileLayoutTemp.diskList = new List<SDiskLib>();
        fileLayoutTemp.snapshotList = new List<SSnapshotLib>();
        fileLayoutTemp.fileList = new List<SVMFileLib>();
        if ((nBasicPropFlags & (UInt64)EVMInfoBasicPropFlagsLib.eVMInfoBasic_Disks) != 0)
        {
          // layoutEx is fetched here only for the disk flag; the same object is passed to
          // GetFileListFromLayoutEx so the property is not read twice, and that method fetches it
          // itself when it is still null.
          if (fileLayoutEx == null)
            fileLayoutEx = (VirtualMachineFileLayoutEx)_GetPropFromMoref(vmMoRef, "layoutEx");
          fileLayoutTemp.diskList = vmInfo.diskList = _GetDiskInfoArr(vmMoRef,
              vmConfigInfo.hardware, fileLayoutEx);
          vmInfo.diskControllerList = GetDiskControllerInfoArr(vmMoRef,
              vmConfigInfo.hardware, vmInfo.diskList);
        }
        {
          // Snapshot presence is recorded whatever flags are passed, costing one property read per
          // VM.
          VirtualMachineSnapshotInfo snapshotInfo =
              (VirtualMachineSnapshotInfo)_GetPropFromMoref(vmMoRef, "snapshot");
          if (snapshotInfo == null)
            vmInfo.bIsSnapPresent = false;
          else
            vmInfo.bIsSnapPresent = true;
        }
        VirtualMachineFileInfo vmFileInfo = (VirtualMachineFileInfo)vmConfigInfo.files;
        if (vmFileInfo != null)
          if (vmFileInfo.vmPathName != null)
            vmInfo.strConfigFile = vmFileInfo.vmPathName;

        // The file list is built only for the snapshot flag or any extended flag, because it makes
        // datastore browser calls that can be slow.
        if ((nBasicPropFlags & (UInt64)EVMInfoBasicPropFlagsLib.eVMInfoBasic_SnapShortInfo) != 0 ||
                                                                    nExPropFlags != 0)
        {
          GetFileListFromLayoutEx(vmMoRef, fileLayoutEx, vmInfo.hostName, nBasicPropFlags,
                                                                  out fileLayoutTemp.fileList);
        }
        vmInfo.fileLayout = fileLayoutTemp;
      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME,
            "Non- fatal Error: Error while adding to FileList. Failed [{0}]", e.ToString());
      }
      return 1;
    }


    /// <summary>
    /// Builds one entry per layoutEx file, refreshing size and modified time from datastore
    /// listings and setting a file type. Returns false only when layoutEx cannot be read; per-file
    /// lookup errors are logged and the file is still added with its layout values.
    /// </summary>
    private bool GetFileListFromLayoutEx(ManagedObjectReference vmMoRef,
            VirtualMachineFileLayoutEx fileLayoutEx, string vmHost,
            ulong nBasicPropFlags, out List<SVMFileLib> outFileList)
    {
      String METHOD_NAME = "GetFileListFromLayoutEx";
      outFileList = new List<SVMFileLib>();
      if (fileLayoutEx == null)
        fileLayoutEx = (VirtualMachineFileLayoutEx)_GetPropFromMoref(vmMoRef, "layoutEx");
      if (fileLayoutEx == null)
      {
        logger.Error(METHOD_NAME, "LayoutEx is invalid for vm {0}", vmMoRef.Value.ToString());
        return false;
      }

      // The summaries of the VM's datastores are used below to match a file's "[name]" prefix to
      // the datastore that holds it.
      var datastoreSummaryList = vmUtils.GetDatastoreSummaryListFromMoref(vmMoRef);

      var fileListFromDSBrowser = new List<SVMFileLib>();

      // we want to keep track of folders we have already made browser calls for in order to avoid doing so multiple times.
      var setOfFoldersToExcludeFromBrowserSearch = new HashSet<string>();
      foreach (VirtualMachineFileLayoutExFileInfo vmFileLayoutFile in fileLayoutEx.file)
      {
        SVMFileLib vmFile = new SVMFileLib();
        vmFile.strName = vmFileLayoutFile.name;
        vmFile.lSize = vmFileLayoutFile.size;

        // If the file name contains a parent folder, then we can use the datastore browser to fetch file details.
        try
        {
          // For "[ds1] vm1/vm1.vmx" the folder is "[ds1] vm1"; names with no slash are not browsed
          // and can only keep their layout values.
          int idxofLastSlash = vmFileLayoutFile.name.LastIndexOf('/');
          if (idxofLastSlash != -1)
          {
            var folderName = vmFileLayoutFile.name.Substring(0, idxofLastSlash);
            // check if we have already made browser calls with a matching prefix.
            if (!setOfFoldersToExcludeFromBrowserSearch.Contains(folderName))
            {

              ManagedObjectReference datastoreBrowser = null;
              foreach (DatastoreSummary ds in datastoreSummaryList)
              {
                // This check is to see if datastore summary is of the on which this file resides.
                var possiblePrefixOfDatastoreName = String.Format("[{0}]", ds.name);
                // The bracketed prefix prevents a partial match: "[ds1]" does not match a folder
                // on "[ds10]".
                if (folderName.StartsWith(possiblePrefixOfDatastoreName))
                {
                  datastoreBrowser = (ManagedObjectReference)_GetPropFromMoref(ds.datastore, "browser");
                  break;
                }
              }

              // The folder string stands in as the datastore name with no separate folder, so the
              // search path becomes "[ds1] vm1" and the pattern "*" lists everything below it,
              // including hidden entries.
              if (datastoreBrowser != null)
                fileListFromDSBrowser.AddRange(GetFilesOnDSFromDSBrowser(datastoreBrowser, folderName, "", "*",
                  true, true, true));
              else
                // if the path doesnt start with [datastore name] then we use old method.
                fileListFromDSBrowser.AddRange(_GetFilesOnDSForHost(vmHost, folderName, "", "*", true, false));


              // This makes sure we dont make multiple browser calls for the same folder.
              setOfFoldersToExcludeFromBrowserSearch.Add(folderName);
            }
          }

          // Find this file in fileListFromDSBrowser
          var fileFromDeviceQuery = fileListFromDSBrowser.Find(SVMFileLib => SVMFileLib.strName == vmFile.strName);
          // A file missing from the listing (empty name) keeps what the layout says.
          if (String.IsNullOrEmpty(fileFromDeviceQuery.strName))
            fileFromDeviceQuery = vmFile;

          // Update modified time
          vmFile.modifiedTime = fileFromDeviceQuery.modifiedTime;
          // The browser's size replaces the layout size when they differ, which also covers files
          // whose size grew after the layout was taken.
          if (vmFile.lSize != fileFromDeviceQuery.lSize)
          {
            logger.debugLvl(2, "Updating file {0} size from {1} to {2}", vmFile.strName,
                                vmFile.lSize, fileFromDeviceQuery.lSize);
            // Update file size in case it is different.
            vmFile.lSize = fileFromDeviceQuery.lSize;
          }
        }
        catch (Exception ex)
        {
          logger.Error(METHOD_NAME, "Unable to get modified time for file {0} - {1}",
                              vmFile.strName, ex.ToString());
        }

        // The checks run in order and the first match wins, testing the layout type or the file
        // extension; for example a ".vmsn" file of type "snapshotData" becomes a snapshotFile.
        if (vmFileLayoutFile.type == "config" ||
          vmFileLayoutFile.name.EndsWith(".vmx") ||
          vmFileLayoutFile.type == "extendedConfig" ||
          vmFileLayoutFile.name.EndsWith(".vmxf") ||
          vmFileLayoutFile.type == "nvram" ||
          vmFileLayoutFile.name.EndsWith(".nvram"))
        {
          vmFile.eFileType = EVMFileTypeLib.configFile;
          outFileList.Add(vmFile);
        }
        else if (vmFileLayoutFile.type == "log" ||
          vmFileLayoutFile.name.EndsWith(".log"))
        {
          vmFile.eFileType = EVMFileTypeLib.logFile;
          outFileList.Add(vmFile);
        }
        else if (vmFileLayoutFile.type == "diskDescriptor" ||
          vmFileLayoutFile.type == "diskExtent" ||
          vmFileLayoutFile.name.EndsWith(".vmdk"))
        {
          vmFile.eFileType = EVMFileTypeLib.diskFile;
          // Extent files are marked so callers can tell data extents from the descriptor; both
          // count as disk files.
          if (vmFileLayoutFile.type == "diskExtent")
            vmFile.diskExtent = true;
          outFileList.Add(vmFile);
          // Incase of Hardware Snapshot addition and removal, we required ctk file which does not appears in given file layout
          // due to this Hardware Snapshot takes full backup. In the below block we are explicitly adding ctk file.
          // VixDisk API (DescriptorFromVM ct.g.) check file presence in ecosystem before moving forward.
          if ((nBasicPropFlags & (UInt64)EVMInfoBasicPropFlagsLib.eVMInfoBasic_Extended_Data) != 0)
          {
            // Only a descriptor adds a CTK file, so a disk with several extents adds it once.
            if (vmFileLayoutFile.type == "diskDescriptor" &&
                vmFileLayoutFile.name.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
            {
              string ctkFile = vmFileLayoutFile.name;
              // The suffix goes before the last dot: "[ds1] vm1/vm1.vmdk" becomes "[ds1]
              // vm1/vm1-ctk.vmdk", and it is added only if the browser listing found that exact
              // name.
              int vmdkLoc = ctkFile.LastIndexOf('.');
              ctkFile = ctkFile.Insert(vmdkLoc, "-ctk");
              var vmFileTemp = fileListFromDSBrowser.Find(SVMFileLib => SVMFileLib.strName == ctkFile);
              if (!String.IsNullOrEmpty(vmFileTemp.strName))
              {
                vmFileTemp.eFileType = EVMFileTypeLib.diskFile;
                outFileList.Add(vmFileTemp);
              }
            }
          }
        }
        else if (vmFileLayoutFile.type == "swap" ||
          vmFileLayoutFile.type == "uwswap" ||
          vmFileLayoutFile.name.EndsWith(".vswp"))
        {
          vmFile.eFileType = EVMFileTypeLib.swapFile;
          outFileList.Add(vmFile);
        }
        else if (vmFileLayoutFile.type == "snapshotList" ||
          vmFileLayoutFile.type == "snapshotData" ||
          vmFileLayoutFile.type == "snapshotManifestList" ||
          vmFileLayoutFile.name.EndsWith(".vmsd") ||
          vmFileLayoutFile.name.EndsWith(".vmsn"))
        {

          vmFile.eFileType = EVMFileTypeLib.snapshotFile;
          outFileList.Add(vmFile);
        }
        else if (vmFileLayoutFile.type == "suspend" ||
          vmFileLayoutFile.name.EndsWith(".vmss"))
        {
          vmFile.eFileType = EVMFileTypeLib.suspendFile;
          outFileList.Add(vmFile);
        }
        else
        {
          vmFile.eFileType = EVMFileTypeLib.otherFile;
          outFileList.Add(vmFile);
        }
      }
      return true;
    }

    /// <summary>
    /// Returns a default-constructed SHostInfoLib when the host cannot be resolved, not null, so
    /// callers must check its fields to detect failure.
    /// </summary>
    public SHostInfoLib GetHostInfoForHost(string strHostName, UInt64 nBasicPropFlags, int nExPropFlags)
    {
      ManagedObjectReference hostMoRef = null;
      SHostInfoLib hostInfo = new SHostInfoLib();
      hostMoRef = vmUtils.GetHostMoref(strHostName);
      if (hostMoRef != null)
      {
        hostInfo = _GetHostInfoFromHostMoref(hostMoRef, nBasicPropFlags, nExPropFlags);
      }
      return hostInfo;
    }

    /// <summary>
    /// Returns a default struct with null lists when the moref cannot be resolved; otherwise the
    /// name and moref are filled in and both lists exist, empty when flags are 0.
    /// </summary>
    public SClusterInfoLib GetClusterInfoForCluster(String strClusterMoref,
        UInt64 nBasicPropFlags, int nExPropFlags)
    {
      ManagedObjectReference clusterMoRef = null;
      SClusterInfoLib clusterInfo = new SClusterInfoLib();
      clusterMoRef = vmUtils.GetMoref(strClusterMoref);
      if (clusterMoRef != null)
      {
        clusterInfo.strClusterName = (string)_GetPropFromMoref(clusterMoRef, "name");
        clusterInfo.strClusterMoref = clusterMoRef.Value.ToString();
        clusterInfo.vmInfoList = new List<SVMInfoLib>();
        clusterInfo.hostInfoList = new List<SHostInfoLib>();
        if (nBasicPropFlags != 0)
        {
          ManagedObjectReference[] hostMorefArr =
              (ManagedObjectReference[])_GetPropFromMoref(clusterMoRef, "host") ?? new ManagedObjectReference[0];
          // VMs and host details are gathered per host in the cluster, each guarded by its own
          // flag; a cluster without hosts gives empty lists.
          foreach (ManagedObjectReference hostMoRef in hostMorefArr)
          {
            // VMs are gathered host by host, so every VM of the cluster shows up under the host it
            // runs on.
            if ((nBasicPropFlags & (UInt64)EVMInfoBasicPropFlagsLib.eVMInfoBasic_VMMoRef) != 0)
              FillVMInfoList(ref clusterInfo.vmInfoList, hostMoRef, nBasicPropFlags,
                                                                  nExPropFlags);
            if ((nBasicPropFlags & (UInt64)EVMInfoBasicPropFlagsLib.eVMInfoBasic_Host_Info) != 0)
            {
              SHostInfoLib hostInfo =
                            _GetHostInfoFromHostMoref(hostMoRef, nBasicPropFlags, nExPropFlags);
              clusterInfo.hostInfoList.Add(hostInfo);
            }
          }
        }
      }
      return clusterInfo;
    }

    /// <summary>
    /// Converts the controller's bus number to a string; the outputs are left unchanged when no
    /// device has the given key.
    /// </summary>
    public bool FindDiskControllerInfo(Int32 controllerKey, VirtualDevice[] devices,
        ref string controllerType, ref string controllerBus, ref string scsiControllerType)
    {
      SDiskControllerLib diskController;
      diskController = new SDiskControllerLib();
      if (!FindDiskControllerInfo(controllerKey, devices, ref diskController))
        return false;

      controllerType = diskController.strControllerType;
      controllerBus = diskController.nControllerBusNumber.ToString();
      scsiControllerType = diskController.strScsiControllerType;

      return true;
    }

    /// <summary>
    /// Returns the result of filling from the first device whose key matches; false when none
    /// matches.
    /// </summary>
    public bool FindDiskControllerInfo(Int32 controllerKey, VirtualDevice[] devices,
        ref SDiskControllerLib diskController)
    {
      foreach (VirtualDevice device in devices)
      {
        if (device.key == controllerKey)
        {
          return vmUtils.FillDiskControllerInfo(device, ref diskController);
        }
      }
      return false;
    }

    /// <summary>
    /// Returns 1 when a field of that name already exists, whatever type it was defined for, or
    /// when a new one is created; 0 when the manager is missing, the privilege is lacking or the
    /// call throws.
    /// </summary>
    public Int32 AddCustomField(string strCustomName)
    {
      Int32 ret = 0;
      const string METHOD_NAME = "AddCustomField";
      logger.DebugLvl(METHOD_NAME, 10, "IN >> ");

      try
      {
        CustomFieldDef obj;
        ManagedObjectReference customFiledsManagerMoref =
                                    _connection.ServiceContent.customFieldsManager;
        if (customFiledsManagerMoref == null)
          return 0;
        CustomFieldDef[] strObj = (CustomFieldDef[])_GetPropFromMoref(customFiledsManagerMoref, "field");
        foreach (CustomFieldDef field in strObj ?? new CustomFieldDef[0])
        {
          if (field.name == strCustomName)
            return 1;
        }
        // Check if the user is permitted to add custom fields to this object
        if (!CheckPrivilegesOnObject(customFiledsManagerMoref, new string[] { "Global.ManageCustomFields" }))
        {
          return 0;
        }

        // The field is defined for the VirtualMachine type only, with null field and set policies.
        obj = _connection.Service.AddCustomFieldDef(customFiledsManagerMoref, strCustomName,
                                                                "VirtualMachine", null, null);
        if (obj != null)
        {
          ret = 1;
        }

      }
      catch (Exception e)
      {
        logger.Error(METHOD_NAME, "Exception - {0}", e.ToString());
        ret = 0;
      }

      return ret;
    }

    /// <summary>
    /// Stamps the VM with the vCenter server time under a registry-configured field name; an empty
    /// name skips stamping and still returns 1.
    /// </summary>
    public Int32 SetLastBackupCustomField(string strVMName, string strVMGuid)
    {
      CVPIWrapper cvpi = new CVPIWrapper();
      try
      {
        // The field name defaults to "Last Backup" when the registry value is absent.
        string customFieldName = cvpi.getRegistryValue("LastBackupCustomFieldName",
                "Last Backup");

        if (string.IsNullOrEmpty(customFieldName))
          return 1;

        DateTime serverTime = _connection.GetCurrentServerTime();

        string sViSDKLocale = cvpi.getRegistryValue("sViSDKLocale", "");
        bool bUseVCLocale = false;
        cvpi.getRegistryValue("bUseVCLocale", ref bUseVCLocale);
        // The locale from the registry takes precedence; the session manager's defaultLocale is
        // used only when that is empty and bUseVCLocale is set.
        if (string.IsNullOrEmpty(sViSDKLocale) & bUseVCLocale)
          sViSDKLocale = (string)vmUtils._GetPropFromMoref(_connection.ServiceContent.sessionManager,
                                                                          "defaultLocale");
        if (!string.IsNullOrEmpty(sViSDKLocale))
        {
          // Locales such as "en_US" are turned into "en-US", the form CultureInfo accepts.
          sViSDKLocale = sViSDKLocale.Replace('_', '-');
        }
        CultureInfo culture = null;
        // An unknown culture name is ignored, leaving culture null, and ToString(null) then
        // formats with the current thread culture.
        try
        {
          if (!String.IsNullOrEmpty(sViSDKLocale))
            culture = new CultureInfo(sViSDKLocale);
        }
        catch { }

        // Server time is shifted to this machine's local time zone before formatting; the result
        // of SetCustomField is not checked, so 1 is returned regardless.
        string dateTimeString = serverTime.ToLocalTime().ToString(culture);
        SetCustomField(strVMName, strVMGuid, customFieldName, dateTimeString);
        return 1;
      }
      catch (Exception ecp)
      {
        logger.error("Exception - {0}", ecp.ToString());
        return 0;
      }
    }

  }  // END-CLASS TalneRen
}  // END-NAMESPACE VISDKWrapper
