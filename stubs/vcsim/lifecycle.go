package main

// What the VM lifecycle jobs need and the simulator lacks or does unlike vCenter: MountToolsInstaller (on a
// powered-on VM, marks the tools installer mounted), Reload (the VM's storage is read again), and
// RegisterChildVM_Task (registers a vmx into a vApp, as RegisterVM_Task does into a pool). A rename also renames
// the VM's config, as on vCenter. Suspending a powered-off VM is refused with InvalidPowerState, as on vCenter. A
// NIC edited to a backing naming a network the VM's host lacks is left on no network, as on vCenter (nicNetworks).
// Under -vapp NAME the standalone host's pool gets a vApp of that name.

import (
	"bytes"
	"context"
	"flag"
	"io/ioutil"
	"net/http"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var vappName = flag.String("vapp", "", "name of a vApp to create in the standalone host's resource pool")

// vmRenames keeps a VM's config name with its entity name.
type vmRenames struct{}

func (vmRenames) Reference() types.ManagedObjectReference {
	return types.ManagedObjectReference{Type: "VmRenames", Value: "vmRenames"}
}
func (vmRenames) PutObject(mo.Reference)                    {}
func (vmRenames) RemoveObject(types.ManagedObjectReference) {}
func (vmRenames) UpdateObject(obj mo.Reference, changes []types.PropertyChange) {
	if vm, ok := obj.(*mo.VirtualMachine); ok && vm.Config != nil {
		for _, c := range changes {
			if c.Name == "name" {
				vm.Config.Name, vm.Summary.Config.Name = vm.Name, vm.Name
			}
		}
	}
}

func init() {
	handlers = append(handlers, nicNetworks)
	started = append(started, func(*simulator.Model, *simulator.Server) {
		simulator.Map.AddHandler(vmRenames{})
		if *vappName != "" {
			cr := simulator.Map.All("ComputeResource")[0].(*mo.ComputeResource)
			pool := simulator.Map.Get(*cr.ResourcePool).(*simulator.ResourcePool)
			pool.CreateVApp(&types.CreateVApp{This: pool.Self, Name: *vappName, ResSpec: types.DefaultResourceConfigSpec()})
		}
	})
	extraMethods["MountToolsInstaller"] = func(req interface{}) soap.HasFault {
		vm := simulator.Map.Get(req.(*types.MountToolsInstaller).This).(*simulator.VirtualMachine)
		if vm.Runtime.PowerState != types.VirtualMachinePowerStatePoweredOn {
			return fault("", &types.InvalidPowerState{ExistingState: vm.Runtime.PowerState})
		}
		vm.Runtime.ToolsInstallerMounted, vm.Summary.Runtime.ToolsInstallerMounted = true, true
		return &methods.MountToolsInstallerBody{Res: &types.MountToolsInstallerResponse{}}
	}
	extraMethods["SuspendVM_Task"] = func(req interface{}) soap.HasFault {
		r := req.(*types.SuspendVM_Task)
		vm, ok := simulator.Map.Get(r.This).(*simulator.VirtualMachine)
		if !ok {
			return fault("", &types.ManagedObjectNotFound{Obj: r.This})
		}
		if state := vm.Runtime.PowerState; state == types.VirtualMachinePowerStatePoweredOff {
			task := simulator.CreateTask(vm, "suspend", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
				return nil, &types.InvalidPowerState{RequestedState: types.VirtualMachinePowerStateSuspended, ExistingState: state}
			})
			return &methods.SuspendVM_TaskBody{Res: &types.SuspendVM_TaskResponse{Returnval: task.Run()}}
		}
		return vm.SuspendVMTask(lifecycleContext(r.This), r)
	}
	extraMethods["Reload"] = func(req interface{}) soap.HasFault {
		ref := req.(*types.Reload).This
		if vm, ok := simulator.Map.Get(ref).(*simulator.VirtualMachine); ok {
			vm.RefreshStorageInfo(lifecycleContext(ref), &types.RefreshStorageInfo{This: ref})
		} else if simulator.Map.Get(ref) == nil {
			return fault("", &types.ManagedObjectNotFound{Obj: ref})
		}
		return &methods.ReloadBody{Res: &types.ReloadResponse{}}
	}
	extraMethods["RegisterChildVM_Task"] = func(req interface{}) soap.HasFault {
		r := req.(*types.RegisterChildVM_Task)
		vapp, ok := simulator.Map.Get(r.This).(*simulator.VirtualApp)
		if !ok {
			return fault("", &types.NotSupported{})
		}
		folder := simulator.Map.Get(*vapp.ParentFolder).(*simulator.Folder)
		res := folder.RegisterVMTask(lifecycleContext(r.This), &types.RegisterVM_Task{This: folder.Self, Path: r.Path,
			Name: r.Name, Pool: &r.This, Host: r.Host}).(*methods.RegisterVM_TaskBody)
		return &methods.RegisterChildVM_TaskBody{Res: &types.RegisterChildVM_TaskResponse{Returnval: res.Res.Returnval}}
	}
}

// lifecycleContext is a context for simulator calls made from a handler, with `this` already locked.
func lifecycleContext(this types.ManagedObjectReference) *simulator.Context {
	return &simulator.Context{Context: context.Background(), Map: simulator.Map, Caller: &this,
		Session: &simulator.Session{UserSession: types.UserSession{UserName: "user"}, Registry: simulator.NewRegistry()}}
}

// nicNetworks answers a reconfigure whose NIC changes the simulator cannot make (it panics and drops the
// connection): an edit to a backing naming a network the VM's host lacks, an edit or removal of a card that is
// on no network, or a removal whose card's backing omits its network (vCenter removes the card of that key). It
// makes them itself in the reconfigure task, after the simulator makes the other changes. Adding a card on a
// network the host lacks is refused with InvalidDeviceBacking.
func nicNetworks(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		body, _ := ioutil.ReadAll(r.Body)
		r.Body = ioutil.NopCloser(bytes.NewReader(body))
		var req *types.ReconfigVM_Task
		if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil {
			req, _ = method.Body.(*types.ReconfigVM_Task)
		}
		vm, ok := (*simulator.VirtualMachine)(nil), false
		if req != nil {
			vm, ok = simulator.Map.Get(req.This).(*simulator.VirtualMachine)
		}
		if !ok {
			next.ServeHTTP(w, r)
			return
		}
		pass := false
		simulator.Map.WithLock(vm, func() {
			host := simulator.Map.Get(*vm.Runtime.Host).(*simulator.HostSystem)
			devices := object.VirtualDeviceList(vm.Config.Hardware.Device)
			var refused types.BaseMethodFault
			var rest []types.BaseVirtualDeviceConfigSpec
			var own []*types.VirtualDeviceConfigSpec
			for i, change := range req.Spec.DeviceChange {
				spec := change.GetVirtualDeviceConfigSpec()
				b, named := spec.Device.GetVirtualDevice().Backing.(*types.VirtualEthernetCardNetworkBackingInfo)
				unknown := named && simulator.Map.FindByName(b.DeviceName, host.Network) == nil
				switch {
				case spec.Operation == types.VirtualDeviceConfigSpecOperationAdd && unknown:
					refused = &types.InvalidDeviceBacking{InvalidDeviceSpec: types.InvalidDeviceSpec{DeviceIndex: int32(i)}}
				case spec.Operation != types.VirtualDeviceConfigSpecOperationAdd && (unknown || onNoNetwork(devices.FindByKey(spec.Device.GetVirtualDevice().Key))),
					spec.Operation == types.VirtualDeviceConfigSpecOperationRemove && onNoNetwork(spec.Device):
					own = append(own, spec)
				default:
					rest = append(rest, change)
				}
			}
			if pass = refused == nil && own == nil; pass {
				return
			}
			task := simulator.CreateTask(vm, "reconfigVM", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
				if refused != nil {
					return nil, refused
				}
				req.Spec.DeviceChange = rest
				res := vm.ReconfigVMTask(lifecycleContext(vm.Self), req).(*methods.ReconfigVM_TaskBody)
				if t := simulator.Map.Get(res.Res.Returnval).(*simulator.Task); t.Info.Error != nil {
					return nil, t.Info.Error.Fault
				}
				for _, spec := range own {
					if f := changeNic(vm, host, spec); f != nil {
						return nil, f
					}
				}
				return nil, nil
			})
			writeResponse(w, &methods.ReconfigVM_TaskBody{Res: &types.ReconfigVM_TaskResponse{Returnval: task.Run()}})
		})
		if pass {
			next.ServeHTTP(w, r)
		}
	})
}

// onNoNetwork tells whether the device is a card whose network backing names no network of its host.
func onNoNetwork(device types.BaseVirtualDevice) bool {
	card, ok := device.(types.BaseVirtualEthernetCard)
	if !ok {
		return false
	}
	b, ok := card.GetVirtualEthernetCard().Backing.(*types.VirtualEthernetCardNetworkBackingInfo)
	return ok && b.Network == nil
}

// nicNetwork is the network a card is on, nil for none.
func nicNetwork(device types.BaseVirtualDevice) *types.ManagedObjectReference {
	switch b := device.GetVirtualDevice().Backing.(type) {
	case *types.VirtualEthernetCardNetworkBackingInfo:
		return b.Network
	case *types.VirtualEthernetCardDistributedVirtualPortBackingInfo:
		return &types.ManagedObjectReference{Type: "DistributedVirtualPortgroup", Value: b.Port.PortgroupKey}
	}
	return nil
}

// changeNic edits or removes a card as the simulator does; a card whose backing names a network the host lacks
// is left on no network, with its key and MAC address.
func changeNic(vm *simulator.VirtualMachine, host *simulator.HostSystem, spec *types.VirtualDeviceConfigSpec) types.BaseMethodFault {
	key := spec.Device.GetVirtualDevice().Key
	devices := object.VirtualDeviceList(vm.Config.Hardware.Device)
	was := devices.FindByKey(key)
	old, isCard := was.(types.BaseVirtualEthernetCard)
	card, ok := spec.Device.(types.BaseVirtualEthernetCard)
	if !isCard || !ok {
		return &types.InvalidDeviceSpec{}
	}
	devices = devices.Select(func(d types.BaseVirtualDevice) bool { return d.GetVirtualDevice().Key != key })
	networks := append([]types.ManagedObjectReference(nil), vm.Network...)
	if net := nicNetwork(was); net != nil {
		simulator.RemoveReference(&networks, *net)
	}
	count := vm.Summary.Config.NumEthernetCards - 1
	if spec.Operation == types.VirtualDeviceConfigSpecOperationEdit {
		c, summary := card.GetVirtualEthernetCard(), ""
		switch b := c.Backing.(type) {
		case *types.VirtualEthernetCardNetworkBackingInfo:
			b.Network, summary = nil, b.DeviceName
			if net := simulator.Map.FindByName(b.DeviceName, host.Network); net != nil {
				ref := net.Reference()
				b.Network = &ref
			}
		case *types.VirtualEthernetCardDistributedVirtualPortBackingInfo:
			summary = "DVSwitch: " + b.Port.SwitchUuid
		}
		if c.MacAddress == "" {
			c.MacAddress = old.GetVirtualEthernetCard().MacAddress
		}
		c.DeviceInfo = &types.Description{Label: old.GetVirtualEthernetCard().DeviceInfo.GetDescription().Label, Summary: summary}
		if net := nicNetwork(spec.Device); net != nil {
			networks = append(networks, *net)
		}
		devices, count = append(devices, spec.Device), count+1
	}
	simulator.Map.Update(vm, []types.PropertyChange{{Name: "config.hardware.device", Val: []types.BaseVirtualDevice(devices)},
		{Name: "network", Val: networks}, {Name: "summary.config.numEthernetCards", Val: count}})
	return nil
}
