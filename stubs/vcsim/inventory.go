package main

// What the simulator's inventory lacks against vCenter, for several jobs: each host's datastore browser is
// registered (the simulator leaves HostSystem.datastoreBrowser pointing at an unregistered object),
// VMware Tools are installed and, on a powered-on VM, running, a VM's config lists the datastores it uses
// (datastoreUrl, read fresh before each property read), and EnvironmentBrowser.QueryConfigOption
// answers with the guest OS descriptors and the hardware options of the asked hardware version.

import (
	"strconv"
	"strings"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/simulator/esx"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

const (
	toolsVersion       = "11269"
	toolsVersionNumber = 11269
)

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			browser := &simulator.HostDatastoreBrowser{}
			browser.Datastore = host.Datastore
			host.DatastoreBrowser = simulator.Map.Put(browser).Reference()
		}
		for _, e := range simulator.Map.All("VirtualMachine") {
			vm := e.(*simulator.VirtualMachine)
			vm.Guest.ToolsVersion = toolsVersion
			if vm.Config.Tools != nil {
				vm.Config.Tools.ToolsVersion = toolsVersionNumber
			}
			vm.Guest.ToolsVersionStatus2 = string(types.VirtualMachineToolsVersionStatusGuestToolsCurrent)
			if vm.Runtime.PowerState == types.VirtualMachinePowerStatePoweredOn {
				vm.Guest.ToolsRunningStatus = string(types.VirtualMachineToolsRunningStatusGuestToolsRunning)
				vm.Guest.ToolsStatus = types.VirtualMachineToolsStatusToolsOk
			}
		}
	})
	extraMethods["QueryConfigOption"] = queryConfigOption
}

// reportDatastores fills config.datastoreUrl from the datastores the VM uses, as vCenter does.
func reportDatastores(vm *simulator.VirtualMachine) {
	vm.Config.DatastoreUrl = nil
	for _, ref := range vm.Datastore {
		if ds, ok := simulator.Map.Get(ref).(*simulator.Datastore); ok {
			vm.Config.DatastoreUrl = append(vm.Config.DatastoreUrl, types.VirtualMachineConfigInfoDatastoreUrlPair{Name: ds.Name, Url: ds.Summary.Url})
		}
	}
}

func queryConfigOption(req interface{}) soap.HasFault {
	key := req.(*types.QueryConfigOption).Key
	highest, _ := strconv.Atoi(strings.TrimPrefix(esx.HardwareVersion, "vmx-"))
	version := highest
	if key != "" {
		v, err := strconv.Atoi(strings.TrimPrefix(key, "vmx-"))
		if err != nil || v > highest || v < 4 {
			return fault("", &types.InvalidArgument{InvalidProperty: "key"})
		}
		version = v
	}
	opt := &types.VirtualMachineConfigOption{
		Version:         "vmx-" + strconv.Itoa(version),
		DefaultDevice:   esx.VirtualDevice,
		HardwareOptions: types.VirtualHardwareOption{HwVersion: int32(version)},
	}
	for _, id := range simulator.GuestID {
		family := types.VirtualMachineGuestOsFamilyLinuxGuest
		switch {
		case strings.HasPrefix(string(id), "win"):
			family = types.VirtualMachineGuestOsFamilyWindowsGuest
		case strings.HasPrefix(string(id), "darwin"):
			family = types.VirtualMachineGuestOsFamilyDarwinGuestFamily
		}
		opt.GuestOSDescriptor = append(opt.GuestOSDescriptor, types.GuestOsDescriptor{
			Id: string(id), Family: string(family), FullName: string(id)})
	}
	return &methods.QueryConfigOptionBody{Res: &types.QueryConfigOptionResponse{Returnval: opt}}
}
