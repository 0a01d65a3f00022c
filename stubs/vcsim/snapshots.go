package main

// Snapshots as vCenter keeps them. The simulator's storage refresh (run as a snapshot is removed) names the
// files of a VM's folders without the folder, lists its disks twice and numbers all files anew, so that the
// snapshots' file keys name other files and the next removal deletes the VM's own disks: once the snapshots
// change, the VM's layoutEx lists its files again under their datastore paths, with the disk and snapshot
// layouts pointing at them. A snapshot taken without memory records the VM as powered off; a snapshot keeps
// its own list of devices; RevertToSnapshot_Task and RevertToCurrentSnapshot_Task bring back the hardware
// and the power state that the snapshot recorded (a powered-on one stays suspended when asked not to power
// on), which the simulator does not.

import (
	"io/ioutil"
	"os"
	"path"
	"strings"
	"sync"
	"time"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var (
	snapshotMemory sync.Map // VM -> memory flag of the snapshot being taken
	withoutMemory  sync.Map // snapshot taken without memory, its state not yet recorded
)

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) { simulator.Map.AddHandler(&snapshots{}) })
	extraMethods["CreateSnapshot_Task"] = createSnapshot
	extraMethods["RevertToSnapshot_Task"] = revertToSnapshot
	extraMethods["RevertToCurrentSnapshot_Task"] = revertToCurrentSnapshot
}

type snapshots struct{}

func (*snapshots) Reference() types.ManagedObjectReference {
	return types.ManagedObjectReference{Type: "SnapshotTracker", Value: "snapshotTracker"}
}

func (*snapshots) RemoveObject(types.ManagedObjectReference) {}

// PutObject gives a new snapshot its own list of devices and notes one taken without memory.
func (*snapshots) PutObject(item mo.Reference) {
	snap, ok := item.(*simulator.VirtualMachineSnapshot)
	if !ok {
		return
	}
	snap.Config.Hardware.Device = append([]types.BaseVirtualDevice(nil), snap.Config.Hardware.Device...)
	if memory, ok := snapshotMemory.Load(snap.Vm); ok && !memory.(bool) {
		withoutMemory.Store(snap.Self, true)
	}
}

// UpdateObject lays out the files of a VM whose snapshots changed, and records a new snapshot taken without
// memory as powered off.
func (*snapshots) UpdateObject(obj mo.Reference, changes []types.PropertyChange) {
	vm, ok := obj.(*mo.VirtualMachine)
	if !ok {
		return
	}
	for _, change := range changes {
		if strings.HasPrefix(change.Name, "snapshot") {
			relayout(vm)
			if vm.Snapshot == nil || vm.Snapshot.CurrentSnapshot == nil {
				return
			}
			if _, ok := withoutMemory.LoadAndDelete(*vm.Snapshot.CurrentSnapshot); ok {
				if tree := findTree(vm.Snapshot.RootSnapshotList, *vm.Snapshot.CurrentSnapshot); tree.State == types.VirtualMachinePowerStatePoweredOn {
					tree.State = types.VirtualMachinePowerStatePoweredOff
				}
			}
			return
		}
	}
}

// relayout lists the files of the VM's folders and of its disks' chains under their datastore paths,
// keeping the simulator's file types, and points the disk and snapshot layouts at them.
func relayout(vm *mo.VirtualMachine) {
	kinds := map[string]string{}
	for _, f := range vm.LayoutEx.File {
		kinds[path.Base(f.Name)] = f.Type
	}
	var files []types.VirtualMachineFileLayoutExFileInfo
	key := func(name string) int32 {
		for _, f := range files {
			if f.Name == name {
				return f.Key
			}
		}
		local, fault := datastoreFile(name, vm.Datastore)
		info, err := os.Stat(local)
		if fault != nil || err != nil || info.IsDir() {
			return -1
		}
		files = append(files, types.VirtualMachineFileLayoutExFileInfo{Key: int32(len(files)), Name: name,
			Type: kinds[path.Base(name)], Size: info.Size(), UniqueSize: info.Size(), Accessible: types.NewBool(true)})
		return int32(len(files) - 1)
	}
	dirs := vm.Config.Files
	for i, dir := range []string{dirs.VmPathName, dirs.SnapshotDirectory, dirs.LogDirectory, dirs.SuspendDirectory} {
		var p object.DatastorePath
		if !p.FromString(dir) {
			continue
		}
		if i == 0 {
			p.Path = path.Dir(p.Path)
		}
		local, fault := datastoreFile(p.String(), vm.Datastore)
		entries, err := ioutil.ReadDir(local)
		if fault != nil || err != nil {
			continue
		}
		for _, e := range entries {
			key((&object.DatastorePath{Datastore: p.Datastore, Path: path.Join(p.Path, e.Name())}).String())
		}
	}
	chains := func(devices []types.BaseVirtualDevice) []types.VirtualMachineFileLayoutExDiskLayout {
		var disks []types.VirtualMachineFileLayoutExDiskLayout
		for _, d := range devices {
			if disk, ok := d.(*types.VirtualDisk); ok {
				layout := types.VirtualMachineFileLayoutExDiskLayout{Key: disk.Key}
				for b, _ := disk.Backing.(*types.VirtualDiskFlatVer2BackingInfo); b != nil; b = b.Parent {
					var unit types.VirtualMachineFileLayoutExDiskUnit
					for _, name := range []string{b.FileName, strings.Replace(b.FileName, ".vmdk", "-flat.vmdk", 1)} {
						if k := key(name); k >= 0 {
							unit.FileKey = append(unit.FileKey, k)
						}
					}
					layout.Chain = append(layout.Chain, unit)
				}
				disks = append(disks, layout)
			}
		}
		return disks
	}
	vm.LayoutEx.Disk = chains(vm.Config.Hardware.Device)
	for i := range vm.LayoutEx.Snapshot {
		s := &vm.LayoutEx.Snapshot[i]
		s.DataKey, s.MemoryKey = -1, -1
		for _, l := range vm.Layout.Snapshot {
			for _, name := range l.SnapshotFile {
				if l.Key == s.Key && path.Ext(name) == ".vmsn" {
					s.DataKey = key(name)
				} else if l.Key == s.Key && path.Ext(name) == ".vmem" {
					s.MemoryKey = key(name)
				}
			}
		}
		if snap, ok := simulator.Map.Get(s.Key).(*simulator.VirtualMachineSnapshot); ok {
			s.Disk = chains(snap.Config.Hardware.Device)
		}
	}
	vm.LayoutEx.File = files
	vm.LayoutEx.Timestamp = time.Now()
}

func findTree(list []types.VirtualMachineSnapshotTree, ref types.ManagedObjectReference) *types.VirtualMachineSnapshotTree {
	for i := range list {
		if list[i].Snapshot == ref {
			return &list[i]
		}
		if tree := findTree(list[i].ChildSnapshotList, ref); tree != nil {
			return tree
		}
	}
	return nil
}

func createSnapshot(req interface{}) soap.HasFault {
	r := req.(*types.CreateSnapshot_Task)
	vm, ok := simulator.Map.Get(r.This).(*simulator.VirtualMachine)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: r.This})
	}
	snapshotMemory.Store(r.This, r.Memory)
	return vm.CreateSnapshotTask(r)
}

// revert brings back the hardware and the power state that the VM's snapshot recorded and makes it the
// current snapshot.
func revert(vm *simulator.VirtualMachine, ref *types.ManagedObjectReference, suppressPowerOn *bool) (types.AnyType, types.BaseMethodFault) {
	var tree *types.VirtualMachineSnapshotTree
	if vm.Snapshot != nil && ref != nil {
		tree = findTree(vm.Snapshot.RootSnapshotList, *ref)
	}
	if tree == nil {
		return nil, &types.NotFound{}
	}
	hardware := simulator.Map.Get(*ref).(*simulator.VirtualMachineSnapshot).Config.Hardware
	hardware.Device = append([]types.BaseVirtualDevice(nil), hardware.Device...)
	state := tree.State
	if state == types.VirtualMachinePowerStatePoweredOn && suppressPowerOn != nil && *suppressPowerOn {
		state = types.VirtualMachinePowerStateSuspended
	}
	changes := []types.PropertyChange{
		{Name: "config.hardware", Val: hardware},
		{Name: "summary.config.numCpu", Val: hardware.NumCPU},
		{Name: "summary.config.memorySizeMB", Val: hardware.MemoryMB},
		{Name: "snapshot.currentSnapshot", Val: *ref},
	}
	if state != vm.Runtime.PowerState {
		var boot types.AnyType
		if state == types.VirtualMachinePowerStatePoweredOn {
			boot = time.Now()
		}
		changes = append(changes, types.PropertyChange{Name: "runtime.powerState", Val: state},
			types.PropertyChange{Name: "summary.runtime.powerState", Val: state},
			types.PropertyChange{Name: "summary.runtime.bootTime", Val: boot})
	}
	simulator.Map.Update(vm, changes)
	return nil, nil
}

func revertToSnapshot(req interface{}) soap.HasFault {
	r := req.(*types.RevertToSnapshot_Task)
	snap, ok := simulator.Map.Get(r.This).(*simulator.VirtualMachineSnapshot)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: r.This})
	}
	task := simulator.CreateTask(snap, "revertToSnapshot", func(*simulator.Task) (res types.AnyType, f types.BaseMethodFault) {
		vm := simulator.Map.Get(snap.Vm).(*simulator.VirtualMachine)
		simulator.Map.WithLock(vm, func() { res, f = revert(vm, &snap.Self, r.SuppressPowerOn) })
		return res, f
	})
	return &methods.RevertToSnapshot_TaskBody{Res: &types.RevertToSnapshot_TaskResponse{Returnval: task.Run()}}
}

func revertToCurrentSnapshot(req interface{}) soap.HasFault {
	r := req.(*types.RevertToCurrentSnapshot_Task)
	vm, ok := simulator.Map.Get(r.This).(*simulator.VirtualMachine)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: r.This})
	}
	if vm.Snapshot == nil || vm.Snapshot.CurrentSnapshot == nil {
		return fault("snapshot not found", &types.NotFound{})
	}
	task := simulator.CreateTask(vm, "revertToCurrentSnapshot", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
		if vm.Snapshot == nil {
			return nil, &types.NotFound{}
		}
		return revert(vm, vm.Snapshot.CurrentSnapshot, r.SuppressPowerOn)
	})
	return &methods.RevertToCurrentSnapshot_TaskBody{Res: &types.RevertToCurrentSnapshot_TaskResponse{Returnval: task.Run()}}
}
