/*
 * Converts between vSphere API objects, IdaMsg message objects and the library structs, copying
 * field by field into a destination that the caller passes by ref. CopyVMInfo drives
 * CopyVMDiskInfo and CopyVMNetworkCardInfo for each disk and network card. CopyTaskInfo maps the
 * task state through CopyVMOpTaskState. The two CopyPluginInfo overloads translate a plugin
 * description to and from an Extension.
 */
using System;
using System.Linq;
using Vim25Api;

namespace VISDKWrapper
{
	public class XMLUtils // insted of serialization
	{
		public static void CopyManagedObjectReference(ref IdaMsg.VW_ManagedObjectReference moRefDest, Vim25Api.ManagedObjectReference moRefSrc)
		{
			moRefDest.type = moRefSrc.type;
			moRefDest.value = moRefSrc.Value;
		}

    public static void CopyManagedObjectReference(ref Vim25Api.ManagedObjectReference moRefDest, IdaMsg.VW_ManagedObjectReference moRefSrc) {
      moRefDest.type = moRefSrc.type;
      moRefDest.Value = moRefSrc.value;
    }

    public static void CopyVMOpTaskState(ref IdaMsg.VMOpTaskState stateDest, Vim25Api.TaskInfoState stateSrc) {
      // A state outside these four cases leaves stateDest unchanged.
      switch (stateSrc) {
        case Vim25Api.TaskInfoState.error:
          stateDest = IdaMsg.VMOpTaskState.error;
          break;
        case Vim25Api.TaskInfoState.queued:
          stateDest = IdaMsg.VMOpTaskState.queued;
          break;
        case Vim25Api.TaskInfoState.running:
          stateDest = IdaMsg.VMOpTaskState.running;
          break;
        case Vim25Api.TaskInfoState.success:
          stateDest = IdaMsg.VMOpTaskState.success;
          break;
      }
    }

    public static void CopyTaskInfo(ref IdaMsg.VMOpTask taskDest, Vim25Api.TaskInfo taskSrc) {
      taskDest.name = taskSrc.name;
      taskDest.progress = taskSrc.progress;
      // A missing description or error becomes an empty string rather than null, so a successful
      // task has an empty result.
      if (taskSrc.description != null)
        taskDest.description = taskSrc.description.message;
      else
        taskDest.description = "";

      if (taskSrc.error != null)
        taskDest.result = taskSrc.error.localizedMessage;
      else
        taskDest.result = "";

      // Starts from the enum's default value, which stays in place if the source state matches no
      // case.
      IdaMsg.VMOpTaskState stateDest = new IdaMsg.VMOpTaskState();
      XMLUtils.CopyVMOpTaskState(ref stateDest, taskSrc.state);
      taskDest.state = stateDest;
    }

    /// <summary>
    /// Sizes are given in MB and the 1024L factors keep the product in long arithmetic, e.g. 2048
    /// MB gives 2048 * 1024 * 1024 = 2147483648 bytes.
    /// </summary>
    public static void CopyVMDiskInfo(ref SDiskLib diskInfoDest, IdaMsg.VHardDisk diskInfoSrc) {
      // convert from MB to Bytes
      diskInfoDest.llMaxSizeInBytes = diskInfoSrc.diskSize * 1024L * 1024L;
      diskInfoDest.strLabel = diskInfoSrc.label;
      diskInfoDest.strFileName = diskInfoSrc.uniqueDiskName;
      // Only thin disks set the flag; other types leave nThinProvisioned as it was.
      if (diskInfoSrc.diskType == IdaMsg.VHardDiskType.thin) {
        diskInfoDest.nThinProvisioned = 1;
      }
    }

    public static void CopyVMNetworkCardInfo(ref SVMNetworkCardLib nicInfoDest, IdaMsg.NetworkCard nicInfoSrc) {
      nicInfoDest.label = nicInfoSrc.label;
      nicInfoDest.networkName = nicInfoSrc.networkName;
      nicInfoDest.macAddress = nicInfoSrc.macAddress;
      nicInfoDest.isConnected = nicInfoSrc.isConnected;
    }

    /// <summary>
    /// Appends to dataStores, diskList and networkCards without clearing them, so those lists must
    /// exist beforehand, and copying twice into one destination duplicates entries.
    /// </summary>
    public static void CopyVMInfo(ref SVMInfoLib vmInfoDest, IdaMsg.VirtualMachine vmInfoSrc)
		{
      if(vmInfoSrc.vm != null)
      {
        vmInfoDest.strName = vmInfoSrc.vm.vmName;
        vmInfoDest.strUuid = vmInfoSrc.vm.vmGUID;
      }
      vmInfoDest.moRef = null;
      if (vmInfoSrc.vmLocation != null)
      {
        vmInfoDest.strDataCenterName = vmInfoSrc.vmLocation.dataCenterName;
        vmInfoDest.hostName = vmInfoSrc.vmLocation.hostName;
        if (vmInfoSrc.vmLocation.datastore != null)
        {
          VMSVDataStore ds = new VMSVDataStore();
          ds.name = vmInfoSrc.vmLocation.datastore.name;
          // The location is copied before the disks because each disk below takes this datastore
          // name.
          vmInfoDest.strDataStoreName = ds.name;
          vmInfoDest.dataStores.Add(ds);
        }

        if (!string.IsNullOrEmpty(vmInfoSrc.vmLocation.inventoryPath)) {
          vmInfoDest.strInventoryPath = vmInfoSrc.vmLocation.inventoryPath;
        }
        if (!string.IsNullOrEmpty(vmInfoSrc.vmLocation.resourcePoolPath)) {
          vmInfoDest.strResourcePoolPath = vmInfoSrc.vmLocation.resourcePoolPath;
        }
      }
      vmInfoDest.numOfCPU = vmInfoSrc.numberOfCPUs;
      vmInfoDest.memorySizeInMB = vmInfoSrc.memory;
      vmInfoDest.numEthernetCards = vmInfoSrc.numberOfNICs;
      if (vmInfoSrc.hardDisks != null) {
        // The disk count comes from the list's length, not from a separate source field.
        vmInfoDest.numDisks = vmInfoSrc.hardDisks.hardDisk.Count;
        foreach (IdaMsg.VHardDisk vDiskSrc in vmInfoSrc.hardDisks.hardDisk) {
          SDiskLib vDiskDest = new SDiskLib();
          CopyVMDiskInfo(ref vDiskDest, vDiskSrc);
          // With no datastore in the location, each disk gets an empty name instead of null.
          vDiskDest.strDataStoreName = vmInfoDest.strDataStoreName ?? "";
          vmInfoDest.diskList.Add(vDiskDest);
        }
      } else {
        vmInfoDest.numDisks = 0;
      }
      if (vmInfoSrc.advancedProperties != null) {
        if (vmInfoSrc.advancedProperties.networkCards != null) {
          // When advanced properties list network cards, their count replaces the numberOfNICs
          // value set above.
          vmInfoDest.numEthernetCards = vmInfoSrc.advancedProperties.networkCards.Count;
          foreach (IdaMsg.NetworkCard nicSrc in vmInfoSrc.advancedProperties.networkCards) {
            SVMNetworkCardLib nicTarget = new SVMNetworkCardLib();
            CopyVMNetworkCardInfo(ref nicTarget, nicSrc);
            vmInfoDest.networkCards.Add(nicTarget);
          }
        }
      }
    }

    /// <summary>
    /// One Description instance is shared by the extension, its server info and its client info, so
    /// changing it later changes all three.
    /// </summary>
    public static void CopyPluginInfo(ref Vim25Api.Extension extDest, IdaMsg.PluginInformation extSrc) {
      Description desc = new Description();
      desc.label = extSrc.label;
      desc.summary = extSrc.summary;
      ExtensionServerInfo serverInfo = new ExtensionServerInfo();
      serverInfo.url = extSrc.xmlurl;
      serverInfo.description = desc;
      serverInfo.company = extSrc.company;
      serverInfo.type = extSrc.type;
      // The single admin email is wrapped in a one-element array.
      serverInfo.adminEmail = new string[] { extSrc.adminEmail };

			ExtensionClientInfo clientInfo = new ExtensionClientInfo();
      clientInfo.version = extSrc.version;
      clientInfo.description = desc;
      clientInfo.company = extSrc.company;
      clientInfo.type = extSrc.type;
      clientInfo.url = extSrc.xmlurl;

      extDest.company = extSrc.company;
      extDest.description = desc;
      extDest.version = extSrc.version;
      extDest.type = extSrc.type;
      extDest.key = extSrc.key;
      extDest.server = new ExtensionServerInfo[] { serverInfo };
      extDest.client = new ExtensionClientInfo[] { clientInfo };

      // Each copy stamps the current UTC time as the heartbeat.
      extDest.lastHeartbeatTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Dereferences description, server and client without null checks, so the source Extension
    /// must carry all three.
    /// </summary>
    public static void CopyPluginInfo(ref IdaMsg.PluginInformation extDest, ref Vim25Api.Extension extSrc) {
      extDest.company = extSrc.company;
      extDest.summary = extSrc.description.summary;
      extDest.label = extSrc.description.label;
      extDest.key = extSrc.key;
      extDest.type = extSrc.type;
      extDest.version = extSrc.version;

      // The server URL is taken first, but a client entry overwrites xmlurl below, so the client
      // URL wins when both exist.
      if (extSrc.server.Length > 0) {
        extDest.xmlurl = extSrc.server[0].url;
        // An empty email array leaves adminEmail unchanged.
        if (extSrc.server[0].adminEmail.Length > 0)
          extDest.adminEmail = extSrc.server[0].adminEmail[0];
      }
      if (extSrc.client.Length > 0)
        extDest.xmlurl = extSrc.client[0].url;
    }
  }
}
