// Stand-in for VMware's vSphere SDK client (outside code that no registry serves): the SOAP client
// VimService with the methods that the library calls, sent as document/literal to urn:vim25.
using System;
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Vim25Api
{
    [WebServiceBinding(Name = "VimBinding", Namespace = "urn:vim25")]
    [XmlInclude(typeof(AboutInfo))]
    [XmlInclude(typeof(AlarmState))]
    [XmlInclude(typeof(AlreadyExists))]
    [XmlInclude(typeof(AuthorizationRole))]
    [XmlInclude(typeof(BaseConfigInfo))]
    [XmlInclude(typeof(CannotAccessFile))]
    [XmlInclude(typeof(CannotCreateFile))]
    [XmlInclude(typeof(ClusterIoFilterInfo))]
    [XmlInclude(typeof(ConfigTarget))]
    [XmlInclude(typeof(CustomFieldDef))]
    [XmlInclude(typeof(CustomFieldStringValue))]
    [XmlInclude(typeof(CustomFieldValue))]
    [XmlInclude(typeof(CustomizationAdapterMapping))]
    [XmlInclude(typeof(CustomizationDhcpIpGenerator))]
    [XmlInclude(typeof(CustomizationFault))]
    [XmlInclude(typeof(CustomizationGlobalIPSettings))]
    [XmlInclude(typeof(CustomizationGuiRunOnce))]
    [XmlInclude(typeof(CustomizationGuiUnattended))]
    [XmlInclude(typeof(CustomizationIPSettings))]
    [XmlInclude(typeof(CustomizationIdentification))]
    [XmlInclude(typeof(CustomizationIdentitySettings))]
    [XmlInclude(typeof(CustomizationIpGenerator))]
    [XmlInclude(typeof(CustomizationLicenseFilePrintData))]
    [XmlInclude(typeof(CustomizationLinuxPrep))]
    [XmlInclude(typeof(CustomizationName))]
    [XmlInclude(typeof(CustomizationOptions))]
    [XmlInclude(typeof(CustomizationPassword))]
    [XmlInclude(typeof(CustomizationPending))]
    [XmlInclude(typeof(CustomizationSpec))]
    [XmlInclude(typeof(CustomizationSpecInfo))]
    [XmlInclude(typeof(CustomizationSysprep))]
    [XmlInclude(typeof(CustomizationUserData))]
    [XmlInclude(typeof(CustomizationVirtualMachineName))]
    [XmlInclude(typeof(CustomizationWinOptions))]
    [XmlInclude(typeof(DVPortgroupConfigInfo))]
    [XmlInclude(typeof(DatacenterCreatedEvent))]
    [XmlInclude(typeof(DatacenterEvent))]
    [XmlInclude(typeof(DatastoreHostMount))]
    [XmlInclude(typeof(DatastoreInfo))]
    [XmlInclude(typeof(DatastoreSummary))]
    [XmlInclude(typeof(Description))]
    [XmlInclude(typeof(DiagnosticManagerBundleInfo))]
    [XmlInclude(typeof(DiskChangeExtent))]
    [XmlInclude(typeof(DiskChangeInfo))]
    [XmlInclude(typeof(DistributedVirtualSwitchPortConnection))]
    [XmlInclude(typeof(DuplicateName))]
    [XmlInclude(typeof(DynamicProperty))]
    [XmlInclude(typeof(ElementDescription))]
    [XmlInclude(typeof(Event))]
    [XmlInclude(typeof(EventFilterSpec))]
    [XmlInclude(typeof(EventFilterSpecByEntity))]
    [XmlInclude(typeof(ExtManagedEntityInfo))]
    [XmlInclude(typeof(Extension))]
    [XmlInclude(typeof(ExtensionClientInfo))]
    [XmlInclude(typeof(ExtensionServerInfo))]
    [XmlInclude(typeof(FaultToleranceConfigInfo))]
    [XmlInclude(typeof(FileAlreadyExists))]
    [XmlInclude(typeof(FileFault))]
    [XmlInclude(typeof(FileInfo))]
    [XmlInclude(typeof(FileLocked))]
    [XmlInclude(typeof(FileNotFound))]
    [XmlInclude(typeof(FileQueryFlags))]
    [XmlInclude(typeof(FileTransferInformation))]
    [XmlInclude(typeof(FolderFileInfo))]
    [XmlInclude(typeof(GenericVmConfigFault))]
    [XmlInclude(typeof(GuestAuthentication))]
    [XmlInclude(typeof(GuestDiskInfo))]
    [XmlInclude(typeof(GuestFileAttributes))]
    [XmlInclude(typeof(GuestFileInfo))]
    [XmlInclude(typeof(GuestInfo))]
    [XmlInclude(typeof(GuestListFileInfo))]
    [XmlInclude(typeof(GuestNicInfo))]
    [XmlInclude(typeof(GuestOperationsFault))]
    [XmlInclude(typeof(GuestOperationsUnavailable))]
    [XmlInclude(typeof(GuestOsDescriptor))]
    [XmlInclude(typeof(GuestPermissionDenied))]
    [XmlInclude(typeof(GuestPosixFileAttributes))]
    [XmlInclude(typeof(GuestProcessInfo))]
    [XmlInclude(typeof(GuestProcessNotFound))]
    [XmlInclude(typeof(GuestProgramSpec))]
    [XmlInclude(typeof(GuestWindowsFileAttributes))]
    [XmlInclude(typeof(HostBlockAdapterTargetTransport))]
    [XmlInclude(typeof(HostBlockHba))]
    [XmlInclude(typeof(HostConfigFault))]
    [XmlInclude(typeof(HostConfigInfo))]
    [XmlInclude(typeof(HostConfigManager))]
    [XmlInclude(typeof(HostConfigSummary))]
    [XmlInclude(typeof(HostConnectedEvent))]
    [XmlInclude(typeof(HostDatastoreBrowserSearchResults))]
    [XmlInclude(typeof(HostDatastoreBrowserSearchSpec))]
    [XmlInclude(typeof(HostDevice))]
    [XmlInclude(typeof(HostDisconnectedEvent))]
    [XmlInclude(typeof(HostEvent))]
    [XmlInclude(typeof(HostFibreChannelHba))]
    [XmlInclude(typeof(HostFibreChannelTargetTransport))]
    [XmlInclude(typeof(HostFileSystemVolume))]
    [XmlInclude(typeof(HostHardwareSummary))]
    [XmlInclude(typeof(HostHostBusAdapter))]
    [XmlInclude(typeof(HostInternetScsiHba))]
    [XmlInclude(typeof(HostInternetScsiHbaStaticTarget))]
    [XmlInclude(typeof(HostInternetScsiTargetTransport))]
    [XmlInclude(typeof(HostIpConfig))]
    [XmlInclude(typeof(HostIpConfigIpV6Address))]
    [XmlInclude(typeof(HostIpConfigIpV6AddressConfiguration))]
    [XmlInclude(typeof(HostListSummary))]
    [XmlInclude(typeof(HostListSummaryQuickStats))]
    [XmlInclude(typeof(HostMountInfo))]
    [XmlInclude(typeof(HostMultipathInfo))]
    [XmlInclude(typeof(HostMultipathInfoFixedLogicalUnitPolicy))]
    [XmlInclude(typeof(HostMultipathInfoLogicalUnit))]
    [XmlInclude(typeof(HostMultipathInfoLogicalUnitPolicy))]
    [XmlInclude(typeof(HostMultipathInfoLogicalUnitStorageArrayTypePolicy))]
    [XmlInclude(typeof(HostMultipathInfoPath))]
    [XmlInclude(typeof(HostNasVolume))]
    [XmlInclude(typeof(HostNasVolumeSpec))]
    [XmlInclude(typeof(HostNetworkInfo))]
    [XmlInclude(typeof(HostNetworkPolicy))]
    [XmlInclude(typeof(HostParallelScsiHba))]
    [XmlInclude(typeof(HostParallelScsiTargetTransport))]
    [XmlInclude(typeof(HostPortGroupSpec))]
    [XmlInclude(typeof(HostRemovedEvent))]
    [XmlInclude(typeof(HostRuntimeInfo))]
    [XmlInclude(typeof(HostScsiDisk))]
    [XmlInclude(typeof(HostScsiDiskPartition))]
    [XmlInclude(typeof(HostScsiTopology))]
    [XmlInclude(typeof(HostScsiTopologyInterface))]
    [XmlInclude(typeof(HostScsiTopologyLun))]
    [XmlInclude(typeof(HostScsiTopologyTarget))]
    [XmlInclude(typeof(HostStorageDeviceInfo))]
    [XmlInclude(typeof(HostTargetTransport))]
    [XmlInclude(typeof(HostUnresolvedVmfsExtent))]
    [XmlInclude(typeof(HostUnresolvedVmfsResolutionResult))]
    [XmlInclude(typeof(HostUnresolvedVmfsResolutionSpec))]
    [XmlInclude(typeof(HostUnresolvedVmfsVolume))]
    [XmlInclude(typeof(HostUnresolvedVmfsVolumeResolveStatus))]
    [XmlInclude(typeof(HostVirtualNic))]
    [XmlInclude(typeof(HostVirtualNicSpec))]
    [XmlInclude(typeof(HostVirtualSwitchSpec))]
    [XmlInclude(typeof(HostVmfsVolume))]
    [XmlInclude(typeof(HttpNfcLeaseDeviceUrl))]
    [XmlInclude(typeof(HttpNfcLeaseInfo))]
    [XmlInclude(typeof(ID))]
    [XmlInclude(typeof(ImportSpec))]
    [XmlInclude(typeof(InvalidArgument))]
    [XmlInclude(typeof(InvalidCollectorVersion))]
    [XmlInclude(typeof(InvalidController))]
    [XmlInclude(typeof(InvalidDatastore))]
    [XmlInclude(typeof(InvalidDatastorePath))]
    [XmlInclude(typeof(InvalidDeviceBacking))]
    [XmlInclude(typeof(InvalidDeviceSpec))]
    [XmlInclude(typeof(InvalidFolder))]
    [XmlInclude(typeof(InvalidGuestLogin))]
    [XmlInclude(typeof(InvalidLogin))]
    [XmlInclude(typeof(InvalidName))]
    [XmlInclude(typeof(InvalidPowerState))]
    [XmlInclude(typeof(InvalidRequest))]
    [XmlInclude(typeof(InvalidState))]
    [XmlInclude(typeof(InvalidType))]
    [XmlInclude(typeof(InvalidVmConfig))]
    [XmlInclude(typeof(IoFilterHostIssue))]
    [XmlInclude(typeof(IoFilterInfo))]
    [XmlInclude(typeof(IoFilterQueryIssueResult))]
    [XmlInclude(typeof(KeyValue))]
    [XmlInclude(typeof(LocalDatastoreInfo))]
    [XmlInclude(typeof(LocalizableMessage))]
    [XmlInclude(typeof(LocalizedMethodFault))]
    [XmlInclude(typeof(ManagedByInfo))]
    [XmlInclude(typeof(ManagedObjectNotFound))]
    [XmlInclude(typeof(ManagedObjectReference))]
    [XmlInclude(typeof(MethodFault))]
    [XmlInclude(typeof(MethodNotFound))]
    [XmlInclude(typeof(MissingProperty))]
    [XmlInclude(typeof(NamePasswordAuthentication))]
    [XmlInclude(typeof(NasDatastoreInfo))]
    [XmlInclude(typeof(NetworkSummary))]
    [XmlInclude(typeof(NicSettingMismatch))]
    [XmlInclude(typeof(NoDiskFound))]
    [XmlInclude(typeof(NoPermission))]
    [XmlInclude(typeof(NotFound))]
    [XmlInclude(typeof(NotImplemented))]
    [XmlInclude(typeof(NotSupported))]
    [XmlInclude(typeof(ObjectContent))]
    [XmlInclude(typeof(ObjectSpec))]
    [XmlInclude(typeof(ObjectUpdate))]
    [XmlInclude(typeof(OpaqueNetworkSummary))]
    [XmlInclude(typeof(OptionValue))]
    [XmlInclude(typeof(OvfCreateImportSpecParams))]
    [XmlInclude(typeof(OvfCreateImportSpecResult))]
    [XmlInclude(typeof(OvfFileItem))]
    [XmlInclude(typeof(OvfManagerCommonParams))]
    [XmlInclude(typeof(OvfNetworkInfo))]
    [XmlInclude(typeof(OvfNetworkMapping))]
    [XmlInclude(typeof(OvfParseDescriptorParams))]
    [XmlInclude(typeof(OvfParseDescriptorResult))]
    [XmlInclude(typeof(ParaVirtualSCSIController))]
    [XmlInclude(typeof(PerfCompositeMetric))]
    [XmlInclude(typeof(PerfCounterInfo))]
    [XmlInclude(typeof(PerfEntityMetric))]
    [XmlInclude(typeof(PerfEntityMetricBase))]
    [XmlInclude(typeof(PerfInterval))]
    [XmlInclude(typeof(PerfMetricId))]
    [XmlInclude(typeof(PerfMetricIntSeries))]
    [XmlInclude(typeof(PerfMetricSeries))]
    [XmlInclude(typeof(PerfProviderSummary))]
    [XmlInclude(typeof(PerfQuerySpec))]
    [XmlInclude(typeof(PerfSampleInfo))]
    [XmlInclude(typeof(Permission))]
    [XmlInclude(typeof(PhysicalNic))]
    [XmlInclude(typeof(PhysicalNicLinkInfo))]
    [XmlInclude(typeof(PrivilegePolicyDef))]
    [XmlInclude(typeof(PropertyChange))]
    [XmlInclude(typeof(PropertyFilterSpec))]
    [XmlInclude(typeof(PropertyFilterUpdate))]
    [XmlInclude(typeof(PropertySpec))]
    [XmlInclude(typeof(RequestCanceled))]
    [XmlInclude(typeof(ResourceAllocationInfo))]
    [XmlInclude(typeof(ResourceConfigSpec))]
    [XmlInclude(typeof(ResourceInUse))]
    [XmlInclude(typeof(RuntimeFault))]
    [XmlInclude(typeof(ScsiLun))]
    [XmlInclude(typeof(ScsiLunDurableName))]
    [XmlInclude(typeof(SecurityError))]
    [XmlInclude(typeof(SelectionSpec))]
    [XmlInclude(typeof(ServiceContent))]
    [XmlInclude(typeof(SessionEvent))]
    [XmlInclude(typeof(SessionManagerGenericServiceTicket))]
    [XmlInclude(typeof(SessionManagerHttpServiceRequestSpec))]
    [XmlInclude(typeof(SessionManagerServiceRequestSpec))]
    [XmlInclude(typeof(SharesInfo))]
    [XmlInclude(typeof(SystemError))]
    [XmlInclude(typeof(Tag))]
    [XmlInclude(typeof(TaskFilterSpec))]
    [XmlInclude(typeof(TaskFilterSpecByEntity))]
    [XmlInclude(typeof(TaskInProgress))]
    [XmlInclude(typeof(TaskInfo))]
    [XmlInclude(typeof(ToolsConfigInfo))]
    [XmlInclude(typeof(TraversalSpec))]
    [XmlInclude(typeof(UpdateSet))]
    [XmlInclude(typeof(UserLoginSessionEvent))]
    [XmlInclude(typeof(UserLogoutSessionEvent))]
    [XmlInclude(typeof(UserSession))]
    [XmlInclude(typeof(VAppPropertyInfo))]
    [XmlInclude(typeof(VStorageObject))]
    [XmlInclude(typeof(VStorageObjectConfigInfo))]
    [XmlInclude(typeof(VimFault))]
    [XmlInclude(typeof(VirtualAHCIController))]
    [XmlInclude(typeof(VirtualBusLogicController))]
    [XmlInclude(typeof(VirtualCdrom))]
    [XmlInclude(typeof(VirtualCdromAtapiBackingInfo))]
    [XmlInclude(typeof(VirtualCdromIsoBackingInfo))]
    [XmlInclude(typeof(VirtualCdromRemoteAtapiBackingInfo))]
    [XmlInclude(typeof(VirtualCdromRemotePassthroughBackingInfo))]
    [XmlInclude(typeof(VirtualController))]
    [XmlInclude(typeof(VirtualDevice))]
    [XmlInclude(typeof(VirtualDeviceBackingInfo))]
    [XmlInclude(typeof(VirtualDeviceBusSlotInfo))]
    [XmlInclude(typeof(VirtualDeviceConfigSpec))]
    [XmlInclude(typeof(VirtualDeviceConnectInfo))]
    [XmlInclude(typeof(VirtualDeviceDeviceBackingInfo))]
    [XmlInclude(typeof(VirtualDeviceFileBackingInfo))]
    [XmlInclude(typeof(VirtualDevicePciBusSlotInfo))]
    [XmlInclude(typeof(VirtualDevicePipeBackingInfo))]
    [XmlInclude(typeof(VirtualDeviceRemoteDeviceBackingInfo))]
    [XmlInclude(typeof(VirtualDeviceURIBackingInfo))]
    [XmlInclude(typeof(VirtualDisk))]
    [XmlInclude(typeof(VirtualDiskFlatVer1BackingInfo))]
    [XmlInclude(typeof(VirtualDiskFlatVer2BackingInfo))]
    [XmlInclude(typeof(VirtualDiskId))]
    [XmlInclude(typeof(VirtualDiskRawDiskMappingVer1BackingInfo))]
    [XmlInclude(typeof(VirtualDiskSparseVer1BackingInfo))]
    [XmlInclude(typeof(VirtualDiskSparseVer2BackingInfo))]
    [XmlInclude(typeof(VirtualE1000))]
    [XmlInclude(typeof(VirtualE1000e))]
    [XmlInclude(typeof(VirtualEthernetCard))]
    [XmlInclude(typeof(VirtualEthernetCardDistributedVirtualPortBackingInfo))]
    [XmlInclude(typeof(VirtualEthernetCardLegacyNetworkBackingInfo))]
    [XmlInclude(typeof(VirtualEthernetCardNetworkBackingInfo))]
    [XmlInclude(typeof(VirtualEthernetCardOpaqueNetworkBackingInfo))]
    [XmlInclude(typeof(VirtualFloppy))]
    [XmlInclude(typeof(VirtualFloppyDeviceBackingInfo))]
    [XmlInclude(typeof(VirtualFloppyImageBackingInfo))]
    [XmlInclude(typeof(VirtualHardware))]
    [XmlInclude(typeof(VirtualHardwareOption))]
    [XmlInclude(typeof(VirtualIDEController))]
    [XmlInclude(typeof(VirtualKeyboard))]
    [XmlInclude(typeof(VirtualLsiLogicController))]
    [XmlInclude(typeof(VirtualLsiLogicSASController))]
    [XmlInclude(typeof(VirtualMachineBootOptions))]
    [XmlInclude(typeof(VirtualMachineBootOptionsBootableCdromDevice))]
    [XmlInclude(typeof(VirtualMachineBootOptionsBootableDevice))]
    [XmlInclude(typeof(VirtualMachineBootOptionsBootableDiskDevice))]
    [XmlInclude(typeof(VirtualMachineCloneSpec))]
    [XmlInclude(typeof(VirtualMachineConfigInfo))]
    [XmlInclude(typeof(VirtualMachineConfigInfoDatastoreUrlPair))]
    [XmlInclude(typeof(VirtualMachineConfigOption))]
    [XmlInclude(typeof(VirtualMachineConfigSpec))]
    [XmlInclude(typeof(VirtualMachineConfigSummary))]
    [XmlInclude(typeof(VirtualMachineDefinedProfileSpec))]
    [XmlInclude(typeof(VirtualMachineEmptyProfileSpec))]
    [XmlInclude(typeof(VirtualMachineFileInfo))]
    [XmlInclude(typeof(VirtualMachineFileLayout))]
    [XmlInclude(typeof(VirtualMachineFileLayoutDiskLayout))]
    [XmlInclude(typeof(VirtualMachineFileLayoutEx))]
    [XmlInclude(typeof(VirtualMachineFileLayoutExDiskLayout))]
    [XmlInclude(typeof(VirtualMachineFileLayoutExDiskUnit))]
    [XmlInclude(typeof(VirtualMachineFileLayoutExFileInfo))]
    [XmlInclude(typeof(VirtualMachineFileLayoutSnapshotLayout))]
    [XmlInclude(typeof(VirtualMachineGuestSummary))]
    [XmlInclude(typeof(VirtualMachineImportSpec))]
    [XmlInclude(typeof(VirtualMachineNetworkInfo))]
    [XmlInclude(typeof(VirtualMachineProfileSpec))]
    [XmlInclude(typeof(VirtualMachineRelocateSpec))]
    [XmlInclude(typeof(VirtualMachineRelocateSpecDiskLocator))]
    [XmlInclude(typeof(VirtualMachineRuntimeInfo))]
    [XmlInclude(typeof(VirtualMachineSnapshotInfo))]
    [XmlInclude(typeof(VirtualMachineSnapshotTree))]
    [XmlInclude(typeof(VirtualMachineStorageSummary))]
    [XmlInclude(typeof(VirtualMachineSummary))]
    [XmlInclude(typeof(VirtualMachineTargetInfo))]
    [XmlInclude(typeof(VirtualMachineVMCIDevice))]
    [XmlInclude(typeof(VirtualMachineVideoCard))]
    [XmlInclude(typeof(VirtualNVMEController))]
    [XmlInclude(typeof(VirtualPCIController))]
    [XmlInclude(typeof(VirtualPCNet32))]
    [XmlInclude(typeof(VirtualPS2Controller))]
    [XmlInclude(typeof(VirtualPointingDevice))]
    [XmlInclude(typeof(VirtualPointingDeviceDeviceBackingInfo))]
    [XmlInclude(typeof(VirtualSATAController))]
    [XmlInclude(typeof(VirtualSCSIController))]
    [XmlInclude(typeof(VirtualSCSIPassthrough))]
    [XmlInclude(typeof(VirtualSIOController))]
    [XmlInclude(typeof(VirtualSerialPort))]
    [XmlInclude(typeof(VirtualUSBController))]
    [XmlInclude(typeof(VirtualUSBXHCIController))]
    [XmlInclude(typeof(VirtualVmxnet))]
    [XmlInclude(typeof(VirtualVmxnet2))]
    [XmlInclude(typeof(VirtualVmxnet3))]
    [XmlInclude(typeof(VmBeingClonedEvent))]
    [XmlInclude(typeof(VmBeingCreatedEvent))]
    [XmlInclude(typeof(VmCloneEvent))]
    [XmlInclude(typeof(VmClonedEvent))]
    [XmlInclude(typeof(VmConfigFault))]
    [XmlInclude(typeof(VmConfigInfo))]
    [XmlInclude(typeof(VmConnectedEvent))]
    [XmlInclude(typeof(VmCreatedEvent))]
    [XmlInclude(typeof(VmDisconnectedEvent))]
    [XmlInclude(typeof(VmEvent))]
    [XmlInclude(typeof(VmFaultToleranceIssue))]
    [XmlInclude(typeof(VmGuestShutdownEvent))]
    [XmlInclude(typeof(VmInstanceUuidAssignedEvent))]
    [XmlInclude(typeof(VmPoweredOffEvent))]
    [XmlInclude(typeof(VmPoweredOnEvent))]
    [XmlInclude(typeof(VmReconfiguredEvent))]
    [XmlInclude(typeof(VmRemovedEvent))]
    [XmlInclude(typeof(VmStartingEvent))]
    [XmlInclude(typeof(VmStoppingEvent))]
    [XmlInclude(typeof(VmSuspendedEvent))]
    [XmlInclude(typeof(VmSuspendingEvent))]
    [XmlInclude(typeof(VmUuidAssignedEvent))]
    [XmlInclude(typeof(VmfsDatastoreInfo))]
    [XmlInclude(typeof(VsanHostConfigInfo))]
    [XmlInclude(typeof(VsanHostFaultDomainInfo))]
    [XmlInclude(typeof(VslmCreateSpec))]
    [XmlInclude(typeof(VslmCreateSpecBackingSpec))]
    [XmlInclude(typeof(VslmCreateSpecDiskFileBackingSpec))]
    [XmlInclude(typeof(WaitOptions))]
    [XmlInclude(typeof(AlarmState[]))]
    [XmlInclude(typeof(AuthorizationRole[]))]
    [XmlInclude(typeof(CustomFieldDef[]))]
    [XmlInclude(typeof(CustomFieldValue[]))]
    [XmlInclude(typeof(CustomizationSpecInfo[]))]
    [XmlInclude(typeof(DatastoreHostMount[]))]
    [XmlInclude(typeof(DiagnosticManagerBundleInfo[]))]
    [XmlInclude(typeof(Event[]))]
    [XmlInclude(typeof(HostDatastoreBrowserSearchResults[]))]
    [XmlInclude(typeof(HostHostBusAdapter[]))]
    [XmlInclude(typeof(HostUnresolvedVmfsResolutionResult[]))]
    [XmlInclude(typeof(ManagedObjectReference[]))]
    [XmlInclude(typeof(OptionValue[]))]
    [XmlInclude(typeof(PerfCounterInfo[]))]
    [XmlInclude(typeof(PerfInterval[]))]
    [XmlInclude(typeof(Permission[]))]
    [XmlInclude(typeof(ScsiLun[]))]
    [XmlInclude(typeof(Tag[]))]
    [XmlInclude(typeof(string[]))]
    public partial class VimService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DeleteScsiLunState(ManagedObjectReference _this, string lunCanonicalName)
        {
            Invoke("DeleteScsiLunState", new object[] { _this, lunCanonicalName });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UnmountVmfsVolume(ManagedObjectReference _this, string vmfsUuid)
        {
            Invoke("UnmountVmfsVolume", new object[] { _this, vmfsUuid });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference UnmountVmfsVolumeEx_Task(ManagedObjectReference _this, [XmlElement("vmfsUuid")] string[] vmfsUuid)
        {
            object[] results = Invoke("UnmountVmfsVolumeEx_Task", new object[] { _this, vmfsUuid });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DetachScsiLun(ManagedObjectReference _this, string lunUuid)
        {
            Invoke("DetachScsiLun", new object[] { _this, lunUuid });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference DetachScsiLunEx_Task(ManagedObjectReference _this, [XmlElement("lunUuid")] string[] lunUuid)
        {
            object[] results = Invoke("DetachScsiLunEx_Task", new object[] { _this, lunUuid });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AttachScsiLun(ManagedObjectReference _this, string lunUuid)
        {
            Invoke("AttachScsiLun", new object[] { _this, lunUuid });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference AttachScsiLunEx_Task(ManagedObjectReference _this, [XmlElement("lunUuid")] string[] lunUuid)
        {
            object[] results = Invoke("AttachScsiLunEx_Task", new object[] { _this, lunUuid });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, [XmlElement("specSet")] PropertyFilterSpec[] specSet)
        {
            object[] results = Invoke("RetrieveProperties", new object[] { _this, specSet });
            return (ObjectContent[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public HostUnresolvedVmfsVolume[] QueryUnresolvedVmfsVolumes(ManagedObjectReference _this)
        {
            object[] results = Invoke("QueryUnresolvedVmfsVolumes", new object[] { _this });
            return (HostUnresolvedVmfsVolume[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RefreshStorageSystem(ManagedObjectReference _this)
        {
            Invoke("RefreshStorageSystem", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public HostUnresolvedVmfsResolutionResult[] ResolveMultipleUnresolvedVmfsVolumes(ManagedObjectReference _this, [XmlElement("resolutionSpec")] HostUnresolvedVmfsResolutionSpec[] resolutionSpec)
        {
            object[] results = Invoke("ResolveMultipleUnresolvedVmfsVolumes", new object[] { _this, resolutionSpec });
            return (HostUnresolvedVmfsResolutionResult[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ResolveMultipleUnresolvedVmfsVolumesEx_Task(ManagedObjectReference _this, [XmlElement("resolutionSpec")] HostUnresolvedVmfsResolutionSpec[] resolutionSpec)
        {
            object[] results = Invoke("ResolveMultipleUnresolvedVmfsVolumesEx_Task", new object[] { _this, resolutionSpec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void MountVmfsVolume(ManagedObjectReference _this, string vmfsUuid)
        {
            Invoke("MountVmfsVolume", new object[] { _this, vmfsUuid });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference MountVmfsVolumeEx_Task(ManagedObjectReference _this, [XmlElement("vmfsUuid")] string[] vmfsUuid)
        {
            object[] results = Invoke("MountVmfsVolumeEx_Task", new object[] { _this, vmfsUuid });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UnregisterVM(ManagedObjectReference _this)
        {
            Invoke("UnregisterVM", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RemoveInternetScsiStaticTargets(ManagedObjectReference _this, string iScsiHbaDevice, [XmlElement("targets")] HostInternetScsiHbaStaticTarget[] targets)
        {
            Invoke("RemoveInternetScsiStaticTargets", new object[] { _this, iScsiHbaDevice, targets });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ResetCollector(ManagedObjectReference _this)
        {
            Invoke("ResetCollector", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public Event[] ReadPreviousEvents(ManagedObjectReference _this, int maxCount)
        {
            object[] results = Invoke("ReadPreviousEvents", new object[] { _this, maxCount });
            return (Event[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RewindCollector(ManagedObjectReference _this)
        {
            Invoke("RewindCollector", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public Event[] ReadNextEvents(ManagedObjectReference _this, int maxCount)
        {
            object[] results = Invoke("ReadNextEvents", new object[] { _this, maxCount });
            return (Event[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DestroyCollector(ManagedObjectReference _this)
        {
            Invoke("DestroyCollector", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateCollectorForEvents(ManagedObjectReference _this, EventFilterSpec filter)
        {
            object[] results = Invoke("CreateCollectorForEvents", new object[] { _this, filter });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public long StartProgramInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, GuestProgramSpec spec)
        {
            object[] results = Invoke("StartProgramInGuest", new object[] { _this, vm, auth, spec });
            return (long)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public GuestProcessInfo[] ListProcessesInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, [XmlElement("pids")] long[] pids)
        {
            object[] results = Invoke("ListProcessesInGuest", new object[] { _this, vm, auth, pids });
            return (GuestProcessInfo[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DeleteDirectoryInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string directoryPath, bool recursive)
        {
            Invoke("DeleteDirectoryInGuest", new object[] { _this, vm, auth, directoryPath, recursive });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public GuestListFileInfo ListFilesInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath, int index, [XmlIgnore] bool indexSpecified, int maxResults, [XmlIgnore] bool maxResultsSpecified, string matchPattern)
        {
            object[] results = Invoke("ListFilesInGuest", new object[] { _this, vm, auth, filePath, index, indexSpecified, maxResults, maxResultsSpecified, matchPattern });
            return (GuestListFileInfo)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void MakeDirectoryInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string directoryPath, bool createParentDirectories)
        {
            Invoke("MakeDirectoryInGuest", new object[] { _this, vm, auth, directoryPath, createParentDirectories });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DeleteFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath)
        {
            Invoke("DeleteFileInGuest", new object[] { _this, vm, auth, filePath });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public FileTransferInformation InitiateFileTransferFromGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath)
        {
            object[] results = Invoke("InitiateFileTransferFromGuest", new object[] { _this, vm, auth, guestFilePath });
            return (FileTransferInformation)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public string InitiateFileTransferToGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes, long fileSize, bool overwrite)
        {
            object[] results = Invoke("InitiateFileTransferToGuest", new object[] { _this, vm, auth, guestFilePath, fileAttributes, fileSize, overwrite });
            return (string)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ChangeFileAttributesInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes)
        {
            Invoke("ChangeFileAttributesInGuest", new object[] { _this, vm, auth, guestFilePath, fileAttributes });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public PerfMetricId[] QueryAvailablePerfMetric(ManagedObjectReference _this, ManagedObjectReference entity, DateTime beginTime, [XmlIgnore] bool beginTimeSpecified, DateTime endTime, [XmlIgnore] bool endTimeSpecified, int intervalId, [XmlIgnore] bool intervalIdSpecified)
        {
            object[] results = Invoke("QueryAvailablePerfMetric", new object[] { _this, entity, beginTime, beginTimeSpecified, endTime, endTimeSpecified, intervalId, intervalIdSpecified });
            return (PerfMetricId[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public PerfProviderSummary QueryPerfProviderSummary(ManagedObjectReference _this, ManagedObjectReference entity)
        {
            object[] results = Invoke("QueryPerfProviderSummary", new object[] { _this, entity });
            return (PerfProviderSummary)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public PerfCompositeMetric QueryPerfComposite(ManagedObjectReference _this, PerfQuerySpec querySpec)
        {
            object[] results = Invoke("QueryPerfComposite", new object[] { _this, querySpec });
            return (PerfCompositeMetric)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference _this, [XmlElement("querySpec")] PerfQuerySpec[] querySpec)
        {
            object[] results = Invoke("QueryPerf", new object[] { _this, querySpec });
            return (PerfEntityMetricBase[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference SearchDatastore_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            object[] results = Invoke("SearchDatastore_Task", new object[] { _this, datastorePath, searchSpec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            object[] results = Invoke("RetrieveServiceContent", new object[] { _this });
            return (ServiceContent)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            object[] results = Invoke("Login", new object[] { _this, userName, password, locale });
            return (UserSession)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Logout(ManagedObjectReference _this)
        {
            Invoke("Logout", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public DateTime CurrentTime(ManagedObjectReference _this)
        {
            object[] results = Invoke("CurrentTime", new object[] { _this });
            return (DateTime)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec)
        {
            object[] results = Invoke("ReconfigVM_Task", new object[] { _this, spec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public DateTime QueryDateTime(ManagedObjectReference _this)
        {
            object[] results = Invoke("QueryDateTime", new object[] { _this });
            return (DateTime)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public OvfParseDescriptorResult ParseDescriptor(ManagedObjectReference _this, string ovfDescriptor, OvfParseDescriptorParams pdp)
        {
            object[] results = Invoke("ParseDescriptor", new object[] { _this, ovfDescriptor, pdp });
            return (OvfParseDescriptorResult)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public VStorageObject RegisterDisk(ManagedObjectReference _this, string path, string name)
        {
            object[] results = Invoke("RegisterDisk", new object[] { _this, path, name });
            return (VStorageObject)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ID[] ListVStorageObject(ManagedObjectReference _this, ManagedObjectReference datastore)
        {
            object[] results = Invoke("ListVStorageObject", new object[] { _this, datastore });
            return (ID[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public VStorageObject RetrieveVStorageObject(ManagedObjectReference _this, ID id, ManagedObjectReference datastore)
        {
            object[] results = Invoke("RetrieveVStorageObject", new object[] { _this, id, datastore });
            return (VStorageObject)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference DeleteVStorageObject_Task(ManagedObjectReference _this, ID id, ManagedObjectReference datastore)
        {
            object[] results = Invoke("DeleteVStorageObject_Task", new object[] { _this, id, datastore });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateDisk_Task(ManagedObjectReference _this, VslmCreateSpec spec)
        {
            object[] results = Invoke("CreateDisk_Task", new object[] { _this, spec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public OptionValue[] QueryOptions(ManagedObjectReference _this, string name)
        {
            object[] results = Invoke("QueryOptions", new object[] { _this, name });
            return (OptionValue[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UpdateOptions(ManagedObjectReference _this, [XmlElement("changedValue")] OptionValue[] changedValue)
        {
            Invoke("UpdateOptions", new object[] { _this, changedValue });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Reload(ManagedObjectReference _this)
        {
            Invoke("Reload", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void MarkAsTemplate(ManagedObjectReference _this)
        {
            Invoke("MarkAsTemplate", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            object[] results = Invoke("QueryChangedDiskAreas", new object[] { _this, snapshot, deviceKey, startOffset, changeId });
            return (DiskChangeInfo)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference SearchDatastoreSubFolders_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            object[] results = Invoke("SearchDatastoreSubFolders_Task", new object[] { _this, datastorePath, searchSpec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public CustomFieldDef AddCustomFieldDef(ManagedObjectReference _this, string name, string moType, PrivilegePolicyDef fieldDefPolicy, PrivilegePolicyDef fieldPolicy)
        {
            object[] results = Invoke("AddCustomFieldDef", new object[] { _this, name, moType, fieldDefPolicy, fieldPolicy });
            return (CustomFieldDef)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AcknowledgeAlarm(ManagedObjectReference _this, ManagedObjectReference alarm, ManagedObjectReference entity)
        {
            Invoke("AcknowledgeAlarm", new object[] { _this, alarm, entity });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public VirtualMachineConfigOption QueryConfigOption(ManagedObjectReference _this, string key, ManagedObjectReference host)
        {
            object[] results = Invoke("QueryConfigOption", new object[] { _this, key, host });
            return (VirtualMachineConfigOption)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference GenerateLogBundles_Task(ManagedObjectReference _this, bool includeDefault, [XmlElement("host")] ManagedObjectReference[] host)
        {
            object[] results = Invoke("GenerateLogBundles_Task", new object[] { _this, includeDefault, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference InstallIoFilter_Task(ManagedObjectReference _this, string vibUrl, ManagedObjectReference compRes)
        {
            object[] results = Invoke("InstallIoFilter_Task", new object[] { _this, vibUrl, compRes });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference UninstallIoFilter_Task(ManagedObjectReference _this, string filterId, ManagedObjectReference compRes)
        {
            object[] results = Invoke("UninstallIoFilter_Task", new object[] { _this, filterId, compRes });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ClusterIoFilterInfo[] QueryIoFilterInfo(ManagedObjectReference _this, ManagedObjectReference compRes)
        {
            object[] results = Invoke("QueryIoFilterInfo", new object[] { _this, compRes });
            return (ClusterIoFilterInfo[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public IoFilterQueryIssueResult QueryIoFilterIssues(ManagedObjectReference _this, string filterId, ManagedObjectReference compRes)
        {
            object[] results = Invoke("QueryIoFilterIssues", new object[] { _this, filterId, compRes });
            return (IoFilterQueryIssueResult)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference UpgradeIoFilter_Task(ManagedObjectReference _this, string filterId, ManagedObjectReference compRes, string vibUrl)
        {
            object[] results = Invoke("UpgradeIoFilter_Task", new object[] { _this, filterId, compRes, vibUrl });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ResolveInstallationErrorsOnCluster_Task(ManagedObjectReference _this, string filterId, ManagedObjectReference cluster)
        {
            object[] results = Invoke("ResolveInstallationErrorsOnCluster_Task", new object[] { _this, filterId, cluster });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public VirtualDiskId[] QueryDisksUsingFilter(ManagedObjectReference _this, string filterId, ManagedObjectReference compRes)
        {
            object[] results = Invoke("QueryDisksUsingFilter", new object[] { _this, filterId, compRes });
            return (VirtualDiskId[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void CancelTask(ManagedObjectReference _this)
        {
            Invoke("CancelTask", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public SessionManagerGenericServiceTicket AcquireGenericServiceTicket(ManagedObjectReference _this, SessionManagerServiceRequestSpec spec)
        {
            object[] results = Invoke("AcquireGenericServiceTicket", new object[] { _this, spec });
            return (SessionManagerGenericServiceTicket)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DestroyView(ManagedObjectReference _this)
        {
            Invoke("DestroyView", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference FindByInventoryPath(ManagedObjectReference _this, string inventoryPath)
        {
            object[] results = Invoke("FindByInventoryPath", new object[] { _this, inventoryPath });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateContainerView(ManagedObjectReference _this, ManagedObjectReference container, [XmlElement("type")] string[] type, bool recursive)
        {
            object[] results = Invoke("CreateContainerView", new object[] { _this, container, type, recursive });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference Rename_Task(ManagedObjectReference _this, string newName)
        {
            object[] results = Invoke("Rename_Task", new object[] { _this, newName });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference Destroy_Task(ManagedObjectReference _this)
        {
            object[] results = Invoke("Destroy_Task", new object[] { _this });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference SuspendVM_Task(ManagedObjectReference _this)
        {
            object[] results = Invoke("SuspendVM_Task", new object[] { _this });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host)
        {
            object[] results = Invoke("CreateVM_Task", new object[] { _this, config, pool, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateChildVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec config, ManagedObjectReference host)
        {
            object[] results = Invoke("CreateChildVM_Task", new object[] { _this, config, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ConfigTarget QueryConfigTarget(ManagedObjectReference _this, ManagedObjectReference host)
        {
            object[] results = Invoke("QueryConfigTarget", new object[] { _this, host });
            return (ConfigTarget)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce)
        {
            object[] results = Invoke("CreateSnapshot_Task", new object[] { _this, name, description, memory, quiesce });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn, [XmlIgnore] bool suppressPowerOnSpecified)
        {
            object[] results = Invoke("RevertToSnapshot_Task", new object[] { _this, host, suppressPowerOn, suppressPowerOnSpecified });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate, [XmlIgnore] bool consolidateSpecified)
        {
            object[] results = Invoke("RemoveSnapshot_Task", new object[] { _this, removeChildren, consolidate, consolidateSpecified });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RemoveDatastore(ManagedObjectReference _this, ManagedObjectReference datastore)
        {
            Invoke("RemoveDatastore", new object[] { _this, datastore });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RevertToCurrentSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn, [XmlIgnore] bool suppressPowerOnSpecified)
        {
            object[] results = Invoke("RevertToCurrentSnapshot_Task", new object[] { _this, host, suppressPowerOn, suppressPowerOnSpecified });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RegisterChildVM_Task(ManagedObjectReference _this, string path, string name, ManagedObjectReference host)
        {
            object[] results = Invoke("RegisterChildVM_Task", new object[] { _this, path, name, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host)
        {
            object[] results = Invoke("RegisterVM_Task", new object[] { _this, path, name, asTemplate, pool, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RescanHba(ManagedObjectReference _this, string hbaDevice)
        {
            Invoke("RescanHba", new object[] { _this, hbaDevice });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RescanVmfs(ManagedObjectReference _this)
        {
            Invoke("RescanVmfs", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RescanAllHba(ManagedObjectReference _this)
        {
            Invoke("RescanAllHba", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateNasDatastore(ManagedObjectReference _this, HostNasVolumeSpec spec)
        {
            object[] results = Invoke("CreateNasDatastore", new object[] { _this, spec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CopyDatastoreFile_Task(ManagedObjectReference _this, string sourceName, ManagedObjectReference sourceDatacenter, string destinationName, ManagedObjectReference destinationDatacenter, bool force, [XmlIgnore] bool forceSpecified)
        {
            object[] results = Invoke("CopyDatastoreFile_Task", new object[] { _this, sourceName, sourceDatacenter, destinationName, destinationDatacenter, force, forceSpecified });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference DeleteDatastoreFile_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter)
        {
            object[] results = Invoke("DeleteDatastoreFile_Task", new object[] { _this, name, datacenter });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference DeleteVirtualDisk_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter)
        {
            object[] results = Invoke("DeleteVirtualDisk_Task", new object[] { _this, name, datacenter });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DeleteFile(ManagedObjectReference _this, string datastorePath)
        {
            Invoke("DeleteFile", new object[] { _this, datastorePath });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RegisterExtension(ManagedObjectReference _this, Extension extension)
        {
            Invoke("RegisterExtension", new object[] { _this, extension });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UnregisterExtension(ManagedObjectReference _this, string extensionKey)
        {
            Invoke("UnregisterExtension", new object[] { _this, extensionKey });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void MakeDirectory(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, bool createParentDirectories, [XmlIgnore] bool createParentDirectoriesSpecified)
        {
            Invoke("MakeDirectory", new object[] { _this, name, datacenter, createParentDirectories, createParentDirectoriesSpecified });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RenameDatastore(ManagedObjectReference _this, string newName)
        {
            Invoke("RenameDatastore", new object[] { _this, newName });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ConsolidateVMDisks_Task(ManagedObjectReference _this)
        {
            object[] results = Invoke("ConsolidateVMDisks_Task", new object[] { _this });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AddVirtualSwitch(ManagedObjectReference _this, string vswitchName, HostVirtualSwitchSpec spec)
        {
            Invoke("AddVirtualSwitch", new object[] { _this, vswitchName, spec });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AddPortGroup(ManagedObjectReference _this, HostPortGroupSpec portgrp)
        {
            Invoke("AddPortGroup", new object[] { _this, portgrp });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RemoveVirtualSwitch(ManagedObjectReference _this, string vswitchName)
        {
            Invoke("RemoveVirtualSwitch", new object[] { _this, vswitchName });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void MountToolsInstaller(ManagedObjectReference _this)
        {
            Invoke("MountToolsInstaller", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public OvfCreateImportSpecResult CreateImportSpec(ManagedObjectReference _this, string ovfDescriptor, ManagedObjectReference resourcePool, ManagedObjectReference datastore, OvfCreateImportSpecParams cisp)
        {
            object[] results = Invoke("CreateImportSpec", new object[] { _this, ovfDescriptor, resourcePool, datastore, cisp });
            return (OvfCreateImportSpecResult)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ImportVApp(ManagedObjectReference _this, ImportSpec spec, ManagedObjectReference folder, ManagedObjectReference host)
        {
            object[] results = Invoke("ImportVApp", new object[] { _this, spec, folder, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void HttpNfcLeaseComplete(ManagedObjectReference _this)
        {
            Invoke("HttpNfcLeaseComplete", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void HttpNfcLeaseProgress(ManagedObjectReference _this, int percent)
        {
            Invoke("HttpNfcLeaseProgress", new object[] { _this, percent });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RelocateVM_Task(ManagedObjectReference _this, VirtualMachineRelocateSpec spec, VirtualMachineMovePriority priority, [XmlIgnore] bool prioritySpecified)
        {
            object[] results = Invoke("RelocateVM_Task", new object[] { _this, spec, priority, prioritySpecified });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CloneVM_Task(ManagedObjectReference _this, ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec)
        {
            object[] results = Invoke("CloneVM_Task", new object[] { _this, folder, name, spec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOnMultiVM_Task(ManagedObjectReference _this, [XmlElement("vm")] ManagedObjectReference[] vm, [XmlElement("option")] OptionValue[] option)
        {
            object[] results = Invoke("PowerOnMultiVM_Task", new object[] { _this, vm, option });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            object[] results = Invoke("PowerOnVM_Task", new object[] { _this, host });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ShutdownGuest(ManagedObjectReference _this)
        {
            Invoke("ShutdownGuest", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
        {
            object[] results = Invoke("PowerOffVM_Task", new object[] { _this });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CustomizeVM_Task(ManagedObjectReference _this, CustomizationSpec spec)
        {
            object[] results = Invoke("CustomizeVM_Task", new object[] { _this, spec });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public bool[] HasPrivilegeOnEntity(ManagedObjectReference _this, ManagedObjectReference entity, string sessionId, [XmlElement("privId")] string[] privId)
        {
            object[] results = Invoke("HasPrivilegeOnEntity", new object[] { _this, entity, sessionId, privId });
            return (bool[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference[] FindAllByUuid(ManagedObjectReference _this, ManagedObjectReference datacenter, string uuid, bool vmSearch, bool instanceUuid, [XmlIgnore] bool instanceUuidSpecified)
        {
            object[] results = Invoke("FindAllByUuid", new object[] { _this, datacenter, uuid, vmSearch, instanceUuid, instanceUuidSpecified });
            return (ManagedObjectReference[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference FindByDatastorePath(ManagedObjectReference _this, ManagedObjectReference datacenter, string path)
        {
            object[] results = Invoke("FindByDatastorePath", new object[] { _this, datacenter, path });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateCollectorForTasks(ManagedObjectReference _this, TaskFilterSpec filter)
        {
            object[] results = Invoke("CreateCollectorForTasks", new object[] { _this, filter });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetCollectorPageSize(ManagedObjectReference _this, int maxCount)
        {
            Invoke("SetCollectorPageSize", new object[] { _this, maxCount });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public TaskInfo[] ReadNextTasks(ManagedObjectReference _this, int maxCount)
        {
            object[] results = Invoke("ReadNextTasks", new object[] { _this, maxCount });
            return (TaskInfo[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public TaskInfo[] ReadPreviousTasks(ManagedObjectReference _this, int maxCount)
        {
            object[] results = Invoke("ReadPreviousTasks", new object[] { _this, maxCount });
            return (TaskInfo[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreatePropertyCollector(ManagedObjectReference _this)
        {
            object[] results = Invoke("CreatePropertyCollector", new object[] { _this });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
        {
            object[] results = Invoke("CreateFilter", new object[] { _this, spec, partialUpdates });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public UpdateSet WaitForUpdatesEx(ManagedObjectReference _this, string version, WaitOptions options)
        {
            object[] results = Invoke("WaitForUpdatesEx", new object[] { _this, version, options });
            return (UpdateSet)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public UpdateSet WaitForUpdates(ManagedObjectReference _this, string version)
        {
            object[] results = Invoke("WaitForUpdates", new object[] { _this, version });
            return (UpdateSet)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DestroyPropertyFilter(ManagedObjectReference _this)
        {
            Invoke("DestroyPropertyFilter", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DestroyPropertyCollector(ManagedObjectReference _this)
        {
            Invoke("DestroyPropertyCollector", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public Extension FindExtension(ManagedObjectReference _this, string extensionKey)
        {
            object[] results = Invoke("FindExtension", new object[] { _this, extensionKey });
            return (Extension)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void setCustomValue(ManagedObjectReference _this, string key, string value)
        {
            Invoke("setCustomValue", new object[] { _this, key, value });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetEntityPermissions(ManagedObjectReference _this, ManagedObjectReference entity, [XmlElement("permission")] Permission[] permission)
        {
            Invoke("SetEntityPermissions", new object[] { _this, entity, permission });
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference[] GetAlarm(ManagedObjectReference _this, ManagedObjectReference entity)
        {
            object[] results = Invoke("GetAlarm", new object[] { _this, entity });
            return (ManagedObjectReference[])results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference EnterMaintenanceMode_Task(ManagedObjectReference _this, int timeout)
        {
            object[] results = Invoke("EnterMaintenanceMode_Task", new object[] { _this, timeout });
            return (ManagedObjectReference)results[0];
        }

        [SoapDocumentMethod("urn:vim25/6.5", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ExitMaintenanceMode_Task(ManagedObjectReference _this, int timeout)
        {
            object[] results = Invoke("ExitMaintenanceMode_Task", new object[] { _this, timeout });
            return (ManagedObjectReference)results[0];
        }

    }
}
