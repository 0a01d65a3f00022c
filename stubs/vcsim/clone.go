package main

// vCenter gives a clone the CPU count and memory its clone spec's config asks for, and puts it on the host its
// clone spec's location names; the simulator's CloneVM_Task copies the source's hardware and host and ignores
// them. This handler lets the simulator clone, then applies them to the clone before the answer goes out. The
// simulator cannot clone a card on no network (it panics): the clone gets the source's such cards after it.

import (
	"bytes"
	"io/ioutil"
	"net/http"
	"net/http/httptest"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	handlers = append(handlers, cloneHardware)
}

func cloneHardware(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		req, ok := (*types.CloneVM_Task)(nil), false
		if r.Method == http.MethodPost && r.URL.Path == "/sdk" {
			body, _ := ioutil.ReadAll(r.Body)
			r.Body = ioutil.NopCloser(bytes.NewReader(body))
			if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil {
				req, ok = method.Body.(*types.CloneVM_Task)
			}
		}
		var src *simulator.VirtualMachine
		var folder *simulator.Folder
		if ok {
			src, _ = simulator.Map.Get(req.This).(*simulator.VirtualMachine)
			folder, _ = simulator.Map.Get(req.Folder).(*simulator.Folder)
		}
		if src == nil || folder == nil {
			next.ServeHTTP(w, r)
			return
		}
		var all, off object.VirtualDeviceList
		simulator.Map.WithLock(src, func() {
			all = src.Config.Hardware.Device
			off = all.Select(onNoNetwork)
			src.Config.Hardware.Device = all.Select(func(d types.BaseVirtualDevice) bool { return !onNoNetwork(d) })
		})
		children := len(folder.ChildEntity)
		rec := httptest.NewRecorder()
		next.ServeHTTP(rec, r)
		simulator.Map.WithLock(src, func() { src.Config.Hardware.Device = all })
		var vm *simulator.VirtualMachine
		if added := folder.ChildEntity; len(added) > children {
			vm, _ = simulator.Map.FindByName(req.Name, added[children:]).(*simulator.VirtualMachine)
		}
		if vm != nil {
			simulator.Map.WithLock(vm, func() {
				if c := req.Spec.Config; c != nil && c.NumCPUs != 0 {
					vm.Config.Hardware.NumCPU, vm.Summary.Config.NumCpu = c.NumCPUs, c.NumCPUs
				}
				if c := req.Spec.Config; c != nil && c.MemoryMB != 0 {
					vm.Config.Hardware.MemoryMB, vm.Summary.Config.MemorySizeMB = int32(c.MemoryMB), int32(c.MemoryMB)
				}
				vm.Config.Hardware.Device = append(vm.Config.Hardware.Device, off...)
				vm.Summary.Config.NumEthernetCards += int32(len(off))
				if ref := req.Spec.Location.Host; ref != nil {
					moveToHost(vm, *ref)
				}
			})
		}
		replay(w, rec)
	})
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
