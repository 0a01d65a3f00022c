/*
 * Checks TalneRen's host settings, networks, custom fields, alarms, extension and privilege calls
 * against the StandIn fixture. Each test opens its own TalneRen connection. Admin opens a second,
 * plain SvcConnection with the same credentials, so a test can change an alarm's status, disabled
 * methods or permissions directly through the vSphere service and then see whether the wrapper
 * reports the change. PrivilegeTests reuses Admin to cut the user's role on the root folder and
 * checks which privileges the verification calls report as missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CVVSWrapperLibManaged;
using Vim25Api;
using VMInfoPropFlags;
using Xunit;

namespace VISDKWrapper.Tests
{
    public class HostSettingsTests : IClassFixture<StandIn>
    {
        private const string VM = "DC0_H0_VM0";
        private const string Host = "DC0_H0";
        /// <summary>
        /// A per-host advanced option: changing it on DC0_H0 leaves DC0_C0_H1 at "info".
        /// </summary>
        private const string LogLevel = "Config.HostAgent.log.level";
        private readonly StandIn m_vc;

        public HostSettingsTests(StandIn vc)
        {
            m_vc = vc;
        }

        // A connection of the test's own, playing the administrator or an extension.
        internal static SvcConnection Admin(StandIn vc)
        {
            // Fails the test at once if the second connection cannot log in; the method is
            // internal static so PrivilegeTests can share it.
            SvcConnection admin = new SvcConnection("ServiceInstance", new EvDebugWrapperNative("tests", "VISDKWrapperTests", 1));
            Assert.True(admin.Connect(vc.Url, vc.User, vc.Password));
            return admin;
        }

        [Fact]
        public void HostConfigValuesAreReadAndSet()
        {
            TalneRen vc = m_vc.Connect();
            string value;
            Assert.Equal(1, vc.GetHostConfigValue(Host, LogLevel, out value));
            Assert.Equal("info", value);
            Assert.Equal(1, vc.SetHostConfigValue(Host, LogLevel, "verbose"));
            Assert.Equal(1, vc.GetHostConfigValue(Host, LogLevel, out value));
            Assert.Equal("verbose", value);
            Assert.Equal(1, vc.GetHostConfigValue("DC0_C0_H1", LogLevel, out value));
            Assert.Equal("info", value);
            // Passed as null and filled by the call with every option of the host.
            List<SVMOptionValueLib> values = null;
            Assert.Equal(1, vc.GetHostConfigValues(Host, ref values));
            Assert.Equal("verbose", values.Single(v => v.key == LogLevel).value);

            // An unknown option or host makes the setter and the getters return 0.
            Assert.Equal(0, vc.SetHostConfigValue(Host, "Config.NoSuchOption", "1"));
            Assert.Equal(0, vc.SetHostConfigValue("NoSuchHost", LogLevel, "info"));
            Assert.Equal(0, vc.GetHostConfigValue("NoSuchHost", LogLevel, out value));
            Assert.Equal(0, vc.GetHostConfigValues("NoSuchHost", ref values));
        }

        [Fact]
        public void VirtualNetworksAreAddedAndRemoved()
        {
            TalneRen vc = m_vc.Connect();
            string[] hosts = { Host, "DC0_C0_H0" };
            // Reads only the host's network list, selected by VM_PROP_HOST_NW_LIST, and checks for
            // the network name.
            Func<string, bool> listed = h => vc.GetHostInfoForHost(h, (ulong)S_VM_PROP.VM_PROP_HOST_NW_LIST, 0)
                .nwList.Any(n => n.strNetworkName == "Backup Network");
            // The second round passes only if removal fully undoes an add, since adding the same
            // name to a host that already has it returns false.
            for (int round = 0; round < 2; round++)
            {
                Assert.All(hosts, h => Assert.True(vc.AddVirtualNetwork("Backup Network", h)));
                Assert.Equal(new[] { true, true }, hosts.Select(listed));
                Assert.False(vc.AddVirtualNetwork("Backup Network", Host));
                Assert.True(vc.RemoveVirtualNetwork("Backup Network", Host));
                // Removal is per host: DC0_H0 drops the network while DC0_C0_H0 still lists it.
                Assert.Equal(new[] { false, true }, hosts.Select(listed));
                Assert.True(vc.RemoveVirtualNetwork("Backup Network", hosts[1]));
            }
            // After both rounds neither host has the network, so removing it again fails, as does
            // any call on an unknown host.
            Assert.False(vc.RemoveVirtualNetwork("Backup Network", Host));
            Assert.False(vc.AddVirtualNetwork("Backup Network", "NoSuchHost"));
            Assert.False(vc.RemoveVirtualNetwork("Backup Network", "NoSuchHost"));
        }

        [Fact]
        public void CustomFieldsAreAddedSetAndRead()
        {
            TalneRen vc = m_vc.Connect();
            Assert.Equal(1, vc.AddCustomField("Owner"));
            // Adding a field that already exists still returns 1, and a second SetCustomField
            // overwrites the first value.
            Assert.Equal(1, vc.AddCustomField("Owner"));
            Assert.Equal(1, vc.SetCustomField(VM, "", "Owner", "nobody"));
            Assert.Equal(1, vc.SetCustomField(VM, "", "Owner", "backup team"));
            string value = "";
            Assert.Equal(1, vc.GetCustomField(VM, "", "Owner", ref value));
            Assert.Equal("backup team", value);

            // A second backup replaces the first one's stamps.
            Assert.Equal(1, vc.SetBackupStatusCustomField(VM, "", "client", "set", "subclient", 6, 0));
            // The value stamped here has to be replaced later by SetLastBackupCustomField. The
            // status text has the form "Backup Job ID [7]  Client: [...], Backup Set: [...],
            // Subclient: [...]", built from the latest call's arguments.
            Assert.Equal(1, vc.SetCustomField(VM, "", "Last Backup", "never"));
            Assert.Equal(1, vc.SetBackupStatusCustomField(VM, "", "client", "set", "subclient", 7, 0));
            Assert.Equal(1, vc.GetCustomField(VM, "", "Backup Status", ref value));
            Assert.Equal("Backup Job ID [7]  Client: [client], Backup Set: [set], Subclient: [subclient]", value);
            Assert.Equal(1, vc.SetLastBackupCustomField(VM, ""));
            Assert.Equal(1, vc.GetCustomField(VM, "", "Last Backup", ref value));
            // The stamp must parse as a date within the last five minutes.
            Assert.True(DateTime.Parse(value) > DateTime.Now.AddMinutes(-5));
            // The field set through SetCustomField is also returned in customAttributes when
            // VM_PROP_VM_ATTRIBUTES is requested.
            Assert.Equal("backup team", Assert.Single(vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.VM_PROP_VM_ATTRIBUTES, 0)
                .customAttributes, a => a.key == "Owner").value);

            Assert.Equal(0, vc.SetCustomField("NoSuchVM", "", "Owner", "x"));
            Assert.Equal(0, vc.GetCustomField("NoSuchVM", "", "Owner", ref value));
            Assert.Equal(0, vc.GetCustomField(VM, "", "NoSuchField", ref value));
        }

        [Fact]
        public void ClearVMAlarmsAcknowledgesAndClearsTheTriggeredAlarms()
        {
            TalneRen vc = m_vc.Connect();
            SvcConnection admin = Admin(m_vc);
            ManagedObjectReference vm = vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0).moRef;
            // Clearing succeeds even when no alarm is triggered.
            Assert.True(vc.ClearVMAlarms(VM, ""));
            ManagedObjectReference alarm = admin.Service.GetAlarm(admin.ServiceContent.alarmManager, null)[0];
            // Admin marks the first defined alarm red on the VM, so exactly one triggered state
            // exists before the clear.
            admin.Service.SetAlarmStatus(admin.ServiceContent.alarmManager, alarm, vm, ManagedEntityStatus.red);
            Assert.Single((AlarmState[])vc._GetPropFromMoref(vm, "triggeredAlarmState"));

            Assert.True(vc.ClearVMAlarms(VM, ""));
            Assert.Empty((AlarmState[])vc._GetPropFromMoref(vm, "triggeredAlarmState"));
            Assert.False(vc.ClearVMAlarms("NoSuchVM", ""));
        }

        [Fact]
        public void TheExtensionIsRegisteredAndManagesAVM()
        {
            TalneRen vc = m_vc.Connect();
            Assert.True(vc.RegisterCVViExtension());
            // Registering again returns true, just like the first time.
            Assert.True(vc.RegisterCVViExtension());
            Assert.True(vc.SetVMManagedByPelvevel(VM, ""));
            SVMInfoLib info = vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0);
            Assert.Equal(new[] { "com.pelvevel.vsa", "vm" }, new[] { info.managedBy, info.managedByType });

            string managedBy;
            Assert.False(vc.CheckCreateSnapshotMethodDisabled(VM, "", out managedBy));
            SvcConnection extension = Admin(m_vc);
            extension.Service.DisableMethods(extension.ServiceContent.authorizationManager, new[] { info.moRef },
                new[] { new DisabledMethodRequest { method = "CreateSnapshot_Task" } }, null, "com.pelvevel.vsa");
            // Once CreateSnapshot_Task is disabled by that extension, the check returns true and
            // sets managedBy to the extension's name.
            Assert.True(vc.CheckCreateSnapshotMethodDisabled(VM, "", out managedBy));
            Assert.Equal("Pelvevel", managedBy);

            Assert.True(vc.UnSetVMManagedByExtension(VM, ""));
            // Unsetting clears managedBy back to null.
            Assert.Null(vc.GetVMInfoForVM(VM, "", "", S_VM_PROP.MIN_VM_PROPS, 0).managedBy);
            Assert.False(vc.SetVMManagedByPelvevel("NoSuchVM", ""));
            Assert.False(vc.CheckCreateSnapshotMethodDisabled("NoSuchVM", "", out managedBy));
        }
    }

    public class PrivilegeTests : IClassFixture<StandIn>
    {
        private readonly StandIn m_vc;

        public PrivilegeTests(StandIn vc)
        {
            m_vc = vc;
        }

        [Fact]
        public void PrivilegeChecksFollowTheUsersRole()
        {
            TalneRen vc = m_vc.Connect();
            List<string> missing;
            // Under the user's full role, each verification returns true with an empty missing
            // list.
            Assert.True(vc.VerifyAccountForBackup(out missing) && missing.Count == 0);
            Assert.True(vc.VerifyAccountForRestore(out missing) && missing.Count == 0);
            Assert.True(vc.VerifyAccountForSnap(out missing) && missing.Count == 0);
            Assert.True(vc.CheckRelocatePrivilegeOnHost("DC0_H0"));

            // The user keeps only read access: the role's privileges decide.
            SvcConnection admin = HostSettingsTests.Admin(m_vc);
            admin.Service.SetEntityPermissions(admin.ServiceContent.authorizationManager, admin.ServiceContent.rootFolder,
                new[] { new Permission { principal = m_vc.User, roleId = -2, propagate = true } });
            // The verification still returns true with the reduced role; the missing list carries
            // the result and names privileges such as CreateSnapshot, but not System.Read.
            Assert.True(vc.VerifyAccountForBackup(out missing));
            Assert.Contains("VirtualMachine.State.CreateSnapshot", missing);
            Assert.DoesNotContain("System.Read", missing);
            Assert.True(vc.VerifyAccountForSnap(out missing));
            Assert.Contains("Host.Config.Storage", missing);
            // System.View is held and Global.CancelTask is not, so the check fails and the last
            // error holds just the missing privilege's name.
            Assert.False(vc.CheckPrivilegesOnObject(admin.ServiceContent.rootFolder, new[] { "System.View", "Global.CancelTask" }));
            Assert.Equal("Global.CancelTask", vc.GetLastErrorString());
            Assert.False(vc.CheckRelocatePrivilegeOnHost("DC0_H0"));
            Assert.False(vc.CheckRelocatePrivilegeOnHost("NoSuchHost"));
            // Without write privileges, adding a field returns 0 and registering the extension
            // returns false.
            Assert.Equal(0, vc.AddCustomField("Owner"));
            Assert.False(vc.RegisterCVViExtension());
        }
    }
}
