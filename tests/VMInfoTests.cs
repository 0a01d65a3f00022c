/*
 * Checks how TalneRen builds SVMInfoLib records for single VMs: which fields the S_VM_PROP flags
 * fill, how a VM is found by name, guid, moref or VMX path, and what comes back for names, hosts
 * and paths that do not exist. VMInfoTests share a plain StandIn and connect a fresh TalneRen in
 * each test. One test opens a second SvcConnection to set a permission directly, and
 * GetVMInfoForVM then reports it in owners. VMPowerOffTimeTests use a fixture started with the
 * option DC0_H0_VM1=5h to check the power-off time that two different calls read.
 */
using System;
using System.Linq;
using CVVSWrapperLibManaged;
using Vim25Api;
using VMInfoPropFlags;
using Xunit;

namespace VISDKWrapper.Tests
{
    public class VMInfoTests : IClassFixture<StandIn>
    {
        private const string VM = "DC0_H0_VM0";
        private const string Host = "DC0_H0";
        private readonly StandIn m_vc;

        public VMInfoTests(StandIn vc)
        {
            m_vc = vc;
        }

        [Fact]
        public void GetVMInfoForVMFillsWhatTheFlagsAskFor()
        {
            TalneRen vc = m_vc.Connect();
            // With MIN_VM_PROPS the name is filled, while owners stays null and the inventory path
            // empty.
            SVMInfoLib bare = vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0);
            Assert.Equal(VM, bare.strName);
            Assert.Null(bare.owners);
            Assert.True(String.IsNullOrEmpty(bare.strInventoryPath));

            // An owner given read access on the VM itself, as a caller's administrator would set it.
            SvcConnection admin = new SvcConnection("ServiceInstance", new EvDebugWrapperNative("tests", "VISDKWrapperTests", 1));
            Assert.True(admin.Connect(m_vc.Url, m_vc.User, m_vc.Password));
            admin.Service.SetEntityPermissions(admin.ServiceContent.authorizationManager, bare.moRef,
                new[] { new Permission { principal = "backup", roleId = -2, propagate = true } });

            SVMInfoLib info = vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.VM_PROP_ALL, 0);
            Assert.Equal(new[] { Host, "DC0", "/DC0/vm", "[LocalDS_0] DC0_H0_VM0/DC0_H0_VM0.vmx" },
                new[] { info.hostName, info.strDataCenterName, info.strInventoryPath, info.strConfigFile });
            // This VM is on, and m_nPowerOffTimeInHours is -1 for it.
            Assert.Equal(1, info.poweredState);
            Assert.Equal(-1, info.m_nPowerOffTimeInHours);
            Assert.Single(info.diskList);
            Assert.Single(info.networkCards);
            Assert.NotEmpty(info.vmPaths);
            Assert.NotNull(info.customAttributes);
            SVMOwnerInfoLib owner = info.owners.Single(o => o.name == "backup");
            // The backup owner has read access without full access, and at least one other owner
            // has full access.
            Assert.True(owner.readAccess && !owner.fullAccess);
            Assert.Contains(info.owners, o => o.fullAccess);
        }

        [Fact]
        public void VMsAreFoundByGuidOfEitherKindByMorefAndByVMX()
        {
            TalneRen vc = m_vc.Connect();
            SVMInfoLib info = vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0);
            // In both UUID modes a lookup by either the instance or the BIOS uuid finds the same
            // VM; only strUuid changes, to the kind the mode selects.
            foreach (bool instance in new[] { true, false })
            {
                vc.SetUseInstanceUuid(instance);
                foreach (string guid in new[] { info.strInstanceUuid, info.strBiosUuid })
                    Assert.Equal(info.strMoRef, vc.GetVMInfoForVM("", guid, "", S_VM_PROP.MIN_VM_PROPS, 0).strMoRef);
                Assert.Equal(instance ? info.strInstanceUuid : info.strBiosUuid,
                    vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0).strUuid);
            }
            Assert.Equal(VM, vc.GetVMInfoForVMByMoref(info.strMoRef, S_VM_PROP.MIN_VM_PROPS, 0).strName);
            Assert.Equal(VM, vc.GetVMInfoForVMByVMX(info.strConfigFile, S_VM_PROP.MIN_VM_PROPS, 0).strName);

            // Unknown VMs give a record whose strName is null rather than a null record or an
            // exception, whether looked up by name, by name with guid and host, or by VMX path.
            Assert.Null(vc.GetVMInfoForVM("NoSuchVM", "", "", S_VM_PROP.VM_PROP_ALL, 0).strName);
            Assert.Null(vc.GetVMInfoForVM("NoSuchVM", Guid.NewGuid().ToString(), Host, S_VM_PROP.VM_PROP_ALL, 0).strName);
            Assert.Null(vc.GetVMInfoForVMByVMX("[LocalDS_0] NoSuchVM/NoSuchVM.vmx", S_VM_PROP.VM_PROP_ALL, 0).strName);
        }

        [Fact]
        public void GetVMInfoForVMSnapshotReadsTheLatestSnapshot()
        {
            TalneRen vc = m_vc.Connect();
            string snapshot = "";
            SVMInfoLib info = vc.GetVMInfoForVMSnapshot("DC0_H0_VM1", "", S_VM_PROP.VM_PROP_ALL, 0, ref snapshot);
            Assert.False(info.bIsSnapPresent);
            Assert.Equal(new[] { "DC0_H0_VM1", "" }, new[] { info.strName, snapshot });
            string task = "";
            Assert.Equal(1, vc.CreateBackupSnapshot("DC0_H0_VM1", "", false, false, ref task));
            // Polls up to 50 times at 100 ms, about five seconds, for the snapshot to appear;
            // Sleep sits in the loop's iterator, so it runs after each read.
            for (int i = 0; i < 50 && !info.bIsSnapPresent; i++, System.Threading.Thread.Sleep(100))
                info = vc.GetVMInfoForVMSnapshot("DC0_H0_VM1", "", S_VM_PROP.VM_PROP_VM_HOST_INFO | S_VM_PROP.VM_PROP_VM_CFG_FILE, 0, ref snapshot);
            Assert.True(info.bIsSnapPresent);
            // The ref argument comes back holding an id that starts with snapshot-.
            Assert.StartsWith("snapshot-", snapshot);
            Assert.Equal(new[] { "DC0_H0_VM1", Host, "DC0" }, new[] { info.strName, info.hostName, info.strDataCenterName });
        }

        [Fact]
        public void DoesVMExistAndCheckHostForVMNameLookOnTheHost()
        {
            TalneRen vc = m_vc.Connect();
            string uuid;
            // DoesVMExist returns true for a known host even when the VM is missing, giving an
            // empty uuid then; only the unknown host gives false.
            Assert.True(vc.DoesVMExist(VM, Host, "", "", out uuid));
            Assert.Equal(vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0).strUuid, uuid);
            Assert.True(vc.DoesVMExist("NoSuchVM", Host, "/DC0/vm", "", out uuid));
            Assert.Equal("", uuid);
            Assert.False(vc.DoesVMExist(VM, "NoSuchHost", "", "", out uuid));

            // CheckHostForVMName gives 1 or 0, and 0 both for a VM that is on another host and for
            // an unknown host.
            Assert.Equal(1, vc.CheckHostForVMName(Host, VM));
            Assert.Equal(0, vc.CheckHostForVMName(Host, "DC0_C0_RP0_VM0"));
            Assert.Equal(0, vc.CheckHostForVMName("NoSuchHost", VM));
        }

        [Fact]
        public void VerifyVMXVersionForHostAsksTheHostsConfigOptions()
        {
            TalneRen vc = m_vc.Connect();
            // Both the vmx-13 form and a bare number are accepted.
            Assert.True(vc.VerifyVMXVersionForHost("vmx-13", Host));
            Assert.True(vc.VerifyVMXVersionForHost("9", Host));
            Assert.False(vc.VerifyVMXVersionForHost("vmx-99", Host));
            Assert.False(vc.VerifyVMXVersionForHost("vmx-13", "NoSuchHost"));
        }

        [Fact]
        public void FindDiskControllerInfoNamesTheDisksController()
        {
            TalneRen vc = m_vc.Connect();
            SVMInfoLib info = vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0);
            // Reads the raw config to get the device array that FindDiskControllerInfo searches.
            VirtualDevice[] devices = ((VirtualMachineConfigInfo)vc._GetPropFromMoref(info.moRef, "config")).hardware.device;
            VirtualDisk disk = devices.OfType<VirtualDisk>().Single();
            string type = "", bus = "", scsiType = "";
            Assert.True(vc.FindDiskControllerInfo(disk.controllerKey, devices, ref type, ref bus, ref scsiType));
            // The disk's controller is reported as type scsi on bus 0, together with the
            // controller's class name.
            Assert.Equal(new[] { "scsi", "0", "ParaVirtualSCSIController" }, new[] { type, bus, scsiType });
            // A key that matches no device gives false.
            Assert.False(vc.FindDiskControllerInfo(-1, devices, ref type, ref bus, ref scsiType));
        }
    }

    public class PoweredOffStandIn : StandIn
    {
        public PoweredOffStandIn() : base("-poweredoff", "DC0_H0_VM1=5h") { }
    }

    public class VMPowerOffTimeTests : IClassFixture<PoweredOffStandIn>
    {
        private readonly StandIn m_vc;

        public VMPowerOffTimeTests(PoweredOffStandIn vc)
        {
            m_vc = vc;
        }

        [Fact]
        public void GetVMPowerOffTimeReadsThePowerOffEvent()
        {
            TalneRen vc = m_vc.Connect();
            int days = 0, hours = 0;
            // Returns 1 with hours set to 5, and GetVMInfoForVM with VM_PROP_VM_POWER_OFF_TIME
            // gives the same number.
            Assert.Equal(1, vc.GetVMPowerOffTime("DC0_H0_VM1", "", ref days, ref hours));
            Assert.Equal(5, hours);
            Assert.Equal(5, vc.GetVMInfoForVM("DC0_H0_VM1", "", "", S_VM_PROP.VM_PROP_VM_HOST_INFO | S_VM_PROP.VM_PROP_VM_POWER_OFF_TIME, 0).m_nPowerOffTimeInHours);
            // An unknown VM gives 0.
            Assert.Equal(0, vc.GetVMPowerOffTime("NoSuchVM", "", ref days, ref hours));
        }
    }
}
