package main

// What the VM lifecycle jobs need and the simulator lacks or does unlike vCenter: MountToolsInstaller (on a
// powered-on VM, marks the tools installer mounted), Reload (the VM's storage is read again), and
// RegisterChildVM_Task (registers a vmx into a vApp, as RegisterVM_Task does into a pool). A rename also renames
// the VM's config, as on vCenter. A NIC backing naming a network the VM's host lacks fails the reconfigure task
// with InvalidDeviceBacking (the simulator panics and drops the connection). Under -vapp NAME the standalone host's
// pool gets a vApp of that name.

import (
	"bytes"
	"context"
	"flag"
	"io/ioutil"
	"net/http"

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
	handlers = append(handlers, refuseUnknownNetworks)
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

func refuseUnknownNetworks(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		body, _ := ioutil.ReadAll(r.Body)
		r.Body = ioutil.NopCloser(bytes.NewReader(body))
		var req *types.ReconfigVM_Task
		if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil {
			req, _ = method.Body.(*types.ReconfigVM_Task)
		}
		if req == nil {
			next.ServeHTTP(w, r)
			return
		}
		vm, ok := simulator.Map.Get(req.This).(*simulator.VirtualMachine)
		if ok {
			host := simulator.Map.Get(*vm.Runtime.Host).(*simulator.HostSystem)
			for i, change := range req.Spec.DeviceChange {
				spec := change.GetVirtualDeviceConfigSpec()
				if b, nic := spec.Device.GetVirtualDevice().Backing.(*types.VirtualEthernetCardNetworkBackingInfo); nic &&
					simulator.Map.FindByName(b.DeviceName, host.Network) == nil {
					task := simulator.CreateTask(vm, "reconfigVM", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
						return nil, &types.InvalidDeviceBacking{InvalidDeviceSpec: types.InvalidDeviceSpec{DeviceIndex: int32(i)}}
					})
					writeResponse(w, &methods.ReconfigVM_TaskBody{Res: &types.ReconfigVM_TaskResponse{Returnval: task.Run()}})
					return
				}
			}
		}
		next.ServeHTTP(w, r)
	})
}
