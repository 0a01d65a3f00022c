package main

// Raw disk mappings (AddRDMToVM). A ReconfigVM_Task adding a disk with a VirtualDiskRawDiskMappingVer1BackingInfo
// is checked as vCenter does it (the LUN is a disk the VM's host sees attached, the descriptor goes on a datastore
// of that host that allows raw disk mappings; else InvalidDeviceBacking) and the disk gets the LUN's uuid and
// capacity, and the default disk mode. The simulator's disk layout code knows only flat backings (it panics on others), so during every
// reconfigure of a VM that has or adds an RDM each RDM backing is lent a flat backing of the same descriptor
// file, and gets its own back afterwards.

import (
	"bytes"
	"io/ioutil"
	"net/http"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	handlers = append(handlers, rawDiskMappings)
}

func rdmOf(d types.BaseVirtualDevice) (*types.VirtualDisk, *types.VirtualDiskRawDiskMappingVer1BackingInfo) {
	if disk, ok := d.(*types.VirtualDisk); ok {
		if b, ok := disk.Backing.(*types.VirtualDiskRawDiskMappingVer1BackingInfo); ok {
			return disk, b
		}
	}
	return nil, nil
}

func rawDiskMappings(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		req, vm := reconfigRequest(r)
		rdms := 0
		if vm != nil {
			for _, d := range append(append([]types.BaseVirtualDevice{}, vm.Config.Hardware.Device...), devicesOf(req.Spec)...) {
				if disk, _ := rdmOf(d); disk != nil {
					rdms++
				}
			}
		}
		if rdms == 0 {
			next.ServeHTTP(w, r)
			return
		}
		var res soap.HasFault
		simulator.Map.WithLock(vm, func() { res = reconfigureRdm(vm, req) })
		writeResponse(w, res)
	})
}

// reconfigRequest reads a ReconfigVM_Task request and its VM, and leaves the body to be read again; both are nil
// for another request.
func reconfigRequest(r *http.Request) (*types.ReconfigVM_Task, *simulator.VirtualMachine) {
	body, _ := ioutil.ReadAll(r.Body)
	r.Body = ioutil.NopCloser(bytes.NewReader(body))
	var req *types.ReconfigVM_Task
	if bytes.Contains(body, []byte("ReconfigVM_Task")) {
		if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil {
			req, _ = method.Body.(*types.ReconfigVM_Task)
		}
	}
	var vm *simulator.VirtualMachine
	if req != nil {
		vm, _ = simulator.Map.Get(req.This).(*simulator.VirtualMachine)
	}
	return req, vm
}

func devicesOf(spec types.VirtualMachineConfigSpec) (list []types.BaseVirtualDevice) {
	for _, c := range spec.DeviceChange {
		list = append(list, c.GetVirtualDeviceConfigSpec().Device)
	}
	return list
}

// checkRdm finds the LUN and the datastore of a new mapping on the VM's host and fills in what vCenter does.
func checkRdm(host *simulator.HostSystem, disk *types.VirtualDisk, b *types.VirtualDiskRawDiskMappingVer1BackingInfo) bool {
	var p object.DatastorePath
	if !p.FromString(b.FileName) {
		return false
	}
	ds, _ := simulator.Map.FindByName(p.Datastore, host.Datastore).(*simulator.Datastore)
	if ds == nil || !ds.Capability.RawDiskMappingsSupported {
		return false
	}
	for _, l := range host.Config.StorageDevice.ScsiLun {
		if d, ok := l.(*HostScsiDisk); ok && d.DeviceName == b.DeviceName && d.OperationalState[0] == "ok" {
			b.LunUuid = d.Uuid
			if b.DiskMode == "" { // the server's default: a physical mapping is always independent
				b.DiskMode = map[bool]string{true: "independent_persistent", false: "persistent"}[b.CompatibilityMode == "physicalMode"]
			}
			disk.CapacityInKB = d.Capacity.Block * int64(d.Capacity.BlockSize) / 1024
			disk.CapacityInBytes = disk.CapacityInKB * 1024
			return true
		}
	}
	return false
}

func reconfigureRdm(vm *simulator.VirtualMachine, req *types.ReconfigVM_Task) soap.HasFault {
	host := simulator.Map.Get(*vm.Runtime.Host).(*simulator.HostSystem)
	for i, c := range req.Spec.DeviceChange {
		spec := c.GetVirtualDeviceConfigSpec()
		if disk, b := rdmOf(spec.Device); disk != nil && spec.Operation == types.VirtualDeviceConfigSpecOperationAdd && !checkRdm(host, disk, b) {
			task := simulator.CreateTask(vm, "reconfigVM", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
				return nil, &types.InvalidDeviceBacking{InvalidDeviceSpec: types.InvalidDeviceSpec{DeviceIndex: int32(i)}}
			})
			return &methods.ReconfigVM_TaskBody{Res: &types.ReconfigVM_TaskResponse{Returnval: task.Run()}}
		}
	}
	lent := map[*types.VirtualDisk]*types.VirtualDiskRawDiskMappingVer1BackingInfo{}
	for _, d := range append(append([]types.BaseVirtualDevice{}, vm.Config.Hardware.Device...), devicesOf(req.Spec)...) {
		if disk, b := rdmOf(d); disk != nil {
			lent[disk] = b
			disk.Backing = &types.VirtualDiskFlatVer2BackingInfo{VirtualDeviceFileBackingInfo: b.VirtualDeviceFileBackingInfo, DiskMode: b.DiskMode}
		}
	}
	res := vm.ReconfigVMTask(lifecycleContext(vm.Self), req)
	for disk, b := range lent {
		b.Datastore = disk.Backing.(*types.VirtualDiskFlatVer2BackingInfo).Datastore
		disk.Backing = b
	}
	return res
}
