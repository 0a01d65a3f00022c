package main

// Changed-block tracking, which the simulator lacks: once a VM's change tracking is on, each snapshot's disk
// backings carry a changeId naming the disk's contents at that snapshot (the blocks of its -flat.vmdk on the
// datastore), and QueryChangedDiskAreas answers the areas that differ between a snapshot and a given
// changeId, or, for "*", the allocated (non-zero) areas.

import (
	"bytes"
	"crypto/sha1"
	"fmt"
	"io"
	"os"
	"strings"
	"sync"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

const cbtBlock = 64 * 1024

var (
	cbtMu     sync.Mutex
	cbtEpochs = map[string][][sha1.Size]byte{} // changeId -> block hashes
	zeroBlock = sha1.Sum(make([]byte, cbtBlock))
)

// changeTracker sets the changeIds on a snapshot's disks as it is registered.
type changeTracker struct{}

func (changeTracker) Reference() types.ManagedObjectReference {
	return types.ManagedObjectReference{Type: "ChangeTracker", Value: "changeTracker"}
}

func (changeTracker) UpdateObject(mo.Reference, []types.PropertyChange) {}
func (changeTracker) RemoveObject(types.ManagedObjectReference)         {}

func (changeTracker) PutObject(item mo.Reference) {
	snap, ok := item.(*simulator.VirtualMachineSnapshot)
	if !ok {
		return
	}
	vm := simulator.Map.Get(snap.Vm).(*simulator.VirtualMachine)
	if vm.Config.ChangeTrackingEnabled == nil || !*vm.Config.ChangeTrackingEnabled {
		return
	}
	// The snapshot's config shares its devices with the VM's: give it its own disks.
	devices := make([]types.BaseVirtualDevice, len(snap.Config.Hardware.Device))
	for i, d := range snap.Config.Hardware.Device {
		devices[i] = d
		if disk, ok := d.(*types.VirtualDisk); ok {
			if b, ok := disk.Backing.(*types.VirtualDiskFlatVer2BackingInfo); ok {
				copyDisk, copyBacking := *disk, *b
				copyBacking.ChangeId = recordContents(vm, disk, b.FileName)
				copyDisk.Backing = &copyBacking
				devices[i] = &copyDisk
			}
		}
	}
	snap.Config.Hardware.Device = devices
}

// recordContents hashes the disk's blocks and keeps them under a new changeId.
func recordContents(vm *simulator.VirtualMachine, disk *types.VirtualDisk, name string) string {
	blocks := make([][sha1.Size]byte, (disk.CapacityInKB*1024+cbtBlock-1)/cbtBlock)
	if file, f := datastoreFile(strings.Replace(name, ".vmdk", "-flat.vmdk", 1), vm.Datastore); f == nil {
		if in, err := os.Open(file); err == nil {
			buf := make([]byte, cbtBlock)
			for i := range blocks {
				for j := range buf {
					buf[j] = 0
				}
				if n, _ := io.ReadFull(in, buf); n == 0 {
					break
				}
				blocks[i] = sha1.Sum(buf)
			}
			_ = in.Close()
		}
	}
	for i := range blocks {
		if blocks[i] == ([sha1.Size]byte{}) {
			blocks[i] = zeroBlock
		}
	}
	cbtMu.Lock()
	defer cbtMu.Unlock()
	id := fmt.Sprintf("%x/%d", sha1.Sum([]byte(name)), len(cbtEpochs)+1)
	cbtEpochs[id] = blocks
	return id
}

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) { simulator.Map.AddHandler(changeTracker{}) })
	extraMethods["QueryChangedDiskAreas"] = queryChangedDiskAreas
}

func queryChangedDiskAreas(req interface{}) soap.HasFault {
	r := req.(*types.QueryChangedDiskAreas)
	var snap *simulator.VirtualMachineSnapshot
	if r.Snapshot != nil {
		snap, _ = simulator.Map.Get(*r.Snapshot).(*simulator.VirtualMachineSnapshot)
	}
	if snap == nil || snap.Vm != r.This {
		return fault("", &types.ManagedObjectNotFound{Obj: r.This})
	}
	var disk *types.VirtualDisk
	for _, d := range snap.Config.Hardware.Device {
		if d.GetVirtualDevice().Key == r.DeviceKey {
			disk, _ = d.(*types.VirtualDisk)
		}
	}
	var id string
	if disk != nil {
		if b, ok := disk.Backing.(*types.VirtualDiskFlatVer2BackingInfo); ok {
			id = b.ChangeId
		}
	}
	cbtMu.Lock()
	now, since := cbtEpochs[id], cbtEpochs[r.ChangeId]
	cbtMu.Unlock()
	if now == nil {
		return fault("change tracking is not on for this disk", &types.FileFault{})
	}
	if since == nil && r.ChangeId != "*" {
		return fault("", &types.InvalidArgument{InvalidProperty: "changeId"})
	}
	size := disk.CapacityInKB * 1024
	info := &types.DiskChangeInfo{StartOffset: r.StartOffset, Length: size - r.StartOffset}
	for i, h := range now {
		start := int64(i) * cbtBlock
		changed := (since == nil && !bytes.Equal(h[:], zeroBlock[:])) || (since != nil && (i >= len(since) || h != since[i]))
		if start < r.StartOffset || !changed {
			continue
		}
		if n := len(info.ChangedArea); n > 0 && info.ChangedArea[n-1].Start+info.ChangedArea[n-1].Length == start {
			info.ChangedArea[n-1].Length += cbtBlock
		} else {
			info.ChangedArea = append(info.ChangedArea, types.DiskChangeExtent{Start: start, Length: cbtBlock})
		}
	}
	return &methods.QueryChangedDiskAreasBody{Res: &types.QueryChangedDiskAreasResponse{Returnval: *info}}
}
