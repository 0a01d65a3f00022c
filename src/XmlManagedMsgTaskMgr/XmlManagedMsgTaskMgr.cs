namespace XmlManagedMsgTaskMgr
{
    /// <summary>
    /// Bits of an operation's flags.
    /// </summary>
    public enum CVOperationFramework
    {
        Asynchronous = 0x1
    }

    /// <summary>
    /// Result codes of the XML VM operations; e_OK is success.
    /// </summary>
    public enum ErrorType
    {
        e_OK = 0,
        e_Exception,
        e_InvalidInputArgs,
        e_OperationFailed,
        e_GetVMPropsFailed,
        VM_RESCAN_EXCEPTION,
        SNAPSHOT_NOT_FOUND,
        PLUGIN_ALREADY_REGISTERED,
        PLUGIN_NOT_FOUND,
        PLUGIN_REGOP_FAILED,
        PLUGIN_UNSUPPORTED_OP
    }

    /// <summary>
    /// The operations that XMLWrapper.PerformVMOperation dispatches.
    /// </summary>
    public enum VMOperationType
    {
        VM_POWER_ON = 1,
        VM_POWER_OFF,
        VM_CLONE,
        VM_RECONFIG,
        VM_GET_TASK_INFO,
        VM_SUSPEND,
        VM_DELETE,
        VM_CREATE_SNAP,
        VM_REVERT_SNAP,
        VM_DELETE_SNAP,
        VM_CREATE,
        GET_VM_INFO,
        VM_CUSTOMIZE,
        PLUGIN_OPERATION
    }
}
