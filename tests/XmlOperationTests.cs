/*
 * Drives TalneRen.PerformVMOperation with hand-built XML requests for power, create, clone,
 * reconfigure, customize, delete, snapshot, backup-info and plugin operations, then checks the
 * results through the wrapper's own inventory calls. VmOp, Snap and Plugin build the request
 * strings. Perform sends one request, asserts the return code and, when the reply has a resp or
 * error element, that its errorCode matches, then returns the parsed reply for further checks. Vms
 * refreshes the host list and collects VMs by name, and PowerState reads one VM's power state from
 * it. Server state carries across tests through the shared StandIn fixture.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Vim25Api;
using Xunit;
using VMInfoPropFlags;
using XmlManagedMsgTaskMgr;

namespace VISDKWrapper.Tests
{
    public class XmlOperationTests : IClassFixture<StandIn>
    {
        private readonly StandIn m_vc;
        private readonly TalneRen m_wrapper;

        public XmlOperationTests(StandIn vc)
        {
            m_vc = vc;
            m_wrapper = vc.Connect();
        }

        private static string VmOp(string vmName, string extra = "", string vmGuid = "")
        {
            // Values are concatenated without XML escaping, so names must not contain XML special
            // characters; extra goes inside vmInfo, after the vm element.
            return "<VMOpReq><vmInfo><vm><vmName>" + vmName + "</vmName><vmGUID>" + vmGuid + "</vmGUID></vm>" + extra + "</vmInfo></VMOpReq>";
        }

        private XElement Perform(VMOperationType type, string request, int expected, long flags = 0)
        {
            string output = "";
            // The return code and, below, the errorCode element must both equal expected.
            Assert.Equal(expected, m_wrapper.PerformVMOperation((int)type, flags, request, ref output, 0));
            XElement response = XElement.Parse(output);
            // A reply that has neither resp nor error skips the errorCode check.
            XElement code = response.Element("resp") ?? response.Element("error");
            if (code != null)
                Assert.Equal(expected.ToString(), code.Element("errorCode").Value);
            return response;
        }

        private SVMInfoLib[] Vms(string vmName)
        {
            ulong flags = (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_FULL_LIST;
            m_wrapper.RefreshHostInfoList(flags, 0);
            // Uses Where rather than Single, so a deleted VM gives an empty array.
            return m_wrapper.GetHostInfoList(flags, 0).SelectMany(host => host.vmInfoList).Where(vm => vm.strName == vmName).ToArray();
        }

        private int PowerState(string vmName)
        {
            return Vms(vmName).Single().poweredState;
        }

        private static string Snap(string vmName, string snapName, Vim25Api.ManagedObjectReference snapshot = null)
        {
            // moRef is added only when a snapshot reference is given, carrying its type and value.
            string moRef = snapshot == null ? "" : "<moRef><type>" + snapshot.type + "</type><value>" + snapshot.Value + "</value></moRef>";
            return "<VMSnapOpReq><snapshot><virtualMachine><vmName>" + vmName + "</vmName><vmGUID /></virtualMachine><snapShotName>" +
                snapName + "</snapShotName><snapShotDesc>by test</snapShotDesc>" + moRef + "</snapshot></VMSnapOpReq>";
        }

        private static string Plugin(string operation)
        {
            return "<PluginOperationReq><operation>" + operation + "</operation><plugin><key>com.example.backup</key><label>Backup</label>" +
                "<summary>Backs up VMs</summary><company>Example</company><type>backup</type><version>1.0</version>" +
                "<xmlurl>https://127.0.0.1/plugin.xml</xmlurl><adminEmail>admin@example.com</adminEmail></plugin></PluginOperationReq>";
        }

        [Fact]
        public void PowersOffSuspendsAndPowersOnAVM()
        {
            Perform(VMOperationType.VM_POWER_OFF, VmOp("DC0_H0_VM0"), 0);
            Assert.Equal((int)VirtualMachinePowerState.poweredOff, PowerState("DC0_H0_VM0"));
            Perform(VMOperationType.VM_POWER_ON, VmOp("DC0_H0_VM0"), 0);
            Assert.Equal((int)VirtualMachinePowerState.poweredOn, PowerState("DC0_H0_VM0"));
            Perform(VMOperationType.VM_SUSPEND, VmOp("DC0_H0_VM0"), 0);
            Assert.Equal((int)VirtualMachinePowerState.suspended, PowerState("DC0_H0_VM0"));
        }

        [Fact]
        public void AnAsynchronousPowerOffIsReadBackThroughTaskInfo()
        {
            // With the Asynchronous flag the reply holds a task element, which is sent back inside
            // VMOpTaskReq to read the task's state.
            XElement task = Perform(VMOperationType.VM_POWER_OFF, VmOp("DC0_H0_VM1"), 0, (long)CVOperationFramework.Asynchronous).Element("task");
            XElement info = Perform(VMOperationType.VM_GET_TASK_INFO, "<VMOpTaskReq>" + task + "</VMOpTaskReq>", 0).Element("task");
            Assert.Equal("success", info.Element("state").Value);
            // The vwTaskMoRef elements are compared as serialized XML text.
            Assert.Equal(task.Element("vwTaskMoRef").ToString(), info.Element("vwTaskMoRef").ToString());
            Assert.Equal((int)VirtualMachinePowerState.poweredOff, PowerState("DC0_H0_VM1"));
        }

        [Fact]
        public void CreatesClonesReconfiguresCustomizesAndDeletesAVM()
        {
            string location = "<vmLocation><hostName>DC0_C0_H0</hostName><datastore><name>LocalDS_0</name></datastore></vmLocation>";
            Perform(VMOperationType.VM_CREATE, VmOp("XmlCreated", location + "<numberOfCPUs>1</numberOfCPUs><memory>64</memory>" +
                "<hardDisks><hardDisk><label>Hard disk 1</label><diskSize>20</diskSize><diskType>pre_allocated</diskType></hardDisk></hardDisks>" +
                "<advancedProperties><networkCards><networkName>VM Network</networkName><isConnected>true</isConnected></networkCards></advancedProperties>"), 0);
            SVMInfoLib created = m_wrapper.GetVMInfoForVM("XmlCreated", "", "", S_VM_PROP.VM_PROP_VM_DISK_LIST | S_VM_PROP.VM_PROP_VM_NW_LIST, 0);
            // llMaxSizeInBytes is divided by 1 << 20 (1048576), so a diskSize of 20 shows as 20
            // MB; nThinProvisioned is expected to be 0, and CD-ROM entries are left out.
            Assert.Equal(new[] { "20 MB thin 0" }, created.diskList.Where(d => d.nCDRomDevice == 0).Select(d => d.llMaxSizeInBytes / (1 << 20) + " MB thin " + d.nThinProvisioned));
            Assert.Equal("VM Network", created.networkCards.Single().networkName);

            // location.Replace turns DC0_C0_H0 into DC0_C0_H1 for the clone's target, and vmEntity
            // names the source VM.
            Perform(VMOperationType.VM_CLONE, "<VMOpReq><vmInfo><vm><vmName>XmlClone</vmName><vmGUID /></vm>" + location.Replace("H0", "H1") +
                "</vmInfo><vmEntity><vmName>XmlCreated</vmName><vmGUID /></vmEntity></VMOpReq>", 0);
            Assert.Equal("DC0_C0_H1", Vms("XmlClone").Single().hostName);

            // The clone's uuid is looked up and passed as vmGUID.
            Perform(VMOperationType.VM_RECONFIG, VmOp("XmlClone", "<numberOfCPUs>2</numberOfCPUs><memory>128</memory>", Vms("XmlClone").Single().strUuid), 0);
            Assert.Equal(2, Vms("XmlClone").Single().numOfCPU);

            // The password is encrypted with DPAPI at machine scope, then base64-encoded, and that
            // text is base64-encoded again for the request.
            byte[] password = ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine);
            // The VM is powered off before the customize request is sent.
            Perform(VMOperationType.VM_POWER_OFF, VmOp("DC0_C0_RP0_VM1"), 0);
            Perform(VMOperationType.VM_CUSTOMIZE, "<VMOpReq><vmInfo><vm><vmName>DC0_C0_RP0_VM1</vmName><vmGUID>" + Vms("DC0_C0_RP0_VM1").Single().strUuid +
                "</vmGUID></vm><numberOfNICs>1</numberOfNICs></vmInfo><password><password>" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(password))) + "</password></password></VMOpReq>", 0);

            Perform(VMOperationType.VM_DELETE, VmOp("XmlClone", "", Vms("XmlClone").Single().strUuid), 0);
            Assert.Empty(Vms("XmlClone"));
        }

        [Fact]
        public void CreatesRevertsAndDeletesASnapshot()
        {
            Perform(VMOperationType.VM_CREATE_SNAP, Snap("DC0_C0_RP0_VM0", "xmlsnap"), 0);
            // Reads the snapshot reference so that revert and delete can name it by moRef.
            Vim25Api.ManagedObjectReference snapshot = m_wrapper._GetSnapshotMorefFromVMMorefBySnapName(Vms("DC0_C0_RP0_VM0").Single().moRef, "xmlsnap");
            Perform(VMOperationType.VM_REVERT_SNAP, Snap("DC0_C0_RP0_VM0", "xmlsnap", snapshot), 0);
            Perform(VMOperationType.VM_DELETE_SNAP, Snap("DC0_C0_RP0_VM0", "xmlsnap", snapshot), 0);
            Assert.Null(m_wrapper._GetSnapshotMorefFromVMMorefBySnapName(Vms("DC0_C0_RP0_VM0").Single().moRef, "xmlsnap"));
            // Deleting the same snapshot again gives e_OperationFailed; an asynchronous revert
            // with an empty snapshot name gives SNAPSHOT_NOT_FOUND.
            Perform(VMOperationType.VM_DELETE_SNAP, Snap("DC0_C0_RP0_VM0", "xmlsnap", snapshot), (int)ErrorType.e_OperationFailed);
            Perform(VMOperationType.VM_REVERT_SNAP, Snap("DC0_C0_RP0_VM1", ""), (int)ErrorType.SNAPSHOT_NOT_FOUND, (long)CVOperationFramework.Asynchronous);
        }

        [Fact]
        public void GivesTheBackupInfoOfAVMFromTheRequestsSession()
        {
            SVMInfoLib vm = Vms("DC0_H0_VM1").Single();
            // The header carries the fixture URL, the wrapper's session cookie and a moref written
            // as VirtualMachine: followed by the id; the reply's vmEntity names the VM.
            XElement entity = Perform(VMOperationType.GET_VM_INFO, "<GetVMBackupInfoReq><header><serviceURL>" + m_vc.Url + "</serviceURL><sessionId>" +
                m_wrapper.GetSessionCookie() + "</sessionId><moRef>VirtualMachine:" + vm.strMoRef + "</moRef></header></GetVMBackupInfoReq>", 0).Element("vmEntity");
            Assert.Equal("DC0_H0_VM1", entity.Element("vmName").Value);
            Assert.Equal(vm.strUuid, entity.Element("vmGUID").Value);
        }

        [Fact]
        public void RegistersDescribesAndUnregistersAPlugin()
        {
            Perform(VMOperationType.PLUGIN_OPERATION, Plugin("REGISTER"), 0);
            // Registering the same key twice gives PLUGIN_ALREADY_REGISTERED; after unregistering,
            // both a lookup and a second unregister give PLUGIN_NOT_FOUND.
            Perform(VMOperationType.PLUGIN_OPERATION, Plugin("REGISTER"), (int)ErrorType.PLUGIN_ALREADY_REGISTERED);
            XElement plugin = Perform(VMOperationType.PLUGIN_OPERATION, Plugin("GET_INFO"), 0).Element("plugin");
            Assert.Equal("Backup", plugin.Element("label").Value);
            Assert.Equal("https://127.0.0.1/plugin.xml", plugin.Element("xmlurl").Value);
            Perform(VMOperationType.PLUGIN_OPERATION, Plugin("UNREGISTER"), 0);
            Perform(VMOperationType.PLUGIN_OPERATION, Plugin("GET_INFO"), (int)ErrorType.PLUGIN_NOT_FOUND);
            Perform(VMOperationType.PLUGIN_OPERATION, Plugin("UNREGISTER"), (int)ErrorType.PLUGIN_NOT_FOUND);
        }

        [Fact]
        public void RefusesAnUnknownVMBadInputAndAnUnknownOperation()
        {
            Perform(VMOperationType.VM_POWER_ON, VmOp("NoSuchVM"), (int)ErrorType.e_OperationFailed);
            // Truncated XML gives VM_RESCAN_EXCEPTION, and an empty header gives
            // e_InvalidInputArgs.
            Perform(VMOperationType.VM_POWER_ON, "<VMOpReq><vmInfo>", (int)ErrorType.VM_RESCAN_EXCEPTION);
            Perform(VMOperationType.GET_VM_INFO, "<GetVMBackupInfoReq><header /></GetVMBackupInfoReq>", (int)ErrorType.e_InvalidInputArgs);
            string output = "unchanged";
            // An unknown operation number returns 0 and leaves output unchanged; Perform is not
            // used because there is no output to parse.
            Assert.Equal(0, m_wrapper.PerformVMOperation(999, 0, VmOp("DC0_H0_VM0"), ref output, 0));
            Assert.Equal("unchanged", output);
        }
    }
}
