/*
 * Builds a vSphere VM creation request from an SVMInfoLib description and submits it, and can add
 * one SCSI controller to an existing VM or find a free controller slot for a new disk.
 * CreateVirtualMachine resolves the host, pool, folder and datastore, then reads the guest OS
 * defaults and the first accessible network. It turns each disk-list entry into a disk or CD-ROM
 * spec, derives controller specs from the controller list, and adds NIC specs. It joins them into
 * one deviceChange array, runs CreateVM_Task and waits for it. New devices point at controllers
 * through shared negative keys, so a disk's controllerKey matches the key given to the controller
 * created in the same request. The methods report failures through m_lastErrorString and the
 * logger rather than by throwing.
 */
namespace VISDKWrapper
{
	using System;
	using System.Collections.Generic;
	using Vim25Api;
	using System.IO;
    using VISDKWrapper;
    using global::VISDKWrapper;

    public partial class VMOperations
	{
        /*
		 * Creates a virtual machine with the given specification
		 */
        public int CreateVirtualMachine( ref SVMInfoLib vm)
		{
			// Returns 1 only when CreateVM_Task reports "success"; every other path returns 0. On
			// success the new VM's UUID is written back through the ref parameter.
			string _func_ = "CreateVirtualMachine";
			int returnStatus = 0;
			ManagedObjectReference taskMoRef = null;
			ManagedObjectReference resourcepool = null;
			ManagedObjectReference hostmor = null;
			ManagedObjectReference vmPoolMor = null;
			ManagedObjectReference vmFolderMor = null;
			ManagedObjectReference createdVMTaskResult = null;
			ManagedObjectReference isoDatastoreMoRef = null;
			ManagedObjectReference envBrowser = null;
			ConfigTarget configTarget = null;
			string networkNameFromName = null;

			VirtualDevice[] defaultDevice = null;

			string defaultNetworkCardType = "";

			string defaultStorageCardType = "";

            // Counts every device spec that will be sent (disks, CD-ROMs, controllers and NICs),
            // and later sets the length of the deviceChange array.
            int cd_num = 0;
            /*
             * For hard disks -> VirtualDisk key values start at -2000
             * For CD/DVD -> VirtualCdrom key values start at -20
              */

            if (String.IsNullOrEmpty(vm.strName))
            {
                // These early exits run before m_lastErrorString is reset, so a caller still sees
                // the previous call's error text.
                logger.Error(_func_, "VM name is not set");
                return 0;
            }

            if (String.IsNullOrEmpty(vm.hostName))
            {
                logger.Error(_func_, "VM Host name is not set");
                return 0;
            }

            m_lastErrorString = "";
            logger.Debug(_func_, "Creating VM [{0}] on host [{1}]", vm.strName, vm.hostName);
			try
			{
                bool _lockAcquired;
                // On false the helper has already done its own reporting, so this method just
                // returns 0.
                if (!FindCreateVirtualMachineObjects(vm.hostName,vm.strResourcePoolPath, vm.strInventoryPath, out resourcepool, out hostmor, out vmPoolMor, out vmFolderMor, out _lockAcquired))
                    return 0;
               
				// The environment browser and config target are only fetched for these two types;
				// for any other type both stay null.
				if( hostmor.type.CompareTo( "ComputeResource" ) == 0 || hostmor.type.CompareTo( "ClusterComputeResource" ) == 0)
				{
                    envBrowser = (ManagedObjectReference)vmUtils.GetDynamicProperty(hostmor, "environmentBrowser");
                    if( envBrowser == null)
                    {
                        logger.Error(_func_, "Failed to get environmentBrowser for host [{0}] compute resource [{1}]", vm.hostName, hostmor.Value.ToString());
                        return 0;
                    }
					configTarget = _mconnection.Service.QueryConfigTarget( envBrowser, resourcepool );

				}

                // A missing config option is logged but not fatal: creation goes on with the
                // fallback hardware version and guest ID set below.
                VirtualMachineConfigOption cfgOption = _mconnection.Service.QueryConfigOption(envBrowser, null, resourcepool);

                if (cfgOption == null)
                {
                    logger.Error(_func_, "No VirtualHardwareInfo found in ComputeResource");
                }
                else
                {
                    defaultDevice = cfgOption.defaultDevice;
                    // Matches on the guest ID string. If nothing matches, both default types stay
                    // empty, and the controller and NIC code further down falls back on that
                    // basis.
                    foreach (GuestOsDescriptor desc in cfgOption.guestOSDescriptor)
                    {
                        if (desc.id == vm.strGuestOSName)
                        {
                            defaultNetworkCardType = desc.recommendedEthernetCard;
                            defaultStorageCardType = desc.recommendedSCSIController;
                            break;
                        }
                    }

                    if (String.IsNullOrEmpty(defaultNetworkCardType) || String.IsNullOrEmpty(defaultStorageCardType))
                    {
                        logger.Error(_func_, "Could not find default hardware for guest OS [{0}]", vm.strGuestOSName);
                    }
                }

                // The first network flagged accessible becomes the default for every NIC that
                // names no network of its own.
                if (configTarget.network != null)
				{
					for (int j = 0; j < configTarget.network.Length; ++j)
					{
						VirtualMachineNetworkInfo netInfo = configTarget.network[j];
						NetworkSummary net = netInfo.network;
						/* Check if the network is accessible, if yes then take its name */
						if (net.accessible == true)
						{
							networkNameFromName = net.name;
							break;
						}
					}
				}

                string dataStoreName = vm.strDataStoreName;
                // With no VM-level datastore, the first disk's datastore is used, so the VM files
                // go where the first disk goes.
                if (dataStoreName == null || dataStoreName.Length == 0)
                {
                    if (vm.diskList != null && vm.diskList.Count > 0)
                        dataStoreName = vm.diskList[0].strDataStoreName;
                }

                ManagedObjectReference datastoreMoRef;
                // The helper may replace dataStoreName through its out parameter, so later paths
                // use the name it resolved.
                if (!FindCreateVirtualMachineDatastore(dataStoreName, resourcepool, vm.hostName, out datastoreMoRef, out dataStoreName))
                {
                    logger.Error(_func_, "Error finding datastore or datastore cluster {0} - {1}", dataStoreName, m_lastErrorString);
                    return 0;
                }

				VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();

				vmConfigSpec.name = vm.strName;

				if (cfgOption == null)
				{
					// Used only when no config option was read; a non-empty vm.vmVersion on the
					// next line overrides both this and the config option's version.
					vmConfigSpec.version = "vmx-07";
				}
				else
				{
					vmConfigSpec.version = cfgOption.version;
				}

				if (!String.IsNullOrEmpty( vm.vmVersion)) vmConfigSpec.version = vm.vmVersion;

				if (String.IsNullOrEmpty(vm.strGuestOSName))
				{
					// Used only when the request gives no guest OS name.
					vmConfigSpec.guestId = "rhel5Guest";
				}
				else
				{
					vmConfigSpec.guestId = vm.strGuestOSName;
				}

				vmConfigSpec.numCPUs = (int) vm.numOfCPU;
				vmConfigSpec.memoryMB = vm.memorySizeInMB;

				vmConfigSpec.memoryMBSpecified = true;
				vmConfigSpec.numCPUsSpecified = true;
                // Case-insensitive, so "EFI" and "efi" both select EFI; any other value leaves
                // firmware unset in the spec.
                if (string.Compare(vm.strFirmware, "efi", true) == 0)
                    vmConfigSpec.firmware = "efi";

                logger.Debug(_func_, "Number of CPUs {0}", vmConfigSpec.numCPUs);
                logger.Debug(_func_, "Memory {0} MB", vmConfigSpec.memoryMB);                

                VirtualMachineFileInfo vmfileInfo = new VirtualMachineFileInfo();
                
                // Only the datastore in brackets is given, with no folder or file name.
                vmfileInfo.vmPathName = "[" + dataStoreName + "]";
                vmfileInfo.snapshotDirectory = "[" + dataStoreName + "]";

				vmConfigSpec.files = vmfileInfo;


                // Find IDE controller
                List<int> idektlist = new List<int>();
                VirtualDevice ideController = null;

                // IDE controller keys are kept in the order they appear in the defaults, and a
                // disk's IDE bus number is later used as an index into this list.
                for (int i = 0; defaultDevice != null && i < defaultDevice.Length; i++)
                {
                    if (defaultDevice[i].GetType().Name.Equals("VirtualIDEController"))
                    {
                        ideController = defaultDevice[i];
                        idektlist.Add(ideController.key);
                    }
                        
                }                
				VirtualDeviceConfigSpec cdsetting = null;
                bool bControllerCreationNeeded = false;
                
                int datadiskIndex = 0;
				// Each disk-list entry ends up as a disk or a CD-ROM, so sizing both arrays to the
				// list length is enough; datadiskIndex and cdromIndex track how many slots of each
				// are filled.
				VirtualDeviceConfigSpec[] virtualdiskspec =  new VirtualDeviceConfigSpec[vm.diskList.Count];
				VirtualDeviceConfigSpec[] cdromvirtualdiskspec = new VirtualDeviceConfigSpec[vm.diskList.Count];

                // Counts data disks so that each one gets a distinct file-name suffix.
                int diskKey = 0;

                int cdromIndex = 0;
                for (int i = 0; i < vm.diskList.Count; i++)
                {
                    bControllerCreationNeeded = false;

                    // The flag is set when a controller entry with this bus number already exists.
                    // Only when none is found is a SCSI entry added, so the controller loop below
                    // will create it.
                    if (vm.diskList[i].strControllerType == "scsi")
                    {
                        for (int x = 0; x < vm.diskControllerList.Count; x++)
                        {
                            if (vm.diskList[i].nControllerBusNumber == vm.diskControllerList[x].nControllerBusNumber)
                            {
                                bControllerCreationNeeded = true;
                                break;
                            }
                        }

                        if (!bControllerCreationNeeded)
                        {
                            /* Create a new controller also */
                            vm.diskControllerList.Add(new SDiskControllerLib()
                            {
                                nControllerBusNumber = vm.diskList[i].nControllerBusNumber,
                                strControllerType = vm.diskList[i].strControllerType
                            });
                        }
                    }

					if (vm.diskList[i].nCDRomDevice == 1)
					{
                        /* Cdrom is to be mounted on the vm */
                        cdsetting = new VirtualDeviceConfigSpec();
						cdsetting.operation = VirtualDeviceConfigSpecOperation.add;
						cdsetting.operationSpecified = true;
                        

                        VirtualCdrom cdrom = new VirtualCdrom();

						// Only the first stored CD-ROM gets the ISO image; every other CD-ROM gets
						// a client device backing that starts disconnected.
						if (vm.isoPath.Length != 0 && cdromIndex == 0)
						{
							VirtualCdromIsoBackingInfo cdrombacking = new VirtualCdromIsoBackingInfo();
							cdrombacking.datastore = isoDatastoreMoRef;
							cdrombacking.fileName = vm.isoPath;
							cdrom.backing = cdrombacking;
						}
						else
						{
							VirtualCdromAtapiBackingInfo cdrombacking = new VirtualCdromAtapiBackingInfo();
							cdrombacking.deviceName = "cdrom" + cdromIndex.ToString();
							cdrom.backing = cdrombacking;
							VirtualDeviceConnectInfo vmConn = new VirtualDeviceConnectInfo();
							vmConn.allowGuestControl = false;
							vmConn.connected = false;
							vmConn.startConnected = false;
							cdrom.connectable = vmConn;
						}
                       
                        // Keys come from the list position, so entry 0 gets -20 and entry 3 gets
                        // -23, and no two CD-ROMs share a key.
                        cdrom.key = -20 - i;

                        if (vm.diskList[i].strControllerType == "scsi" || vm.diskList[i].strControllerType == "sata")
                        {
                            // Uses the same formula as the controller loop below, -bus minus the
                            // type's start value, so the CD-ROM refers to the controller created
                            // in this same request.
                            cdrom.controllerKey = -vm.diskList[i].nControllerBusNumber - GetDiskControllerKeyStartValue(vm.diskList[i].strControllerType);
                            cdrom.controllerKeySpecified = true;
                        }
                        else
                        {
                            // An IDE bus number beyond the default IDE controllers skips the
                            // entry. The spec built so far is dropped, and neither cdromIndex nor
                            // cd_num is incremented.
                            if (vm.diskList[i].nControllerBusNumber < idektlist.Count)
                            {
                                cdrom.controllerKey = idektlist[vm.diskList[i].nControllerBusNumber];
                                cdrom.controllerKeySpecified = true;
                            }
                            else
                            {
                                continue;
                            }


                        }
                        cdrom.unitNumberSpecified = true;
						cdrom.unitNumber = vm.diskList[i].nUnitNumber;

						cdsetting.device = cdrom;
						cdromvirtualdiskspec[cdromIndex] = cdsetting;
						cdromIndex++;
						cd_num++;

                    }
                    else
                    {
                        virtualdiskspec[datadiskIndex] = new VirtualDeviceConfigSpec();
                        virtualdiskspec[datadiskIndex].fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                        virtualdiskspec[datadiskIndex].fileOperationSpecified = true;
                        virtualdiskspec[datadiskIndex].operation = VirtualDeviceConfigSpecOperation.add;
                        virtualdiskspec[datadiskIndex].operationSpecified = true;

                        VirtualDisk virtualDisk = new VirtualDisk();

                        VirtualDiskFlatVer2BackingInfo diskfileBacking = new VirtualDiskFlatVer2BackingInfo();
                        // For a VM named "web", the first disk gets "web/web.vmdk" and the second
                        // "web/web_1.vmdk"; with a parent file the name ends in "-000001.vmdk"
                        // instead.
                        string dataStoreFileName = vm.strName + "/" + vm.strName;
                        if (diskKey > 0)
                            dataStoreFileName = dataStoreFileName + "_" + diskKey.ToString();

                        if (String.IsNullOrEmpty(vm.diskList[i].strParentFileName))
                            dataStoreFileName += ".vmdk";
                        else
                        {
                            // The new disk is created as a child of the given parent file, and the
                            // parent's mode is set to nonpersistent.
                            dataStoreFileName += "-000001.vmdk";
                            diskfileBacking.parent = new VirtualDiskFlatVer2BackingInfo();
                            diskfileBacking.parent.fileName = vm.diskList[i].strParentFileName;
                            diskfileBacking.parent.diskMode = "nonpersistent";

                        }

                        // Incremented before the IDE range check below, so a disk skipped there
                        // still uses up a suffix number.
                        diskKey++;

                        // A disk with no datastore of its own goes to the datastore resolved for
                        // the VM.
                        string dstDataStore = vm.diskList[i].strDataStoreName;
                        if (dstDataStore.Length == 0)
                            dstDataStore = dataStoreName;

                        diskfileBacking.fileName = "[" + dstDataStore + "]" + dataStoreFileName;
                        diskfileBacking.diskMode = "persistent";
                        diskfileBacking.thinProvisionedSpecified = true;

                        if (vm.diskList[i].nThinProvisioned == 1)
                            diskfileBacking.thinProvisioned = true;
                        else
                            diskfileBacking.thinProvisioned = false;

                        // Keys follow the list position the same way as CD-ROMs: entry 0 gets
                        // -2000, entry 1 gets -2001.
                        virtualDisk.key = -2000 - i;
                        bControllerCreationNeeded = false;

                        if (vm.diskList[i].strControllerType == "scsi" || vm.diskList[i].strControllerType == "sata")
                        {
                            virtualDisk.controllerKey = -vm.diskList[i].nControllerBusNumber - GetDiskControllerKeyStartValue(vm.diskList[i].strControllerType);
                        }
                        else
                        {
                            // On a skip, datadiskIndex is not advanced, so the spec already placed
                            // in this slot is overwritten by the next data disk.
                            if (vm.diskList[i].nControllerBusNumber < idektlist.Count)
                            {
                                virtualDisk.controllerKey = idektlist[vm.diskList[i].nControllerBusNumber];
                            }
                            else
                                continue;

                        }

                        virtualDisk.unitNumber = vm.diskList[i].nUnitNumber;

                        virtualDisk.backing = diskfileBacking;
                        // The larger of the current and maximum sizes is used, rounded up to whole
                        // KB. For 10737418241 bytes, 10737418241 / 1024 = 10485760 with 1 byte
                        // left over, so capacity becomes 10485761 KB.
                        long diskSize = Math.Max(vm.diskList[i].llCurrSizeInBytes, vm.diskList[i].llMaxSizeInBytes);
                        virtualDisk.capacityInKB = diskSize / 1024;

                        // If there is an odd number of bytes left over that don't fit into 
                        // a kilobyte, we will end up losing them
                        // Round up by adding an extra KB in such a case
                        if ((diskSize % 1024) > 0)
                        {
                            virtualDisk.capacityInKB += 1;
                            logger.Error(_func_, "Rounding disk size up to {0}k for odd sized capacity {1}", virtualDisk.capacityInKB, diskSize);
                        }

                        virtualDisk.controllerKeySpecified = true;
                        virtualDisk.unitNumberSpecified = true;
                        datadiskIndex++;

                        // Counted only after the skip checks, so cd_num matches the number of
                        // stored disk specs.
                        cd_num++;

                        // datadiskIndex was already advanced, so the disk goes into the slot
                        // created for it at the top of this branch.
                        virtualdiskspec[datadiskIndex - 1].device = virtualDisk;
                    }
				 
                }

                /* Create a list of controllers to add */

                int nIDEctrlIndex = 0, nSCSIctrlIndex=0;
				// Holds add specs only for SATA and SCSI entries. IDE and NVMe entries, unknown
				// types, and types whose key start value is 0 add nothing.
				List<VirtualDeviceConfigSpec> controllerList = new List<VirtualDeviceConfigSpec>();
                
                for ( int i = 0; i < vm.diskControllerList.Count; i++)
                {
                    VirtualController ctrl = null;
                    switch (vm.diskControllerList[i].strControllerType)
                    {
                        case "ide":
                            logger.DebugLvl(_func_, 2, "Not adding an IDE controller as it is a VM default device");
                            break;

                        case "nvme":
                            logger.Debug(_func_, "Not adding an NVME controller as it is not supported. Skipping it");
                            break;

                        case "sata":
                            logger.Debug(_func_, "Adding SATA controller with bus number {0}", nIDEctrlIndex);
                            VirtualAHCIController satactrl = new VirtualAHCIController();
                            // busNumber is a running count of SATA controllers in list order, not
                            // the entry's nControllerBusNumber; the key below still uses the
                            // configured bus number.
                            satactrl.busNumber = nIDEctrlIndex++;
                            ctrl = satactrl;
                            break;

                        case "scsi":
                            string scsiCrlType = vm.diskControllerList[i].strScsiControllerType;
                            // With no per-controller type, the guest OS's recommended SCSI
                            // controller is used, and that may be empty when the guest OS was not
                            // found.
                            if (String.IsNullOrEmpty(scsiCrlType))
                                scsiCrlType = defaultStorageCardType;
                            logger.Debug(_func_, "Setting SCSI controller type as {0} for controller bus number {1}", scsiCrlType, nSCSIctrlIndex);
                            VirtualSCSIController scsictrl = vmUtils.CreateVMScsiCardByType(scsiCrlType);
                            // As with SATA, the bus number is the order of appearance among SCSI
                            // entries, and the counter advances even if the key check below skips
                            // the controller.
                            scsictrl.busNumber = nSCSIctrlIndex++;
                            scsictrl.sharedBus = VirtualSCSISharing.noSharing;
                            ctrl = scsictrl;
                            break;

                        default:
                            logger.Debug(_func_, "Not adding unexpected storage controller with type [{0}]", vm.diskControllerList[i].strControllerType);
                            break;
                    }

                    if (ctrl == null)
                        continue;

                    int controller_key_start = GetDiskControllerKeyStartValue(vm.diskControllerList[i].strControllerType);

                    if (controller_key_start == 0) // Do not add controller if key is 0 - controller already exists
                        continue;

                    // With a start value S, the entry for bus 1 gets key -(1 + S), the same key a
                    // disk on SCSI bus 1 was given above.
                    ctrl.key = -vm.diskControllerList[i].nControllerBusNumber - controller_key_start;
                    VirtualDeviceConfigSpec ctrlmeta = new VirtualDeviceConfigSpec();
                    ctrlmeta.operation = VirtualDeviceConfigSpecOperation.add;
                    ctrlmeta.operationSpecified = true;
                    ctrlmeta.device = ctrl;
                    controllerList.Add(ctrlmeta);
                }


                logger.Debug(_func_, "Number of storage controllers to add {0}", controllerList.Count);
                
                // Add added controllers to the total device count
                cd_num += controllerList.Count;

                VirtualDeviceConfigSpec[] controllervirtualdiskspec = controllerList.ToArray();

                List<VirtualDeviceConfigSpec> virtualNicSpecList = new List<VirtualDeviceConfigSpec>();
				/* Create a specification for Network card */
				for (int i = 0; i < vm.numEthernetCards; i++)
				{
					VirtualEthernetCard nic;

					// The type comes from the card, then from the guest OS default; if both are
					// empty, the card is built from the guest OS name instead.
					string nicType = vm.networkCards[i].nicType;
					if (String.IsNullOrEmpty(nicType))
						nicType = defaultNetworkCardType;
                     
                    if (!String.IsNullOrEmpty(nicType))
                        nic = vmUtils.CreateVMNetworkCardByType(nicType);
                    else
                        nic = vmUtils.CreateVMNetworkCardByOS(vm.strGuestOSName);


                    // A card's own network name wins over the first accessible network found
                    // earlier.
                    string networkName = networkNameFromName;
					if (!String.IsNullOrEmpty(vm.networkCards[i].networkName))
					{
						networkName = vm.networkCards[i].networkName;
					}
                    logger.Debug(_func_, "Network name {0}", networkName);

                    // If the card cannot be attached to the network, it is left out entirely and
                    // not counted in cd_num.
                    if( !vmUtils.ConnectVMNetworkCardToNetwork( ref nic, networkName, "", resourcepool))
                    {
                        continue;
                    }

					VirtualDeviceConfigSpec nicspec = new VirtualDeviceConfigSpec();
					nicspec.operation = VirtualDeviceConfigSpecOperation.add;
					nicspec.operationSpecified = true;

					if (vm.networkCards[i].isConnected == false)
					{
						nic.connectable.startConnected = false;
					}

					// Card 0 gets key -4 and card 1 gets -5. Keys use the card index, so they stay
					// distinct even when an earlier card was skipped.
					nic.key = -i - 4;

					// A non-empty MAC address is applied with the manual address type; otherwise
					// no address is set.
					if (String.IsNullOrEmpty(vm.networkCards[i].macAddress) == false)
					{
						nic.macAddress = vm.networkCards[i].macAddress;
						nic.addressType = "Manual";

						logger.Debug(_func_, "Setting manual macAddress {0} for nic {1}", nic.macAddress, nic.key);
					}

					nicspec.device = nic;
					cd_num++;
                    virtualNicSpecList.Add(nicspec);
				}

				VirtualDeviceConfigSpec[] deviceConfigSpec = null;
				// The counts above make the length exactly equal to disks + NICs + controllers +
				// CD-ROMs, so the four copy loops below fill every slot in that order.
				deviceConfigSpec = new VirtualDeviceConfigSpec[cd_num];

                logger.Debug(_func_, "Device Config Spec Details");

                
				// Disks occupy slots 0 to datadiskIndex - 1; each later group starts at
				// ndeviceIndex.
				for (int i = 0; i < datadiskIndex; i++)
				{
                    VirtualDisk newDisk = (VirtualDisk)virtualdiskspec[i].device;
                    logger.Debug(_func_, "Hard Disk -> Device {0}", i);
                    logger.Debug(_func_, "     Size: {0} KB", newDisk.capacityInKB);
                    logger.Debug(_func_, "     UnitNumber: {0} ", newDisk.unitNumber);
                    logger.Debug(_func_, "     Controller Key: {0} ", newDisk.controllerKey);
					deviceConfigSpec[i] = virtualdiskspec[i];
                }
				int ndeviceIndex = datadiskIndex;

                for (int i = 0; i < virtualNicSpecList.Count; i++)
                {
                    logger.Debug(_func_, "NIC -> Device {0}", ndeviceIndex + i);
                    deviceConfigSpec[ndeviceIndex + i] = virtualNicSpecList[i];
                }
                // Advancing the offset after each group keeps the groups from overlapping; the
                // CD-ROMs end at the last slot.
                ndeviceIndex += virtualNicSpecList.Count;
                
                for (int i = 0; i < controllervirtualdiskspec.Length; i++)
                {
                    VirtualController newCtrl = (VirtualController)controllervirtualdiskspec[i].device;
                    logger.Debug(_func_, "Disk Controller -> Device {0}", ndeviceIndex + i);
                    logger.Debug(_func_, "     Type -> {0}", newCtrl.GetType().Name);
                    logger.Debug(_func_, "     Controller Key -> {0}", newCtrl.key);
                    deviceConfigSpec[ndeviceIndex + i] = controllervirtualdiskspec[i];
                }
				ndeviceIndex += controllervirtualdiskspec.Length;

				for (int i = 0; i < cdromIndex; i++)
                {
                    VirtualCdrom newCdrom = (VirtualCdrom)cdromvirtualdiskspec[i].device;
                    logger.Debug(_func_, "CDROM -> Device {0}", ndeviceIndex + i);
                    logger.Debug(_func_, "     UnitNumber: {0} ", newCdrom.unitNumber);
                    logger.Debug(_func_, "     Controller Key: {0} ", newCdrom.controllerKey);

                    if (newCdrom.backing is VirtualCdromIsoBackingInfo)
                    {
                        VirtualCdromIsoBackingInfo iso = (VirtualCdromIsoBackingInfo)newCdrom.backing;
                        logger.Debug(_func_, "    ISO Path {0}", iso.fileName);

                    }

                    deviceConfigSpec[ndeviceIndex + i] = cdromvirtualdiskspec[i];
                }
				ndeviceIndex += cdromIndex;

				vmConfigSpec.deviceChange = deviceConfigSpec;

                // Each key/value pair is copied in order into extraConfig; a null or empty list
                // leaves extraConfig unset.
                if (vm.optionValues != null && vm.optionValues.Count > 0)
                {
                    OptionValue[] opvalue = new OptionValue[vm.optionValues.Count];
                    for (int i = 0; i < vm.optionValues.Count; i++)
                    {
                        opvalue[i] = new OptionValue();
                        opvalue[i].key = vm.optionValues[i].key;
                        logger.Debug(_func_, "ExtraConfig key [{0}] = {1}", i, opvalue[i].key);
                        opvalue[i].value = vm.optionValues[i].value;
                    }
                    vmConfigSpec.extraConfig = opvalue;
                }

 				// The folder, pool and resource references all come from
 				// FindCreateVirtualMachineObjects earlier in this method.
 				taskMoRef = _mconnection.Service.CreateVM_Task( vmFolderMor, vmConfigSpec, vmPoolMor, resourcepool);

				// Blocks until the task ends, and fills createdVMTaskResult with the result
				// reference used below.
				string status = vmUtils.WaitForTask(taskMoRef, ref createdVMTaskResult);

				if (status.Equals("success"))
				{
                    VirtualMachineConfigInfo config_info = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(createdVMTaskResult, "config");
					returnStatus = 1;

                    // The UUID is chosen from the instance and BIOS UUIDs, stored on the caller's
                    // object, and used as the cache key on the next line.
                    vm.strUuid = vmUtils.GetInstanceOrBiosUuid(config_info.instanceUuid, config_info.uuid);

                    logger.Debug(_func_, "Creation of VM Successful -> VM GUID {0}", vm.strUuid );

                    vmUtils.CacheVMMoref(createdVMTaskResult, vm.strUuid);
                }
				else
				{
                    // The task's status text becomes the error reported to callers.
                    logger.Error(_func_, "CreateVM_Task failed! {0}", status);
                    m_lastErrorString = status;
				}
			}
			catch (Exception e)
			{
                // Any exception thrown after the early checks, including from the service calls,
                // ends here; the method then returns 0 with the message in m_lastErrorString.
                logger.Error(_func_, "CreateVM_Task exception! {0}", e.ToString());
                m_lastErrorString = e.Message;
			}

			return returnStatus;
		}

        /// <summary>
        /// Adds one SCSI controller on the lowest free bus from 0 to 3. It returns true only when
        /// the reconfigure task reports "success".
        /// </summary>
        public bool AddScsiControllerToVM(ManagedObjectReference VMMoref )
        {
            string _func_ = "AddScsiControllerToVM";

            ManagedObjectReference returnMoref = null;

            // Only buses 0 to 3 are tracked; a controller on a higher bus is not marked here.
            bool[] scsibusPresent = new bool[4];

            m_lastErrorString = "";

            try
            {

                VirtualSCSIController freeController = null;
                VirtualMachineConfigInfo config_info = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(VMMoref, "config");

                foreach (VirtualDevice device in config_info.hardware.device)
                {
                    if( device is VirtualSCSIController)
                    {
                        VirtualSCSIController scsiController = device as VirtualSCSIController;
                        if (scsiController.busNumber < scsibusPresent.Length)
                            scsibusPresent[scsiController.busNumber] = true;

                        // The type of the existing controller with the lowest bus is reused for
                        // the new controller, and the bus, key and sharing are set below.
                        if (freeController == null || freeController.busNumber > scsiController.busNumber)
                            freeController = scsiController;
                    }
                }

                // Only the type is taken from the existing controller: a fresh instance of that
                // class is created and filled in below.
                if (freeController != null)
                    freeController = (VirtualSCSIController)Activator.CreateInstance(freeController.GetType());

                if (freeController == null)
                {
                    // With no SCSI controller on the VM, the type comes from the recommendation
                    // for the VM's guest ID on its host.
                    List<SGuestOSInfoLib> guestInfoList = vmUtils.GetAllGuestOS(vmUtils.GetHostNameFromHostMoref(vmUtils.GetHostMorefFromVMMoref(VMMoref)));

                    if( guestInfoList != null)
                    {
                        foreach(SGuestOSInfoLib guestInfo in guestInfoList )
                        {
                            if (guestInfo.guestID == config_info.guestId)
                            {
                                freeController = vmUtils.CreateVMScsiCardByType(guestInfo.recommendedSCSIController);
                                break;
                            }
                        }
                    }

                    // When the guest OS list is null or has no match, an LSI Logic controller is
                    // used.
                    if (freeController == null)
                        freeController = new VirtualLsiLogicController();                    
                }


                // The first unmarked bus wins; for example, with buses 0 and 1 in use, freebus is
                // 2.
                int freebus = -1;
                for (int i = 0; i < scsibusPresent.Length; i++)
                {
                    if (!scsibusPresent[i])
                    {
                        freebus = i;
                        break;
                    }
                }

                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                VirtualDeviceConfigSpec[] deviceConfigSpec = new VirtualDeviceConfigSpec[1];
                deviceConfigSpec[0] = new VirtualDeviceConfigSpec();

                vmConfigSpec.deviceChange = deviceConfigSpec;

                freeController.busNumber = freebus;
                // Bus 2 gives key -1002. A negative key marks the controller as a new device in
                // this reconfigure request.
                freeController.key = -(1000 + freebus);
                freeController.sharedBus = VirtualSCSISharing.noSharing;

                deviceConfigSpec[0].operation = VirtualDeviceConfigSpecOperation.add;
                deviceConfigSpec[0].operationSpecified = true;
                deviceConfigSpec[0].device = freeController;

                // The spec holds just this one add operation; WaitForTask returns the final status
                // string.
                returnMoref = _mconnection.Service.ReconfigVM_Task(VMMoref, vmConfigSpec);
                string status = vmUtils.WaitForTask(returnMoref);

                if (status.Equals("success"))
                {
                    return true;
                } else
                {
                    logger.Error(_func_, "Failed to reconfigure VM {0} to add scsi controller - {1}", VMMoref.Value, status);
                    m_lastErrorString = status;
                }
            }
            catch (Exception e)
            {
                logger.Error(_func_, "Exception while reconfiguring VM {0} {1}", VMMoref.Value, e.ToString());
                m_lastErrorString = e.Message;
            }


            return false;
        }

        /*
         * Find a free controller for a new disk we are adding to the VM 
         * This makes sure we the controllerKeys and unitNumer available within VM to attach an additional disk to
         */
        private bool FindScsiControllerForDisk(ManagedObjectReference VMMoref, out int controllerKey, out int unitNumber)
        {
            // Tracks up to six controllers, each with units 0 to 15. ctrlkeys[i] is the device key
            // for row i of the unit map.
            bool[,] ctrlUnitMap = new bool[6, 16];
            int[] ctrlkeys = new int[6];
            int numFoundControllers = 0;
            List<int> ideControllerKeyList = new List<int>();

            controllerKey = -1;
            unitNumber = -1;

            try
            {
                VirtualMachineConfigInfo config_info = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(VMMoref, "config");

                foreach (VirtualDevice device in config_info.hardware.device)
                {
                    int nctrlKey = -1, nUnitNumber = -1;
                    if (device is VirtualSCSIController)
                    {
                        VirtualSCSIController scsiController = (VirtualSCSIController)device;
                        nctrlKey = device.key;
                        // A SCSI controller uses one unit on its own bus, so that unit is marked
                        // busy under its own key.
                        nUnitNumber = scsiController.scsiCtlrUnitNumber;
                    }
                    else if (device is VirtualIDEController)
                    {
                        // IDE controller keys are collected so the scan below can skip them. This
                        // works whatever order devices come in, because the scan runs only after
                        // the whole list has been read.
                        ideControllerKeyList.Add(device.key);
                        continue;
                    }
                    else if (device is VirtualDisk || device is VirtualSCSIPassthrough || device is VirtualCdrom)
                    {
                        // Disks, passthrough devices and CD-ROMs mark the unit they use on their
                        // parent controller, which also registers that controller's key.
                        nctrlKey = device.controllerKey;
                        nUnitNumber = device.unitNumber;
                    } else
                    {
                        continue;
                    }

                    if (nctrlKey == -1)
                        continue;

                    int ctrlidx = -1;
                    // Linear search of the known keys; a device whose controller has not been seen
                    // yet gets the next free row below.
                    for (int i = 0; i < ctrlkeys.Length; i++)
                    {
                        if (ctrlkeys[i] == nctrlKey)
                            ctrlidx = i;
                    }

                    if (ctrlidx == -1)
                    {
                        // A seventh distinct key, or a unit number above 15, goes past the arrays
                        // and throws; the catch below then ends collection and the scan uses what
                        // was gathered.
                        ctrlidx = numFoundControllers++;
                        ctrlkeys[ctrlidx] = nctrlKey;
                    }

                    // A device with no unit number still registers its controller but marks no
                    // unit as busy.
                    if (nUnitNumber == -1)
                        continue;

                    ctrlUnitMap[ctrlidx, nUnitNumber] = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console; the search still runs on whatever the
                // map holds.
                Console.WriteLine("Exception - {0}", ex.ToString());
            }
            int maxControllerFound = 0;
            for (int i = 0; i < ctrlkeys.Length; i++)
            {
                // A zero key marks a row that was never filled.
                if (ctrlkeys[i] == 0)
                    continue;

                // Rows registered through IDE-attached devices are skipped, so only non-IDE
                // controllers are offered.
                if (ideControllerKeyList.Contains(ctrlkeys[i]))
                    continue;

                // Returns the first free unit on the first usable controller. For example, if a
                // SCSI controller uses unit 7 and disks use units 0 and 1, it returns that
                // controller's key with unit 2.
                for (int j=0; j <= ctrlUnitMap.GetUpperBound(1); j++)
                {
                    if (!ctrlUnitMap[i,j])
                    {
                        controllerKey = ctrlkeys[i];
                        unitNumber = j;
                        return true;
                    }
                } 

                if (ctrlkeys[i] > maxControllerFound)
                    maxControllerFound = ctrlkeys[i];
            }


            // No free unit on any tracked controller; both out values stay -1.
            return false;
        }
	}
}
