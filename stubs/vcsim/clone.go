package main

// vCenter gives a clone the CPU count and memory its clone spec's config asks for, and puts it on the host its
// clone spec's location names; the simulator's CloneVM_Task copies the source's hardware and host and ignores
// them. vCenter leaves the source's devices as they were; the simulator clears the file names of the source's own
// disks and gives those device objects to the clone. vCenter fails a clone onto a name that the target folder
// already has with DuplicateName; the simulator makes a second VM of the name. CloneVM_Task is answered with
// a task of its own, which checks the name, lets the simulator clone from copies of the source's devices and then
// applies the spec's hardware and host to the clone, with or without -task-time. The simulator cannot clone a card
// on no network (it panics): the clone gets copies of the source's such cards after it.

import (
	"bytes"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
	"github.com/vmware/govmomi/vim25/xml"
)

func init() {
	extraMethods["CloneVM_Task"] = cloneVMTask
}

func cloneVMTask(req interface{}) soap.HasFault {
	r := req.(*types.CloneVM_Task)
	src, ok := simulator.Map.Get(r.This).(*simulator.VirtualMachine)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: r.This})
	}
	folder, ok := simulator.Map.Get(r.Folder).(*simulator.Folder)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: r.Folder})
	}
	task := simulator.CreateTask(src, "cloneVm", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
		return cloneVM(src, folder, r)
	})
	return &methods.CloneVM_TaskBody{Res: &types.CloneVM_TaskResponse{Returnval: task.Run()}}
}

// cloneVM clones src, which is locked, into folder as req asks.
func cloneVM(src *simulator.VirtualMachine, folder *simulator.Folder, req *types.CloneVM_Task) (types.AnyType, types.BaseMethodFault) {
	if same := simulator.Map.FindByName(req.Name, folder.ChildEntity); same != nil {
		return nil, &types.DuplicateName{Name: req.Name, Object: same.Reference()}
	}
	all := object.VirtualDeviceList(src.Config.Hardware.Device)
	off := all.Select(onNoNetwork)
	src.Config.Hardware.Device = copyDevices(all.Select(func(d types.BaseVirtualDevice) bool { return !onNoNetwork(d) }))
	res := src.CloneVMTask(lifecycleContext(src.Self), req).(*methods.CloneVM_TaskBody)
	src.Config.Hardware.Device = all
	task := simulator.Map.Get(res.Res.Returnval).(*simulator.Task)
	if task.Info.Error != nil {
		return nil, task.Info.Error.Fault
	}
	vm := simulator.Map.Get(task.Info.Result.(types.ManagedObjectReference)).(*simulator.VirtualMachine)
	simulator.Map.WithLock(vm, func() {
		if c := req.Spec.Config; c != nil && c.NumCPUs != 0 {
			vm.Config.Hardware.NumCPU, vm.Summary.Config.NumCpu = c.NumCPUs, c.NumCPUs
		}
		if c := req.Spec.Config; c != nil && c.MemoryMB != 0 {
			vm.Config.Hardware.MemoryMB, vm.Summary.Config.MemorySizeMB = int32(c.MemoryMB), int32(c.MemoryMB)
		}
		vm.Config.Hardware.Device = append(vm.Config.Hardware.Device, copyDevices(off)...)
		vm.Summary.Config.NumEthernetCards += int32(len(off))
		if ref := req.Spec.Location.Host; ref != nil {
			moveToHost(vm, *ref)
		}
	})
	return vm.Self, nil
}

// copyDevices gives copies of the devices that share nothing with them, through XML as the simulator copies.
func copyDevices(devices []types.BaseVirtualDevice) []types.BaseVirtualDevice {
	b, err := xml.Marshal(types.VirtualHardware{Device: devices})
	if err != nil {
		panic(err)
	}
	var hw types.VirtualHardware
	dec := xml.NewDecoder(bytes.NewReader(b))
	dec.TypeFunc = types.TypeFunc()
	if err := dec.Decode(&hw); err != nil {
		panic(err)
	}
	return hw.Device
}

// moveToHost puts the VM on the host ref, as the simulator's CreateVM_Task puts a new VM on its host.
func moveToHost(vm *simulator.VirtualMachine, ref types.ManagedObjectReference) {
	host, ok := simulator.Map.Get(ref).(*simulator.HostSystem)
	if !ok || *vm.Runtime.Host == ref {
		return
	}
	old := simulator.Map.Get(*vm.Runtime.Host).(*simulator.HostSystem)
	simulator.Map.RemoveReference(old, &old.Vm, vm.Self)
	simulator.Map.AppendReference(host, &host.Vm, vm.Self)
	simulator.Map.Update(vm, []types.PropertyChange{{Name: "runtime.host", Val: &ref}, {Name: "summary.runtime.host", Val: &ref}})
	switch cr := simulator.Map.Get(*host.Parent).(type) {
	case *mo.ComputeResource:
		vm.EnvironmentBrowser = *cr.EnvironmentBrowser
	case *simulator.ClusterComputeResource:
		vm.EnvironmentBrowser = *cr.EnvironmentBrowser
	}
}
