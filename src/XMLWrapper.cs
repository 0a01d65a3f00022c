/*
 * Translates XML-encoded virtual machine requests into calls on a shared VMOperations and VMUtils
 * pair, then encodes each result back into XML. PerformVMOperation is the only public entry point.
 * It switches on an operation type and passes the flags, input XML and output reference to one
 * private handler. Most handlers decode their request with XMLDecoder and pick a blocking call, or
 * a task-returning call when the Asynchronous bit is set. Asynchronous handlers put the started
 * task's info and managed object reference into the response, and GetTaskInfo later reads such a
 * reference back. Handlers catch their own exceptions and map failures to ErrorType codes, with
 * messages from evPrintf or VMOperations.GetLastErrorString.
 */
#region Using Directive

using System;
using System.Diagnostics;

using Vim25Api;

using TMMsgMsg;
using CvEntitiesMsg;
using IdaMsg;

using CVManaged;
using CVVSWrapperLibManaged;
using XmlManagedMsg;
using System.Text;
using XmlManagedMsgTaskMgr;
#endregion

namespace VISDKWrapper
{
	/// <summary>
	/// Keeps no per-request state. Each handler builds fresh request, response and task objects.
	/// The fields are set once in the constructor and only read afterwards, so every call sees the
	/// same helpers, event formatter and locale.
	/// </summary>
	public class XMLWrapper
    {
        #region Class Variables
        /// <summary>
        /// Passed as the size argument to each evPrintf call that fills a handler's local
        /// errorMessage string.
        /// </summary>
        const System.Int32 MessageSize = 1024;
        /// <summary>
        /// Shared diagnostic sink. PerformVMOperation logs entry and exit through it, and each
        /// handler logs caught exceptions through it.
        /// </summary>
        EvDebugWrapper logger = null;
        /// <summary>
        /// Issues the VM, snapshot and extension operations. After a failed call,
        /// GetLastErrorString on this object supplies the text most handlers put in the response.
        /// </summary>
        VMOperations vmOperation = null;
        /// <summary>
        /// Reads power state, task info, snapshots, VM config and extensions. It also creates the
        /// SVMInfoLib objects that requests are copied into. PerformGetVmInfo uses its own VMUtils
        /// instead of this one.
        /// </summary>
        VMUtils vmUtils = null;
        /// <summary>
        /// Formats the localized messages written into errorMessage. It is created once per wrapper
        /// and cannot be replaced after construction.
        /// </summary>
        readonly EvEventManaged eventManaged = null;
        /// <summary>
        /// Locale handed to every evPrintf call, so all formatted messages from this instance use
        /// the same language setting.
        /// </summary>
        uint locale = 0;
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the caller's operation, utility and logger instances and the locale, and creates
        /// the event formatter. Nothing is connected, checked or called here, so the supplied
        /// objects must already be usable before the first PerformVMOperation call.
        /// </summary>
        public XMLWrapper(ref VMOperations vmOp, ref VMUtils vmUtil, ref EvDebugWrapper log, uint locale)
        {
            vmOperation = vmOp;
            vmUtils = vmUtil;
            this.logger = log;
            this.locale = locale;
            this.eventManaged = new EvEventManaged();
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Returns a VM's GUIDs and name, using the service URL, session id and moRef given in the
        /// request header. It opens its own connection from those values rather than using the
        /// shared vmUtils. Unlike the other handlers, the response has no error code field, so
        /// callers must rely on the returned int for the status.
        /// </summary>
        int PerformGetVmInfo(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            String methodName = "PerformGetVmInfo";
            int retVal = (int)ErrorType.e_OK;

            GetVMBackupInfoReq args = new GetVMBackupInfoReq();
            GetVMBackupInfoResp response = new GetVMBackupInfoResp();

            // Logs the whole input XML on entry.
            logger.Debug(methodName, "Enter - Input XML [{0}]",strInputXML);
            try
            {
                // ReadXml fills the pre-built args object in place, so args.header exists only if
                // the XML supplied it. A missing header throws inside the try and ends as
                // e_Exception.
                XMLDecoder.ReadXml(strInputXML, args);

                // All three header values are needed to load a session. If any is null, no
                // connection is attempted, and the encoded response keeps vmEntity unset.
                if (args.header.serviceURL == null || args.header.moRef == null ||
                    args.header.sessionId == null)
                {
                    logger.Error(methodName, "Invalid input XML!");
                    retVal = (int)ErrorType.e_InvalidInputArgs;
                }
                else
                {
                    // The connection is rebuilt from the request's own service URL and session id.
                    // A matching VMUtils is then created over it, so the lookup runs against that
                    // session and not the one behind the shared vmUtils field.
                    SvcConnection sc = new SvcConnection("ServiceInstance", logger);
                    sc.LoadSession(args.header.serviceURL, args.header.sessionId);

                    VMUtils vmutils = new VMUtils(sc, logger);
                    VirtualMachineSummary vmSummary;
                    ManagedObjectReference vmMoRef = new ManagedObjectReference();
                    vmMoRef.type = "VirtualMachine";
                    // Keeps only the text after the first colon. For example, "prefix:123" gives
                    // the value "123". If there is no colon, IndexOf returns -1, and -1 + 1 = 0
                    // keeps the whole string.
                    vmMoRef.Value = args.header.moRef.Substring(args.header.moRef.IndexOf(':') + 1);

                    string vmName;

                    // A false return leaves vmSummary unused and reports e_GetVMPropsFailed. The
                    // response is still encoded, without a vmEntity.
                    if (vmutils.GetVMProps(vmMoRef,out vmName, out vmSummary) == false)
                    {
                        logger.Error(methodName, "GetVMProps failed!");
                        retVal = (int)ErrorType.e_GetVMPropsFailed;
                    }
                    else
                    {
                        response.vmEntity = new VirtualMachineEntity();
                        // vmGUID comes from GetInstanceOrBiosUuid, which receives both the
                        // instance UUID and the config UUID. clientGUID is always the config UUID
                        // itself.
                        response.vmEntity.vmGUID = vmutils.GetInstanceOrBiosUuid(vmSummary.config.instanceUuid, vmSummary.config.uuid);
                        response.vmEntity.clientGUID = vmSummary.config.uuid;
                        response.vmEntity.vmName = vmSummary.config.name;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.e_Exception;
            }
            // Encoding runs after the try/catch, so the caller gets XML on every path, including
            // invalid input and exceptions.
            strOutputXML = XMLEncoder.encode(response);
            // Logs the encoded output on exit, through the Error channel.
            this.logger.Error(methodName, "Exit - XML [{0}]", strOutputXML);
            return retVal;
        }

        /// <summary>
        /// Powers on the VM named by args.vmInfo.vm. In asynchronous mode it returns the started
        /// task in the response. In blocking mode it first checks the current state, so a VM that
        /// is already on is reported as success without another power-on call.
        /// </summary>
        int PerformVMPowerOn(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            String methodName = "PerformVMPowerOn";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;
            bool status = false;
            VMOpReq args = new VMOpReq();
            VirtualMachine vmInfo = null;
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            // The GenericResp is created before the try block, so the catch and the failure path
            // can set errorMessage and errorCode without a null check.
            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                vmInfo = args.vmInfo;
                // operationFlags is 64-bit and is masked with the Asynchronous value cast to int.
                // For example, if Asynchronous is 0x1 and the flags are 0x5, then 0x5 & 0x1 = 1 >
                // 0, which selects the task path.
                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // Asynchronous success needs both a true status and a non-null task reference.
                    // Either one failing gives e_OperationFailed.
                    status = vmOperation.PowerOnVM_Task(vmInfo.vm.vmName, vmInfo.vm.vmGUID, out taskMoRef);
                    if (status && taskMoRef != null)
                    {
                        // The task is read once, right after it starts. The caller sees its state
                        // at that moment and must poll through VM_GET_TASK_INFO to see progress.
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        // Storing the task reference lets the caller send it back as
                        // task.vwTaskMoRef in a VMOpTaskReq, which GetTaskInfo reads.
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    VirtualMachinePowerState vmPowerState = new VirtualMachinePowerState();
                    // If the state query fails, or the VM is not powered on, the code falls
                    // through to PowerOnVM. Only a successful query that reports poweredOn skips
                    // the call.
                    if (vmUtils.GetVMPowerState(vmInfo.vm.vmName, vmInfo.vm.vmGUID, ref vmPowerState) && vmPowerState == VirtualMachinePowerState.poweredOn)
                    {
                        retVal = (int)ErrorType.e_OK;
                    }
                    else
                    {
                        if (!vmOperation.PowerOnVM(vmInfo.vm.vmName, vmInfo.vm.vmGUID))
                            retVal = (int)ErrorType.e_OperationFailed;
                    }
                }
                // Only e_OperationFailed reaches this block, because an exception jumps straight
                // to the catch.
                if (retVal == (int)ErrorType.e_OperationFailed)
                {
                    this.eventManaged.evPrintf(0x5B000064u, ref errorMessage, MessageSize, this.locale);
                    // The response carries VMOperations' last error string. The evPrintf output in
                    // errorMessage is not placed in the response on this path.
                    response.resp.errorMessage = vmOperation.GetLastErrorString();
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                // Any exception is reported as VM_RESCAN_EXCEPTION, with a localized message. This
                // replaces any code set earlier in the try.
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }
            // errorCode is set only after both the normal path and the catch, so it always matches
            // the returned value.
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Powers off the VM named by args.vmInfo.vm, using the same structure as PerformVMPowerOn.
        /// In asynchronous mode, a true status with a null task reference still counts as success,
        /// and the response simply has no task.
        /// </summary>
        int PerformVMShutDown(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMShutDown";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;
            bool status = false;

            VMOpReq args = new VMOpReq();
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();
            // This placeholder is replaced by args.vmInfo.vm once the request is decoded.
            VirtualMachineEntity vm = new VirtualMachineEntity();


            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                vm = args.vmInfo.vm;

                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    status = vmOperation.PowerOffVM_Task(vm.vmName, vm.vmGUID, out taskMoRef);
                    // Only a false status is treated as failure here. The task reference is
                    // checked separately just below.
                    if (status)
                    {
                        if (taskMoRef != null)
                        {
                            Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                            XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                            response.task = vmTask;
                            XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                            response.task.vwTaskMoRef = vmwOpMoRef;
                        }
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    VirtualMachinePowerState vmPowerState = new VirtualMachinePowerState();
                    // A successful state query that reports poweredOff counts as already done, and
                    // no PowerOffVM call is made.
                    if (vmUtils.GetVMPowerState(vm.vmName, vm.vmGUID, ref vmPowerState) && vmPowerState == VirtualMachinePowerState.poweredOff)
                    {
                        retVal = (int)ErrorType.e_OK;
                    }
                    else
                    {
                        if (!vmOperation.PowerOffVM(vm.vmName, vm.vmGUID))
                            retVal = (int)ErrorType.e_OperationFailed;
                    }
                }
                if (retVal == (int)ErrorType.e_OperationFailed)
                {
                    // Reached only for e_OperationFailed. The message actually sent comes from
                    // GetLastErrorString on the next line.
                    this.eventManaged.evPrintf(0x5B000065u, ref errorMessage, MessageSize, this.locale);
                    response.resp.errorMessage = vmOperation.GetLastErrorString();
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }
            
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Reports the current state of a task named in a VMOpTaskReq. If the task is a finished
        /// clone, it also returns the new VM's GUIDs and name. PerformVMOperation suppresses its
        /// entry and exit logging for this operation type.
        /// </summary>
        int GetTaskInfo(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "GetTaskInfo";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            VMOpTaskReq vmOpReq = new VMOpTaskReq();
            VMOpTask vmTask = new VMOpTask();
            ManagedObjectReference vmwOpMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, vmOpReq);
                // Converts the XML-side reference into a Vim25 ManagedObjectReference, because
                // vmUtils.GetTaskInfo takes that type.
                XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, vmOpReq.task.vwTaskMoRef);
                Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(vmwOpMoRef);
                // The name is compared only when the state is success, because && stops early. A
                // null name on a successful task would throw and end up in the catch.
                if (taskInfo.state == TaskInfoState.success && taskInfo.name.Equals("CloneVM_Task"))
                {
                    // For a successful CloneVM_Task, the task's result is cast to a
                    // ManagedObjectReference that identifies the cloned VM.
                    ManagedObjectReference vmMoRef = (ManagedObjectReference)taskInfo.result;

                    VirtualMachineConfigInfo vmConfig = new VirtualMachineConfigInfo();
                    // The config read fills vmConfig. The GUID and name below are derived from it
                    // the same way PerformGetVmInfo derives them from a summary.
                    vmUtils.GetVMConfig(vmMoRef, ref vmConfig);

                    response.vmEntity = new VirtualMachineEntity();
                    response.vmEntity.vmGUID = vmUtils.GetInstanceOrBiosUuid(vmConfig.instanceUuid, vmConfig.uuid);
                    response.vmEntity.clientGUID = vmConfig.uuid;
                    response.vmEntity.vmName = vmConfig.name;
                }

                // Task info is copied for every task type and every state, not only for clones.
                XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                response.task = vmTask;
                // The response repeats the reference exactly as the request gave it, instead of
                // the converted copy.
                response.task.vwTaskMoRef = vmOpReq.task.vwTaskMoRef;
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }
        /// <summary>
        /// Clones a VM. Settings come from args.vmInfo, copied into a native SVMInfoLib, and the
        /// name and GUID passed with it come from args.vmEntity. A finished asynchronous clone can
        /// later be polled through GetTaskInfo, which then returns the clone's identity.
        /// </summary>
        int PerformVMClone(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMClone";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            bool status = false;
            VMOpReq args = new VMOpReq();
            VirtualMachine vmInput = null;
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                vmInput = args.vmInfo;
                // new_SVMInfoLib supplies the native structure, and CopyVMInfo fills it from the
                // decoded request before either clone call uses it.
                SVMInfoLib vm = vmUtils.new_SVMInfoLib();
                XMLUtils.CopyVMInfo(ref vm, vmInput);

                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // args.vmEntity must be present in the request. If it is null, this line
                    // throws and is reported as VM_RESCAN_EXCEPTION.
                    status = vmOperation.CloneVM_Task(ref vm, args.vmEntity.vmName, args.vmEntity.vmGUID, out taskMoRef);
                    if (status && taskMoRef != null)
                    {
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    // The blocking clone returns no task, so a successful response holds only the
                    // GenericResp.
                    if (!vmOperation.CloneVM(ref vm, args.vmEntity.vmName, args.vmEntity.vmGUID))
                        retVal = (int)ErrorType.e_OperationFailed;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            // This runs after the catch as well, so for an exception the localized message set in
            // the catch is replaced by GetLastErrorString. The VM_RESCAN_EXCEPTION code is kept.
            if(retVal != (int)ErrorType.e_OK)
            {
                this.eventManaged.evPrintf(0x5B000066u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Deletes the VM named by args.vmInfo.vm. _DeleteVM returns an int, and 1 is the only
        /// value treated as success. A VM that cannot be found also counts as deleted, so repeating
        /// a delete still reports e_OK. No task is returned, whatever the flags say.
        /// </summary>
        int PerformVMDelete(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMDelete";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            VMOpReq args = new VMOpReq();
            VirtualMachine vmInput = null;
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                vmInput = args.vmInfo;
                // Both branches make the same blocking _DeleteVM call, so the Asynchronous flag
                // does not change behaviour here.
                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    retVal = vmOperation._DeleteVM(vmInput.vm.vmName, vmInput.vm.vmGUID);
                }
                else
                {
                    retVal = vmOperation._DeleteVM(vmInput.vm.vmName, vmInput.vm.vmGUID);
                }

                // Any value other than 1, including 0 and negative numbers, goes on to the
                // error-string check.
                if (retVal == 1) { retVal = (int)ErrorType.e_OK; }
                else
                {
                    // An exact match on this last-error text turns a failed delete into success.
                    // Any other text, even with different casing, is a real failure.
                    if (vmOperation.GetLastErrorString() == "Unable to find vm")
                    {
                        retVal = (int)ErrorType.e_OK;
                    }
                    else
                    {
                        retVal = (int)ErrorType.e_OperationFailed;
                        this.eventManaged.evPrintf(0x5B000067u, ref errorMessage, MessageSize, this.locale);
                        // This sets the message only for a real failure. The not-found case leaves
                        // errorMessage unset.
                        response.resp.errorMessage = vmOperation.GetLastErrorString();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

           
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Suspends the VM named by args.vmInfo.vm, using the same structure as PerformVMPowerOn.
        /// In blocking mode, a VM already reported as suspended returns e_OK without calling
        /// SuspendVM.
        /// </summary>
        int PerformVMSuspend(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMSuspend";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;
            bool status = false;
            VMOpReq args = new VMOpReq();
            VirtualMachine vmInfo = null;
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                vmInfo = args.vmInfo;

                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    status = vmOperation.SuspendVM_Task(vmInfo.vm.vmName, vmInfo.vm.vmGUID, out taskMoRef);
                    if (status && taskMoRef != null)
                    {
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    VirtualMachinePowerState vmPowerState = new VirtualMachinePowerState();
                    // If the state query fails, the code still attempts SuspendVM, so a query
                    // error alone never causes a failure.
                    if (vmUtils.GetVMPowerState(vmInfo.vm.vmName, vmInfo.vm.vmGUID, ref vmPowerState) && vmPowerState == VirtualMachinePowerState.suspended)
                    {
                        retVal = (int)ErrorType.e_OK;
                    }
                    else
                    {
                        if (!vmOperation.SuspendVM(vmInfo.vm.vmName, vmInfo.vm.vmGUID))
                            retVal = (int)ErrorType.e_OperationFailed;
                    }
                }
                if (retVal == (int)ErrorType.e_OperationFailed)
                {
                    // Reached only for e_OperationFailed. The response text comes from
                    // GetLastErrorString on the next line.
                    this.eventManaged.evPrintf(0x5B000068u, ref errorMessage, MessageSize, this.locale);
                    response.resp.errorMessage = vmOperation.GetLastErrorString();
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

           
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Applies the VM settings from args.vmInfo, copied into an SVMInfoLib, through ReconfigVM
        /// or ReconfigVM_Task. No current-state check is made before reconfiguring.
        /// </summary>
        int PerformVMReConfig(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMReConfig";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            bool status = false;
            VMOpReq args = new VMOpReq();
            VirtualMachine vmInput = null;
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            try
            {
                
                XMLDecoder.ReadXml(strInputXML, args);
                vmInput = args.vmInfo;
                SVMInfoLib vm = vmUtils.new_SVMInfoLib();
                XMLUtils.CopyVMInfo(ref vm, vmInput);

                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // vm is passed by ref, so the operation can update the native structure, but
                    // the response is built only from the task or the status.
                    status = vmOperation.ReconfigVM_Task(ref vm, out taskMoRef);
                    if (status && taskMoRef != null)
                    {
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    // A blocking reconfigure reports only a status, so a successful response holds
                    // just the GenericResp.
                    if (!vmOperation.ReconfigVM(ref vm))
                        retVal = (int)ErrorType.e_OperationFailed;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            // This runs after the catch too, so an exception's localized message is replaced by
            // the last error string while its error code is kept.
            if(retVal != (int)ErrorType.e_OK)
            {
                this.eventManaged.evPrintf(0x5B00006Eu, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Customizes a VM from args.vmInfo, optionally with a password from the request. The
        /// password is decrypted before either call and passed as plain text to CustomizeVM or
        /// CustomizeVM_Task.
        /// </summary>
        int PerformCustomizeVM(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformCustomizeVM";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            bool status = false;
            VMOpReq args = new VMOpReq();
            VirtualMachine vmInput = null;
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            // Stays empty unless the request supplies password bytes, and that empty string is
            // then passed to the customize call.
            string pwd="";

            try
            {

                XMLDecoder.ReadXml(strInputXML, args);
                vmInput = args.vmInfo;
                SVMInfoLib vm = vmUtils.new_SVMInfoLib();
                XMLUtils.CopyVMInfo(ref vm, vmInput);

                // Both the password wrapper and its byte array must be non-null. Otherwise
                // decryption is skipped and pwd remains "".
                if(args.password != null && args.password.password != null)
                {
                    CVPasswordManaged passMgd = new CVPasswordManaged(true);
                    // The bytes are read as UTF-8 text, and CVPasswordManaged writes the decrypted
                    // result into pwd through the ref argument. A decryption exception is caught
                    // below as VM_RESCAN_EXCEPTION.
                    passMgd.decrypt(System.Text.Encoding.UTF8.GetString(args.password.password), ref pwd);
                }

                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // The task and blocking variants receive the same vm structure and the same
                    // pwd, so they differ only in whether a task reference is returned.
                    status = vmOperation.CustomizeVM_Task(ref vm, pwd, out taskMoRef);
                    if (status && taskMoRef != null)
                    {
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;


                }
                else
                {
                    if (!vmOperation.CustomizeVM(ref vm, pwd))
                        retVal = (int)ErrorType.e_OperationFailed;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            // This runs after the catch as well, so for an exception the localized message is
            // replaced by GetLastErrorString while VM_RESCAN_EXCEPTION is kept.
            if(retVal != (int)ErrorType.e_OK)
            {
                this.eventManaged.evPrintf(0x5B000069u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Creates a snapshot of args.snapshot.virtualMachine with the requested name and
        /// description. Only the task path uses the request's memory and quiesce values, and the
        /// blocking path always passes true for both.
        /// </summary>
        int PerformVMSnapshot(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMSnapshot";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            bool status = false;
            VMSnapOpReq args = new VMSnapOpReq();
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);

                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // The snapshot, its virtualMachine, and the memory and quiesce values are read
                    // from a VMSnapOpReq, not a VMOpReq.
                    status = vmOperation.CreateSnapshot_Task(args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID, 
                                                             args.snapshot.snapShotName, args.snapshot.snapShotDesc,
                                                             args.memory, args.quiesce, 
                                                             out taskMoRef);
                    if (status && taskMoRef != null)
                    {
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    // The blocking call returns a reference instead of a status, so success is
                    // judged only by whether that reference is non-null.
                    taskMoRef = vmOperation.CreateSnapshot(args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID,
                                                             args.snapshot.snapShotName, args.snapshot.snapShotDesc,
                                                             true, true);
                    if (taskMoRef == null)
                        retVal = (int)ErrorType.e_OperationFailed;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            // This runs after the catch too, so the catch's localized message is overwritten by
            // the last error string while the error code is kept.
            if(retVal != (int)ErrorType.e_OK)
            {
                this.eventManaged.evPrintf(0x5B00006Bu, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Reverts a VM to a snapshot. The request may name the snapshot by moRef, or by name for
        /// the blocking path. In asynchronous mode without a moRef, the VM's current snapshot is
        /// used, and SNAPSHOT_NOT_FOUND is reported if there is none.
        /// </summary>
        int PerformVMSnapshotRevert(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMSnapshotRevert";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            bool status = false;
            VMSnapOpReq args = new VMSnapOpReq();
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            // The current local time is passed with the snapshot name when the blocking revert has
            // to find the snapshot by name.
            DateTime today = System.DateTime.Now;

            ManagedObjectReference snapMoRef = null;
            // Starting from "" lets the final check tell whether a message was already set. It
            // also keeps that Equals call from running on null.
            response.resp.errorMessage = "";
            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                // A supplied moRef takes priority on both paths. Without one, snapMoRef stays
                // null, and each branch looks up the snapshot in its own way.
                if(args.snapshot.moRef != null)
                {
                    snapMoRef = new ManagedObjectReference();
                    XMLUtils.CopyManagedObjectReference(ref snapMoRef, args.snapshot.moRef);
                    logger.Error(methodName, "Snapshot MoRef {0}:{1}", snapMoRef.type, snapMoRef.Value);
                }
                
                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // Only the task path falls back to the VM's current snapshot. The blocking
                    // path uses the name-based RevertSnapshot overload instead.
                    if (snapMoRef == null)
                    {
                        snapMoRef = vmUtils.GetCurrentVMSnapshot(args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID);
                        if (snapMoRef == null)
                        {
                            // This records SNAPSHOT_NOT_FOUND with a localized message. Because
                            // that message is non-empty, the final block leaves it in place.
                            retVal = (int)ErrorType.SNAPSHOT_NOT_FOUND;
                            logger.Error(methodName, "No Snapshot found for VM - {0} [{1}]",args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID);

                            this.eventManaged.evPrintf(0x5B00006Au, ref errorMessage, MessageSize, this.locale);
                            response.resp.errorMessage = errorMessage;
                        }
                    }
                    // This is checked again after the lookup, so a found current snapshot goes
                    // straight on to the revert task.
                    if (snapMoRef != null)
                    {
                        // suppressPowerOn is passed straight from the request to both the task and
                        // the blocking revert calls.
                        status = vmOperation.RevertSnapshot_Task(snapMoRef, args.suppressPowerOn, out taskMoRef);
                        if (status && taskMoRef != null)
                        {
                            Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                            XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                            response.task = vmTask;
                            XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                            response.task.vwTaskMoRef = vmwOpMoRef;
                        }
                        else
                            retVal = (int)ErrorType.e_OperationFailed;
                    }
                }
                else
                {
                    // Without a moRef, the blocking revert receives the VM name, GUID, snapshot
                    // name and current time. With a moRef, it reverts that snapshot directly.
                    if (snapMoRef == null)
                        status = vmOperation.RevertSnapshot(args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID,
                                                             args.snapshot.snapShotName, today, args.suppressPowerOn);
                    else
                        status = vmOperation.RevertSnapshot(snapMoRef, args.suppressPowerOn);
                    if (!status)
                        retVal = (int)ErrorType.e_OperationFailed;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            // The last error string is used only when no message was set earlier. This keeps the
            // text from the catch and from the snapshot-not-found case, unlike the other snapshot
            // handlers.
            if(retVal != (int)ErrorType.e_OK && response.resp.errorMessage.Equals(""))
            {
                this.eventManaged.evPrintf(0x5B00006Cu, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Removes a snapshot, chosen either by the request's moRef or by VM name, GUID, snapshot
        /// name and the current time. removeChildren from the request is passed to each
        /// RemoveSnapshot call.
        /// </summary>
        int PerformVMSnapshotDelete(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMSnapshotDelete";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            bool status = false;
            VMSnapOpReq args = new VMSnapOpReq();
            ManagedObjectReference taskMoRef = new ManagedObjectReference();
            VMOpResp response = new VMOpResp();
            VW_ManagedObjectReference vmwOpMoRef = new VW_ManagedObjectReference();
            VMOpTask vmTask = new VMOpTask();

            response.resp = new GenericResp();

            // The current local time is passed only to the name-based RemoveSnapshot overloads.
            DateTime today = System.DateTime.Now;

            ManagedObjectReference snapMoRef = null;
            try
            {
                XMLDecoder.ReadXml(strInputXML, args);

                // A supplied moRef selects the reference-based overloads in both the task and
                // blocking branches.
                if(args.snapshot.moRef != null)
                {
                    snapMoRef = new ManagedObjectReference();
                    XMLUtils.CopyManagedObjectReference(ref snapMoRef, args.snapshot.moRef);
                    logger.Error(methodName, "Snapshot MoRef {0}:{1}", snapMoRef.type, snapMoRef.Value);
                }
                if ((operationFlags & (int)CVOperationFramework.Asynchronous) > 0)
                {
                    // The name-based and moRef-based task calls both return their task through
                    // taskMoRef.
                    if(snapMoRef == null)
                        status = vmOperation.RemoveSnapshot_Task(args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID,
                                                             args.snapshot.snapShotName, today, args.removeChildren,
                                                             out taskMoRef);
                    else
                        status = vmOperation.RemoveSnapshot_Task(snapMoRef, args.removeChildren,
                                                             out taskMoRef);
                    // Here the status alone decides whether the task is reported. Unlike the other
                    // task handlers, taskMoRef is not checked before GetTaskInfo.
                    if (status)
                    {
                        Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoRef);
                        XMLUtils.CopyTaskInfo(ref vmTask, taskInfo);
                        response.task = vmTask;
                        XMLUtils.CopyManagedObjectReference(ref vmwOpMoRef, taskMoRef);
                        response.task.vwTaskMoRef = vmwOpMoRef;
                    }
                    else
                        retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                {
                    // The blocking removal mirrors the task branch's overload choice, but it
                    // returns only a status.
                    if(snapMoRef == null)
                        status = vmOperation.RemoveSnapshot(args.snapshot.virtualMachine.vmName, args.snapshot.virtualMachine.vmGUID,
                                                             args.snapshot.snapShotName, today, args.removeChildren);
                    else
                        status = vmOperation.RemoveSnapshot(snapMoRef, args.removeChildren);
                    if (!status)
                    {
                        retVal = (int)ErrorType.e_OperationFailed;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }

            // This runs after the catch as well, so an exception's localized message is replaced
            // by GetLastErrorString while VM_RESCAN_EXCEPTION is kept.
            if(retVal != (int)ErrorType.e_OK)
            {
                this.eventManaged.evPrintf(0x5B00006Du, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Creates a VM from the settings in args.vmInfo, copied into an SVMInfoLib. The call is
        /// always blocking, and the response has no task, whatever the flags say.
        /// </summary>
        int PerformVMCreate(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMCreate";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;

            VMOpReq args = new VMOpReq();
            VirtualMachine vmInput = null;
            VMOpResp response = new VMOpResp();
            response.resp = new GenericResp();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                vmInput = args.vmInfo;
                // The native VM structure comes from vmUtils and is filled from the request before
                // CreateVirtualMachine reads it.
                SVMInfoLib vm = vmUtils.new_SVMInfoLib();
                XMLUtils.CopyVMInfo(ref vm, vmInput);
                // CreateVirtualMachine returns zero on failure, mapped to e_OperationFailed, and
                // one on success, mapped to e_OK.
                retVal = vmOperation.CreateVirtualMachine(ref vm);
                if (retVal == 0)
                {
                    // vm.strName is the name copied from the request, logged to identify which
                    // creation failed.
                    this.logger.Error(methodName, "Failed to create VM {0}", vm.strName);
                    retVal = (int)ErrorType.e_OperationFailed;
                }
                else
                    retVal = (int)ErrorType.e_OK;
                
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                this.eventManaged.evPrintf(0x04000094u, ref errorMessage, MessageSize, this.locale);
                response.resp.errorMessage = errorMessage;
            }
            // This also runs after an exception, replacing the catch's localized message with this
            // prefixed text plus VMOperations' last error string.
            if (retVal != (int)ErrorType.e_OK)
            {
                response.resp.errorMessage = "Failed to Create Virtual Machine - " + vmOperation.GetLastErrorString();
            }
            response.resp.errorCode = retVal;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        /// <summary>
        /// Registers, unregisters or describes a vCenter extension described by args.plugin. The
        /// extension key is the lookup value for every operation. The response uses its own error
        /// block, which defaults to code e_OK and the message "Success".
        /// </summary>
        int PerformPluginOperation(Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformPluginOperation";
            String errorMessage = "";
            int retVal = (int)ErrorType.e_OK;
            // Stays "Success" unless a branch or the catch replaces it, and it is always written
            // to response.error.errorMessage.
            String message = "Success";
            PluginOperationResp response = new PluginOperationResp();
            response.error = new GenericResp();
            
            PluginOperationReq args = new PluginOperationReq();
            PluginInformation plugin = new PluginInformation();
            Vim25Api.Extension vc_plugin = new Vim25Api.Extension();

            try
            {
                XMLDecoder.ReadXml(strInputXML, args);
                // Converting the request's plugin into a Vim25 Extension supplies the key that
                // FindExtension and UnRegisterExtension use.
                XMLUtils.CopyPluginInfo(ref vc_plugin, args.plugin);
                switch (args.operation)
                {
                    case PluginOperation.REGISTER:

                        // Registering an extension that already exists reports
                        // PLUGIN_ALREADY_REGISTERED, and RegisterExtension is not called.
                        if (vmUtils.FindExtension(vc_plugin.key) != null)
                        {
                            retVal = (int)ErrorType.PLUGIN_ALREADY_REGISTERED;
                            this.eventManaged.evPrintf(0x5B00005Eu, ref errorMessage, MessageSize, this.locale);
                            message = errorMessage;
                        }
                        else if(!vmOperation.RegisterExtension(ref vc_plugin))
                        {
                            retVal = (int)ErrorType.PLUGIN_REGOP_FAILED;
                            this.eventManaged.evPrintf(0x5B00005Fu, ref errorMessage, MessageSize, this.locale);
                            message = errorMessage;
                        }
                        break;
                    case PluginOperation.UNREGISTER:
                        // Unregistering an extension that does not exist reports PLUGIN_NOT_FOUND,
                        // and UnRegisterExtension is not called.
                        if (vmUtils.FindExtension(vc_plugin.key) == null)
                        {
                            retVal = (int)ErrorType.PLUGIN_NOT_FOUND;
                            this.eventManaged.evPrintf(0x5B000060u, ref errorMessage, MessageSize, this.locale);
                            message = errorMessage;
                        }
                        else if (!vmOperation.UnRegisterExtension(vc_plugin.key))
                        {
                            retVal = (int)ErrorType.PLUGIN_REGOP_FAILED;
                            this.eventManaged.evPrintf(0x5B000061u, ref errorMessage, MessageSize, this.locale);
                            message = errorMessage;
                        }
                        break;

                    case PluginOperation.GET_INFO:
                        // vc_plugin is replaced by the server's copy, so the information returned
                        // reflects the registered extension, not the request.
                        vc_plugin = vmUtils.FindExtension(vc_plugin.key);
                        if (vc_plugin == null)
                        {
                            retVal = (int)ErrorType.PLUGIN_NOT_FOUND;
                            this.eventManaged.evPrintf(0x5B000060u, ref errorMessage, MessageSize, this.locale);
                            message = errorMessage;
                            // break exits the switch early here, so response.plugin stays unset
                            // when the extension is missing.
                            break;
                        }
                        // The found extension is copied back into the XML-side PluginInformation,
                        // which becomes response.plugin.
                        XMLUtils.CopyPluginInfo(ref plugin, ref vc_plugin);
                        response.plugin = plugin;
                        break;

                    // Any operation value other than REGISTER, UNREGISTER or GET_INFO reports
                    // PLUGIN_UNSUPPORTED_OP.
                    default:
                        retVal = (int)ErrorType.PLUGIN_UNSUPPORTED_OP;
                        this.eventManaged.evPrintf(0x5B000062u, ref errorMessage, MessageSize, this.locale);
                        message = errorMessage;
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "UnKnown Exception caught {0}", e.ToString());
                retVal = (int)ErrorType.VM_RESCAN_EXCEPTION;
                // For exceptions, this handler uses a fixed English message instead of an
                // evPrintf-formatted one.
                message = "Exception occurred durign plugin operation.";
            }
            // The code and message are set after the switch and the catch, so they are present in
            // every encoded plugin response.
            response.error.errorCode = retVal;
            response.error.errorMessage = message;
            strOutputXML = XMLEncoder.encode(response);
            return retVal;
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// Dispatches on nOperationType to the matching private handler. That handler's return
        /// value becomes the result, and the handler sets strOutputXML.
        /// </summary>
        public int PerformVMOperation(int nOperationType, Int64 operationFlags, String strInputXML, ref String strOutputXML)
        {
            string methodName = "PerformVMOperation";
            int retVal = (int)ErrorType.e_OK;
            // Entry and exit logging is skipped only for VM_GET_TASK_INFO. Every other type,
            // including unknown ones, logs the inputs and the result.
            if(nOperationType != (int)VMOperationType.VM_GET_TASK_INFO)
                logger.Debug(methodName, "Enter - Operation Type [{0}], Operation Flags [{1}], Input XML [{2}]", nOperationType, operationFlags, strInputXML);

            // The int is cast to VMOperationType without a range check, so a value matching no
            // case reaches the default branch.
            switch ((VMOperationType)nOperationType)
            {
                case VMOperationType.VM_POWER_ON:
                    retVal = PerformVMPowerOn(operationFlags, strInputXML, ref strOutputXML);
                    break;
                case VMOperationType.VM_POWER_OFF:
                    retVal = PerformVMShutDown(operationFlags, strInputXML, ref strOutputXML);
                    break;
                
                case VMOperationType.VM_CLONE:
                    retVal = PerformVMClone(operationFlags, strInputXML, ref strOutputXML);
                    break;
                
                case VMOperationType.VM_RECONFIG:
                    retVal = PerformVMReConfig(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_GET_TASK_INFO:
                    retVal = GetTaskInfo(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_SUSPEND:
                    retVal = PerformVMSuspend(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_DELETE:
                    retVal = PerformVMDelete(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_CREATE_SNAP:
                    retVal = PerformVMSnapshot(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_REVERT_SNAP:
                    retVal = PerformVMSnapshotRevert(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_DELETE_SNAP:
                    retVal = PerformVMSnapshotDelete(operationFlags, strInputXML, ref strOutputXML);
                    break;

                case VMOperationType.VM_CREATE:
                    retVal = PerformVMCreate(operationFlags, strInputXML, ref strOutputXML);
                    break;
                case VMOperationType.GET_VM_INFO:
                    retVal = PerformGetVmInfo(operationFlags, strInputXML, ref strOutputXML);
                    break;
                case VMOperationType.VM_CUSTOMIZE:
                    retVal = PerformCustomizeVM(operationFlags, strInputXML, ref strOutputXML);
                    break;
                case VMOperationType.PLUGIN_OPERATION:
                    retVal = PerformPluginOperation(operationFlags, strInputXML, ref strOutputXML);
                    break;
                // An unknown type is only logged. It returns e_OK and leaves strOutputXML as the
                // caller passed it.
                default:
                    this.logger.Error("PerformVMOperation", "Invalid operation type passed {0}", nOperationType);
                    break;
            }
            // The exit log shows the final strOutputXML, which for an unknown type is the caller's
            // original value.
            if (nOperationType != (int)VMOperationType.VM_GET_TASK_INFO)
                logger.Debug(methodName, "Exit - Return Code [{0}], Output XML [{1}]", retVal, strOutputXML);
            return retVal;
        }
        #endregion
    }

}
