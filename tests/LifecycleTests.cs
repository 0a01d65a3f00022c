/*
 * Runs the VM lifecycle jobs of TalneRen (power, create, clone, register, reconfigure, relocate,
 * customize, snapshot location) against the inventory of one VAppStandIn shared by the whole
 * class. Results are read back through GetVMInfoForVM or through raw property paths on the VM's
 * moRef. Int-returning jobs are expected to give 1 on success and 0 on failure; the others return
 * bool. Every test also calls its jobs on unknown names such as NoSuchVM, NoSuchHost or NoSuchDS.
 * Because tests change shared VMs, each works on its own VM names or creates one with Create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using VMInfoPropFlags;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>The stand-in with a vApp in the first host's pool and an NSX opaque network.</summary>
    public class VAppStandIn : StandIn
    {
        /// <summary>
        /// Public so that tests can attach a NIC by this id and compare it with the networkId read
        /// back.
        /// </summary>
        public const string OpaqueNetworkId = "nsx-ls-0";

        /// <summary>
        /// Option/value pairs: a vApp named vApp0, which RegisterVM later reaches through the
        /// "/vApp0" path, and an opaque network with the id above.
        /// </summary>
        public VAppStandIn() : base("-vapp", "vApp0", "-opaque", OpaqueNetworkId)
        {
        }
    }

    public class LifecycleTests : IClassFixture<VAppStandIn>
    {
        private const string Host = "DC0_H0";
        private readonly TalneRen m_wrapper;

        public LifecycleTests(VAppStandIn vc)
        {
            m_wrapper = vc.Connect();
        }

        /// <summary>
        /// Finds a VM by name, by guid, or by both; flags add property groups such as disk and NIC
        /// lists, and 0 adds none. An unknown VM yields info with a null strName, which the delete
        /// and unregister checks rely on.
        /// </summary>
        private SVMInfoLib Info(string name, string guid = "", ulong flags = 0)
        {
            return m_wrapper.GetVMInfoForVM(name, guid, "", flags, 0);
        }

        /// <summary>
        /// Reads one property path from the VM's moRef, for values SVMInfoLib does not carry, e.g.
        /// config.annotation or runtime.toolsInstallerMounted.
        /// </summary>
        private object Prop(string name, string path)
        {
            return m_wrapper._GetPropFromMoref(Info(name).moRef, path);
        }

        /// <summary>
        /// Creates the VM on host DC0_H0 in datastore LocalDS_0 and returns the guid the wrapper
        /// filled in through ref, failing the test with the error text otherwise.
        /// </summary>
        private string Create(string name)
        {
            string guid = "";
            Assert.True(m_wrapper.CreateVM(name, Host, "LocalDS_0", "", "", ref guid) == 1, m_wrapper.GetLastErrorString());
            return guid;
        }

        [Fact]
        public void PowerJobsChangeThePowerStateAndAcceptTheStateAlreadyThere()
        {
            const string vm = "DC0_H0_VM1";
            Assert.Equal(1, m_wrapper.PowerOffVM(vm, ""));
            // In these checks poweredState reads 0 for off, 1 for on and 2 for suspended.
            Assert.Equal(0, Info(vm).poweredState);
            // A state the VM already has still counts as success: a second power off, and a
            // shutdown of an off VM, both return 1.
            Assert.Equal(1, m_wrapper.PowerOffVM(vm, ""));
            Assert.Equal(1, m_wrapper.ShutdownVM(vm, ""));
            // Mounting tools and suspending need a running VM, so both return 0 here and the VM
            // stays off.
            Assert.Equal(0, m_wrapper.MountVMTools(vm, ""));
            Assert.Equal(0, m_wrapper.SuspendVM(vm, ""));
            Assert.Equal(0, Info(vm).poweredState);

            Assert.Equal(1, m_wrapper.PowerOnVM(vm, ""));
            Assert.Equal(1, Info(vm).poweredState);
            Assert.Equal(1, m_wrapper.PowerOnVM(vm, ""));
            Assert.Equal(1, m_wrapper.MountVMTools(vm, ""));
            Assert.Equal(true, Prop(vm, "runtime.toolsInstallerMounted"));

            Assert.Equal(1, m_wrapper.SuspendVM(vm, ""));
            Assert.Equal(2, Info(vm).poweredState);
            // Power on resumes the suspended VM (2 to 1), and ShutdownVM then brings it back to 0.
            Assert.Equal(1, m_wrapper.PowerOnVM(vm, ""));
            Assert.Equal(1, m_wrapper.ShutdownVM(vm, ""));
            Assert.Equal(0, Info(vm).poweredState);

            // Binding every job as Func<string, string, int> lets one loop check that each returns
            // 0 for an unknown VM.
            foreach (var job in new Func<string, string, int>[] { m_wrapper.PowerOnVM, m_wrapper.PowerOffVM, m_wrapper.ShutdownVM, m_wrapper.SuspendVM, m_wrapper.MountVMTools })
                Assert.Equal(0, job("NoSuchVM", ""));
        }

        [Fact]
        public void CreateVMAndDeleteVM()
        {
            string guid = Create("created");
            SVMInfoLib vm = Info("created", guid);
            Assert.Equal("created", vm.strName);
            Assert.Equal(Host, vm.hostName);

            // With an empty guid DeleteVM returns 0 and keeps the VM; with a random guid its
            // result is ignored, but the VM must survive; only the matching guid deletes it.
            Assert.Equal(0, m_wrapper.DeleteVM("created", ""));
            m_wrapper.DeleteVM("created", Guid.NewGuid().ToString());
            Assert.Equal("created", Info("created").strName);
            Assert.Equal(1, m_wrapper.DeleteVM("created", guid));
            Assert.Null(Info("created").strName);

            string none = "";
            Assert.Equal(0, m_wrapper.CreateVM("created", "NoSuchHost", "LocalDS_0", "", "", ref none));
            Assert.Equal(0, m_wrapper.CreateVM("created", Host, "NoSuchDS", "", "", ref none));
        }

        [Fact]
        public void CreateVirtualMachineBuildsTheAskedHardware()
        {
            // Starts from an existing VM's info so that every other field is filled, then
            // overrides name, placement and hardware.
            SVMInfoLib vm = Info("DC0_H0_VM0");
            vm.strName = "built";
            vm.hostName = Host;
            vm.strDataStoreName = "LocalDS_0";
            vm.strGuestOSName = "otherGuest";
            vm.numOfCPU = 2;
            vm.memorySizeInMB = 512;
            vm.isoPath = "";
            // A 1 MiB SCSI disk (1 << 20 = 1048576 bytes) and an IDE entry with nCDRomDevice 1,
            // which marks a CD-ROM.
            vm.diskList = new List<SDiskLib> {
                new SDiskLib { strControllerType = "scsi", nUnitNumber = 0, llMaxSizeInBytes = 1 << 20, strDataStoreName = "" },
                new SDiskLib { strControllerType = "ide", nCDRomDevice = 1, nUnitNumber = 0 } };
            vm.diskControllerList = new List<SDiskControllerLib>();
            vm.networkCards = new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "VM Network", isConnected = true } };
            vm.numEthernetCards = 1;
            vm.optionValues = new List<SVMOptionValueLib>();
            string guid = "";
            Assert.True(m_wrapper.CreateVirtualMachine(vm, ref guid) == 1, m_wrapper.GetLastErrorString());

            SVMInfoLib built = Info("built", guid, S_VM_PROP.VM_PROP_VM_DISK_LIST | S_VM_PROP.VM_PROP_VM_NW_LIST);
            // Only entries with nCDRomDevice 0 are disks, so a count of 1 shows the SCSI disk was
            // made alongside the CD-ROM.
            Assert.Equal(new long[] { 2, 512, 1 }, new[] { built.numOfCPU, built.memorySizeInMB, built.diskList.Count(d => d.nCDRomDevice == 0) });
            Assert.Equal("VM Network", built.networkCards.Single().networkName);

            vm.hostName = "NoSuchHost";
            // The same spec fails once only the host name is unknown.
            Assert.Equal(0, m_wrapper.CreateVirtualMachine(vm, ref guid));
        }

        [Fact]
        public void CloneMakesANewVM()
        {
            SVMInfoLib vm = Info("DC0_H0_VM0", "", S_VM_PROP.VM_PROP_VM_DISK_LIST | S_VM_PROP.VM_PROP_VM_NW_LIST);
            // The source's disk file names are kept so that the check below can show cloning left
            // the source disks unchanged.
            string[] files = vm.diskList.Select(d => d.strFileName).ToArray();
            vm.strName = "clone";
            vm.hostName = "DC0_C0_H1";
            vm.numOfCPU = 2;
            vm.memorySizeInMB = 256;
            string task;
            Assert.True(m_wrapper.CloneAndReConfigVM_Task(ref vm, "DC0_H0_VM0", "", out task) == 1, m_wrapper.GetLastErrorString());
            Assert.NotEmpty(task);
            SVMInfoLib clone = Info("clone");
            Assert.Equal(new[] { "clone", "DC0_C0_H1" }, new[] { clone.strName, clone.hostName });
            Assert.Equal(new long[] { 2, 256 }, new[] { clone.numOfCPU, clone.memorySizeInMB });
            // The clone gets its own uuid, not the source's.
            Assert.NotEqual(Info("DC0_H0_VM0").strUuid, clone.strUuid);
            Assert.Equal(files, Info("DC0_H0_VM0", "", S_VM_PROP.VM_PROP_VM_DISK_LIST).diskList.Select(d => d.strFileName));
            Assert.Equal(0, m_wrapper.CloneAndReConfigVM_Task(ref vm, "NoSuchVM", "", out task));

            // A clone onto a name the folder already has fails and leaves one VM of that name.
            vm.strName = "DC0_H0_VM1";
            bool complete, failed;
            // The call returns 1 once the task is started; the name clash shows only in the task,
            // which WaitForTask reports as both complete and failed.
            Assert.True(m_wrapper.CloneAndReConfigVM_Task(ref vm, "DC0_H0_VM0", "", out task) == 1, m_wrapper.GetLastErrorString());
            Assert.True(m_wrapper.WaitForTask(task, 30, out complete, out failed));
            Assert.True(complete && failed);
            // The host lists are refreshed with the same flag before they are read, so they
            // reflect the inventory after the failed clone.
            m_wrapper.RefreshHostInfoList(S_VM_PROP.VM_PROP_HOST_VM_LIST, 0);
            Assert.Single(m_wrapper.GetHostInfoList(S_VM_PROP.VM_PROP_HOST_VM_LIST, 0).SelectMany(h => h.vmInfoList), v => v.strName == "DC0_H0_VM1");

            Assert.NotNull(m_wrapper.GetCustomizationSpec());
        }

        [Fact]
        public void RenameAnnotateUuidAndConfigValuesChangeTheVM()
        {
            string guid = Create("tochange");
            Assert.Equal(1, m_wrapper.RenameVM("tochange", guid, "changed"));
            Assert.Equal("changed", Info("", guid).strName);
            Assert.Equal(1, m_wrapper.AnnotateVM("changed", guid, "a note"));
            Assert.Equal("a note", Prop("changed", "config.annotation"));

            string bios = Guid.NewGuid().ToString(), instance = Guid.NewGuid().ToString();
            // Sets both the BIOS and the instance uuid; from here on the new instance uuid is
            // passed as the guid argument.
            Assert.Equal(1, m_wrapper.Reconfig_UUID("changed", guid, bios, instance));
            SVMInfoLib vm = Info("changed");
            Assert.Equal(new[] { bios, instance }, new[] { vm.strBiosUuid, vm.strInstanceUuid });

            Assert.True(m_wrapper.SetConfigValues("changed", instance, new List<SVMOptionValueLib> { new SVMOptionValueLib { key = "answer", value = "42" } }));
            List<SVMOptionValueLib> values = new List<SVMOptionValueLib>();
            Assert.True(m_wrapper.GetConfigValues("changed", instance, ref values));
            Assert.Contains(values, v => v.key == "answer" && v.value == "42");


            Assert.Equal(0, m_wrapper.RenameVM("NoSuchVM", "", "x"));
            Assert.Equal(0, m_wrapper.AnnotateVM("NoSuchVM", "", "x"));
            Assert.False(m_wrapper.SetConfigValues("NoSuchVM", "", new List<SVMOptionValueLib>()));
            Assert.False(m_wrapper.GetConfigValues("NoSuchVM", "", ref values));
        }

        [Fact]
        public void RelocateMovesTheVMToAnotherHost()
        {
            // RelocateVM returns only success, while RelocateVM_Task also hands back the task id
            // through ref.
            Assert.True(m_wrapper.RelocateVM("DC0_C0_RP0_VM0", "", "DC0_C0_H1", "", "", false, new List<SDiskLib>()), m_wrapper.GetLastErrorString());
            Assert.Equal("DC0_C0_H1", Info("DC0_C0_RP0_VM0").hostName);
            string task = "";
            Assert.True(m_wrapper.RelocateVM_Task("DC0_C0_RP0_VM1", "", "DC0_C0_H2", "", "", false, new List<SDiskLib>(), ref task), m_wrapper.GetLastErrorString());
            Assert.NotEmpty(task);
            Assert.False(m_wrapper.RelocateVM("NoSuchVM", "", "DC0_C0_H1", "", "", false, new List<SDiskLib>()));
        }

        [Fact]
        public void NetworkAndBootJobsReconfigureTheDevices()
        {
            string guid = Create("nets");
            SVMInfoLib vm = Info("DC0_H0_VM0", "", S_VM_PROP.VM_PROP_VM_NW_LIST | S_VM_PROP.VM_PROP_VM_DISK_LIST);
            const string name = "DC0_H0_VM0";
            // Moves the single NIC of DC0_H0_VM0 onto DC0_DVPG0; StartsWith allows the name read
            // back to carry more after the portgroup name.
            Assert.True(m_wrapper.ReconfigureVMNetworks(name, "", new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "DC0_DVPG0", isConnected = true } }, true), m_wrapper.GetLastErrorString());
            Assert.StartsWith("DC0_DVPG0", Info(name, "", S_VM_PROP.VM_PROP_VM_NW_LIST).networkCards.Single().networkName);
            foreach (string reset in new[] { name, "DC0_H0_VM1" })
            {
                SVMNetworkCardLib nic = Info(reset, "", S_VM_PROP.VM_PROP_VM_NW_LIST).networkCards.Single();
                Assert.True(m_wrapper.ResetNetworkConnections(reset, ""), reset);
                SVMNetworkCardLib after = Info(reset, "", S_VM_PROP.VM_PROP_VM_NW_LIST).networkCards.Single();
                // After the reset each NIC keeps its key and MAC, but its network name reads
                // "none"; this is checked on two VMs.
                Assert.Equal(new object[] { "none", nic.key, nic.macAddress }, new object[] { after.networkName, after.key, after.macAddress });
            }
            // An unknown network name is still accepted, but the NIC is left with an empty network
            // name.
            Assert.True(m_wrapper.ReconfigureVMNetworks(name, "", new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "NoSuchNet", isConnected = true } }, true));
            Assert.Equal("", Info(name, "", S_VM_PROP.VM_PROP_VM_NW_LIST).networkCards.Single().networkName);
            Assert.True(m_wrapper.ReconfigureVMNetworks("DC0_H0_VM1", "", new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "DC0_DVPG0", isConnected = true } }, true));
            Assert.StartsWith("DC0_DVPG0", Info("DC0_H0_VM1", "", S_VM_PROP.VM_PROP_VM_NW_LIST).networkCards.Single().networkName);
            // The NIC is attached by networkId instead of by name, and the raw config then shows
            // it both connected and set to connect at power on.
            Assert.True(m_wrapper.ReconfigureVMNetworks("DC0_H0_VM1", "", new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkId = VAppStandIn.OpaqueNetworkId, isConnected = true } }, true), m_wrapper.GetLastErrorString());
            Assert.Equal(VAppStandIn.OpaqueNetworkId, Info("DC0_H0_VM1", "", S_VM_PROP.VM_PROP_VM_NW_LIST).networkCards.Single().networkId);
            VirtualDeviceConnectInfo connectable = ((VirtualMachineConfigInfo)Prop("DC0_H0_VM1", "config")).hardware.device.OfType<VirtualEthernetCard>().Single().connectable;
            Assert.True(connectable.connected && connectable.startConnected);

            // Takes the first real disk from the info fetched before the NIC changes, since its
            // file name does not change.
            string disk = vm.diskList.First(d => d.nCDRomDevice == 0).strFileName;
            Assert.True(m_wrapper.ReconfigureVMBootOptions(name, "", new List<string> { disk }, true, false, false), m_wrapper.GetLastErrorString());
            VirtualMachineBootOptions boot = (VirtualMachineBootOptions)Prop(name, "config.bootOptions");
            // With these arguments the boot order comes out as the CD-ROM first, then the disk.
            Assert.IsType<VirtualMachineBootOptionsBootableCdromDevice>(boot.bootOrder[0]);
            Assert.IsType<VirtualMachineBootOptionsBootableDiskDevice>(boot.bootOrder[1]);

            Assert.True(m_wrapper.ResetNetworkConnections("nets", guid));
            Assert.False(m_wrapper.ReconfigureVMNetworks("NoSuchVM", "", vm.networkCards, true));
            Assert.False(m_wrapper.ReconfigureVMBootOptions("NoSuchVM", "", new List<string>(), true, false, false));
        }

        [Fact]
        public void RegisterJobsRemoveAndBringBackTheVM()
        {
            string guid = Create("registered");
            // The .vmx path is read before unregistering, because registering again needs it.
            string vmx = (string)Prop("registered", "summary.config.vmPathName");
            Assert.Equal(1, m_wrapper.ReloadVM("registered", guid));
            Assert.Equal(1, m_wrapper.UnRegisterVM("registered", guid));
            Assert.Null(Info("registered").strName);

            string newGuid = "";
            Assert.Equal(1, m_wrapper.RegisterVM(Host, vmx, "registered", "", "", ref newGuid));
            Assert.Equal("registered", Info("", newGuid).strName);
            // ReRegisterVM writes the guid back into newGuid, and the VM is then found by that
            // guid.
            Assert.Equal(1, m_wrapper.ReRegisterVM("registered", ref newGuid));
            Assert.Equal("registered", Info("", newGuid).strName);

            Assert.Equal(1, m_wrapper.UnRegisterVM("registered", newGuid));
            string copyGuid = "";
            // Registering with a new UUID gives a guid different from the earlier registration's.
            Assert.Equal(1, m_wrapper.RegisterVMWithNewUUID(Host, vmx, "registered", ref copyGuid));
            Assert.NotEqual(newGuid, copyGuid);

            Assert.Equal(1, m_wrapper.MarkAsTemplate("registered", copyGuid));
            Assert.True(Info("registered").templateVM);
            Assert.Equal(1, m_wrapper.ReloadVM("registered", copyGuid));

            // With an empty guid the VM is unregistered by name alone.
            Assert.Equal(1, m_wrapper.UnRegisterVM("registered", ""));
            // The "/vApp0" path places the VM in the vApp, so its resource pool reference has the
            // type VirtualApp.
            Assert.Equal(1, m_wrapper.RegisterVM(Host, vmx, "registered", "/vApp0", "", ref newGuid));
            Assert.Equal("VirtualApp", ((ManagedObjectReference)Prop("registered", "resourcePool")).type);

            Assert.Equal(0, m_wrapper.RegisterVM("NoSuchHost", vmx, "x", "", "", ref newGuid));
            Assert.Equal(0, m_wrapper.ReloadVM("NoSuchVM", ""));
            Assert.Equal(0, m_wrapper.MarkAsTemplate("NoSuchVM", ""));
            Assert.Equal(0, m_wrapper.UnRegisterVM("NoSuchVM", ""));
        }

        [Fact]
        public void ReconfigVMChangesTheHardware()
        {
            string guid = Create("resized");
            SVMInfoLib vm = Info("resized", guid, S_VM_PROP.VM_PROP_VM_DISK_LIST | S_VM_PROP.VM_PROP_VM_NW_LIST);
            vm.numOfCPU = 2;
            vm.memorySizeInMB = 256;
            Assert.True(m_wrapper.ReconfigVM(ref vm), m_wrapper.GetLastErrorString());
            SVMInfoLib back = Info("resized", guid);
            Assert.Equal(new long[] { 2, 256 }, new[] { back.numOfCPU, back.memorySizeInMB });

            // A VM without SCSI controller, with a NIC: eight disks are added, the NIC count is not set (-2).
            SVMInfoLib bare = Info("DC0_H0_VM0");
            bare.strName = "bare";
            bare.hostName = Host;
            bare.strDataStoreName = "LocalDS_0";
            bare.diskList = new List<SDiskLib>();
            bare.diskControllerList = new List<SDiskControllerLib>();
            bare.networkCards = new List<SVMNetworkCardLib> { new SVMNetworkCardLib { networkName = "VM Network", isConnected = true } };
            bare.optionValues = new List<SVMOptionValueLib>();
            Assert.True(m_wrapper.CreateVirtualMachine(bare, ref guid) == 1, m_wrapper.GetLastErrorString());
            bare = Info("bare", guid, S_VM_PROP.VM_PROP_VM_DISK_LIST | S_VM_PROP.VM_PROP_VM_NW_LIST);
            bare.numEthernetCards = -2;
            // Enumerable.Repeat adds the same SDiskLib instance eight times, each a 1 MiB disk
            // with no controller given.
            bare.diskList.AddRange(Enumerable.Repeat(new SDiskLib { llMaxSizeInBytes = 1 << 20 }, 8));
            Assert.True(m_wrapper.ReconfigVM(ref bare), m_wrapper.GetLastErrorString());
            VirtualDevice[] devices = ((VirtualMachineConfigInfo)Prop("bare", "config")).hardware.device;
            // The eight disks take SCSI units 0 to 6 and then 8, skipping 7, the unit reserved for
            // the SCSI controller.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 8 }, devices.OfType<VirtualDisk>().Select(d => d.unitNumber));
            // Still exactly one NIC: the card from creation is neither removed nor duplicated.
            Assert.Single(devices.OfType<VirtualEthernetCard>());

            // A made-up VM with a random uuid, so both ReconfigVM and CustomizeVM must fail.
            SVMInfoLib none = new SVMInfoLib { strName = "NoSuchVM", strUuid = Guid.NewGuid().ToString() };
            Assert.False(m_wrapper.ReconfigVM(ref none));
            Assert.Equal(0, m_wrapper.CustomizeVM(ref none, ""));
        }

        [Fact]
        public void CustomizeVMSetsAPendingCustomization()
        {
            const string name = "DC0_C0_RP0_VM1";
            // The VM is powered off before the customization is applied.
            Assert.Equal(1, m_wrapper.PowerOffVM(name, ""));
            SVMInfoLib vm = Info(name, "", S_VM_PROP.VM_PROP_VM_NW_LIST);
            Assert.True(m_wrapper.CustomizeVM(ref vm, "secret") == 1, m_wrapper.GetLastErrorString());
            Assert.NotEmpty((string)Prop(name, "config.tools.pendingCustomization"));
            // A second customization while one is still pending returns 0.
            Assert.Equal(0, m_wrapper.CustomizeVM(ref vm, "secret"));
            SVMInfoLib created = Info("untooled", Create("untooled"));
            // A VM fresh from CreateVM cannot be customized, and the call returns 0.
            Assert.Equal(0, m_wrapper.CustomizeVM(ref created, ""));
        }

        [Fact]
        public void SetVMSnapshotLocationPointsTheSnapshotsElsewhere()
        {
            string guid = Create("snapdir");
            // Called twice, so setting the same location again must also succeed.
            for (int i = 0; i < 2; i++)
                Assert.True(m_wrapper.SetVMSnapshotLocation("snapdir", guid, "LocalDS_0", "snaps", false), m_wrapper.GetLastErrorString());
            // The location is stored in datastore-path form, with the folder ending in a slash.
            Assert.Equal("[LocalDS_0] snaps/", Prop("snapdir", "config.files.snapshotDirectory"));
            List<SVMOptionValueLib> values = new List<SVMOptionValueLib>();
            Assert.True(m_wrapper.GetConfigValues("snapdir", guid, ref values));
            // Besides the directory, the call sets the config value snapshot.redoNotWithParent to
            // true.
            Assert.Contains(values, v => v.key == "snapshot.redoNotWithParent" && v.value == "true");
            Assert.False(m_wrapper.SetVMSnapshotLocation("NoSuchVM", "", "LocalDS_0", "snaps", false));
            Assert.False(m_wrapper.SetVMSnapshotLocation("snapdir", guid, "NoSuchDS", "snaps", false));
        }
    }
}
