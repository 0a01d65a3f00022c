using System.Collections.Generic;
using System.Xml.Serialization;
using CvEntitiesMsg;

namespace IdaMsg
{
    /// <summary>
    /// A vSphere managed object reference as the XML messages carry it.
    /// </summary>
    public class VW_ManagedObjectReference
    {
        public string type;
        public string value;
    }

    public enum VMOpTaskState
    {
        queued,
        running,
        success,
        error
    }

    /// <summary>
    /// A VM operation's task: its state, progress, description and, on error, the error text as result.
    /// </summary>
    public class VMOpTask
    {
        public string name;
        public int progress;
        public string description;
        public string result;
        public VMOpTaskState state;
        public VW_ManagedObjectReference vwTaskMoRef;
    }

    public enum VHardDiskType
    {
        thin,
        pre_allocated
    }

    /// <summary>
    /// A virtual disk of a VM message; diskSize is in MB.
    /// </summary>
    public class VHardDisk
    {
        public string label;
        public string uniqueDiskName;
        public long diskSize;
        public VHardDiskType diskType;
    }

    public class NetworkCard
    {
        public string label;
        public string networkName;
        public string macAddress;
        public bool isConnected;
    }

    public class VirtualMachineDatastore
    {
        public string name;
    }

    public class VirtualMachineLocation
    {
        public string dataCenterName;
        public string hostName;
        public VirtualMachineDatastore datastore;
        public string inventoryPath;
        public string resourcePoolPath;
    }

    public class VirtualMachineHardDisks
    {
        [XmlElement("hardDisk")]
        public List<VHardDisk> hardDisk = new List<VHardDisk>();
    }

    public class VirtualMachineAdvancedProperties
    {
        [XmlElement("networkCards")]
        public List<NetworkCard> networkCards;
    }

    /// <summary>
    /// A VM as a request describes it: identity, location, CPUs, memory in MB, disks and network cards.
    /// </summary>
    public class VirtualMachine
    {
        public VirtualMachineEntity vm;
        public VirtualMachineLocation vmLocation;
        public long numberOfCPUs;
        public long memory;
        public int numberOfNICs;
        public VirtualMachineHardDisks hardDisks;
        public VirtualMachineAdvancedProperties advancedProperties;
    }

    /// <summary>
    /// A vCenter plug-in (extension) as the plug-in messages describe it.
    /// </summary>
    public class PluginInformation
    {
        public string key;
        public string label;
        public string summary;
        public string company;
        public string type;
        public string version;
        public string xmlurl;
        public string adminEmail;
    }
}
