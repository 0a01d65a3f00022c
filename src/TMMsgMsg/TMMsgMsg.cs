using CvEntitiesMsg;
using IdaMsg;

namespace TMMsgMsg
{
    /// <summary>
    /// The result of an operation: 0 (e_OK) or an error code, and the error's text.
    /// </summary>
    public class GenericResp
    {
        public int errorCode;
        public string errorMessage = "";
    }

    /// <summary>
    /// A password as the caller protected it (CVManaged.CVPasswordManaged decrypts it).
    /// </summary>
    public class VMPassword
    {
        public byte[] password;
    }

    /// <summary>
    /// A VM operation: the VM it acts on (vmInfo), and for a clone the source VM (vmEntity).
    /// </summary>
    public class VMOpReq
    {
        public VirtualMachine vmInfo;
        public VirtualMachineEntity vmEntity;
        public VMPassword password;
    }

    public class VMOpResp
    {
        public GenericResp resp;
        public VMOpTask task;
        public VirtualMachineEntity vmEntity;
    }

    public class VMOpTaskReq
    {
        public VMOpTask task;
    }

    public class VMSnapshot
    {
        public VirtualMachineEntity virtualMachine;
        public string snapShotName;
        public string snapShotDesc;
        public VW_ManagedObjectReference moRef;
    }

    /// <summary>
    /// A snapshot operation: create (memory, quiesce), revert (suppressPowerOn) or delete (removeChildren).
    /// </summary>
    public class VMSnapOpReq
    {
        public VMSnapshot snapshot;
        public bool memory;
        public bool quiesce;
        public bool suppressPowerOn;
        public bool removeChildren;
    }

    public enum PluginOperation
    {
        REGISTER,
        UNREGISTER,
        GET_INFO
    }

    public class PluginOperationReq
    {
        public PluginOperation operation;
        public PluginInformation plugin;
    }

    public class PluginOperationResp
    {
        public GenericResp error;
        public PluginInformation plugin;
    }

    /// <summary>
    /// Who asks: the server URL, the session to use and the VM's moref ("VirtualMachine:vm-42" or "vm-42").
    /// </summary>
    public class MessageHeader
    {
        public string serviceURL;
        public string sessionId;
        public string moRef;
    }

    public class GetVMBackupInfoReq
    {
        public MessageHeader header;
    }

    public class GetVMBackupInfoResp
    {
        public VirtualMachineEntity vmEntity;
    }
}
