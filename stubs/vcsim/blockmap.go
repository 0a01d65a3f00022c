package main

// The host disk manager of vCenter's internal API, which the simulator lacks (RetrieveInternalContent names
// it): AcquireLease/AcquireLeaseExt open a lease on a snapshot's disk, LeaseMapDiskRegion maps a region of
// the disk to the blocks of its extent file on the datastore, a page at a time (written blocks to the file
// at the same offset, the rest to "<ZERO>/00000"), RenewAllLeases and ReleaseLease keep and end leases.

import (
	"fmt"
	"os"
	"reflect"
	"strings"
	"sync"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

const mapPage = 256 * 1024

var (
	diskManager = types.ManagedObjectReference{Type: "HostDiskManager", Value: "ha-diskmanager"}
	leasesMu    sync.Mutex
	leases      = map[string]*diskLease{}
)

type diskLease struct {
	file, extent string // the extent's datastore path and its local file
	size         int64
}

type AcquireLease struct {
	This     types.ManagedObjectReference `xml:"_this"`
	Snapshot types.ManagedObjectReference `xml:"snapshot"`
	DiskPath string                       `xml:"diskPath"`
}

type AcquireLeaseExt struct {
	AcquireLease
	MapAll bool `xml:"mapAll"`
}

type LeaseMapDiskRegion struct {
	This      types.ManagedObjectReference `xml:"_this"`
	MapStart  int64                        `xml:"mapStart"`
	MapLength int64                        `xml:"mapLength"`
}

type RenewAllLeases struct {
	This types.ManagedObjectReference `xml:"_this"`
}

type ReleaseLease RenewAllLeases

type HostDiskBlockInfoExtent struct {
	LogicalStart  int64 `xml:"logicalStart"`
	PhysicalStart int64 `xml:"physicalStart"`
	Length        int64 `xml:"length"`
}

type HostDiskBlockInfoMapping struct {
	Element string                    `xml:"element"`
	Extent  []HostDiskBlockInfoExtent `xml:"extent"`
}

type HostDiskBlockInfo struct {
	Size      int64                      `xml:"size"`
	MapStart  int64                      `xml:"mapStart"`
	MapLength int64                      `xml:"mapLength"`
	Map       []HostDiskBlockInfoMapping `xml:"map"`
}

type HostDiskManagerLeaseInfo struct {
	Lease     types.ManagedObjectReference `xml:"lease"`
	BlockInfo HostDiskBlockInfo            `xml:"blockInfo"`
	DdbOption []types.OptionValue          `xml:"ddbOption"`
}

type AcquireLeaseResponse struct {
	Returnval HostDiskManagerLeaseInfo `xml:"returnval"`
}
type AcquireLeaseExtResponse AcquireLeaseResponse
type LeaseMapDiskRegionResponse struct {
	Returnval HostDiskBlockInfo `xml:"returnval"`
}
type RenewAllLeasesResponse struct{}
type ReleaseLeaseResponse struct{}

// leaseBody carries an answer in the simulator's form: writeResponse encodes its Res.
type leaseBody struct{ Res interface{} }

func (*leaseBody) Fault() *soap.Fault { return nil }

func init() {
	for _, t := range []interface{}{AcquireLease{}, AcquireLeaseExt{}, LeaseMapDiskRegion{}, RenewAllLeases{}, ReleaseLease{}} {
		types.Add(reflect.TypeOf(t).Name(), reflect.TypeOf(t))
	}
	extraMethods["AcquireLease"] = func(req interface{}) soap.HasFault {
		return acquireLease(req.(*AcquireLease), false)
	}
	extraMethods["AcquireLeaseExt"] = func(req interface{}) soap.HasFault {
		r := req.(*AcquireLeaseExt)
		return acquireLease(&r.AcquireLease, true)
	}
	extraMethods["LeaseMapDiskRegion"] = leaseMapDiskRegion
	extraMethods["RenewAllLeases"] = func(interface{}) soap.HasFault { return &leaseBody{RenewAllLeasesResponse{}} }
	extraMethods["ReleaseLease"] = func(req interface{}) soap.HasFault {
		leasesMu.Lock()
		defer leasesMu.Unlock()
		if leases[req.(*ReleaseLease).This.Value] == nil {
			return fault("", &types.ManagedObjectNotFound{Obj: req.(*ReleaseLease).This})
		}
		delete(leases, req.(*ReleaseLease).This.Value)
		return &leaseBody{ReleaseLeaseResponse{}}
	}
}

func acquireLease(r *AcquireLease, ext bool) soap.HasFault {
	snap, ok := simulator.Map.Get(r.Snapshot).(*simulator.VirtualMachineSnapshot)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: r.Snapshot})
	}
	vm := simulator.Map.Get(snap.Vm).(*simulator.VirtualMachine)
	for _, d := range snap.Config.Hardware.Device {
		disk, _ := d.(*types.VirtualDisk)
		if disk == nil {
			continue
		}
		b, _ := disk.Backing.(*types.VirtualDiskFlatVer2BackingInfo)
		if b == nil || b.FileName != r.DiskPath {
			continue
		}
		lease := &diskLease{file: strings.Replace(b.FileName, ".vmdk", "-flat.vmdk", 1), size: disk.CapacityInKB * 1024}
		if extent, f := datastoreFile(lease.file, vm.Datastore); f == nil {
			lease.extent = extent
		}
		leasesMu.Lock()
		ref := types.ManagedObjectReference{Type: "HostDiskManagerLease", Value: fmt.Sprintf("lease-%d", len(leases)+1)}
		for leases[ref.Value] != nil {
			ref.Value += "0"
		}
		leases[ref.Value] = lease
		leasesMu.Unlock()
		thin := "0"
		if b.ThinProvisioned != nil && *b.ThinProvisioned {
			thin = "1"
		}
		info := HostDiskManagerLeaseInfo{Lease: ref, BlockInfo: lease.mapRegion(0, mapPage), DdbOption: []types.OptionValue{
			{Key: "ddb.thinProvisioned", Value: thin}, {Key: "ddb.uuid", Value: b.Uuid}}}
		if ext {
			return &leaseBody{AcquireLeaseExtResponse{info}}
		}
		return &leaseBody{AcquireLeaseResponse{info}}
	}
	return fault(r.DiskPath, &types.FileNotFound{FileFault: types.FileFault{File: r.DiskPath}})
}

func leaseMapDiskRegion(req interface{}) soap.HasFault {
	r := req.(*LeaseMapDiskRegion)
	leasesMu.Lock()
	lease := leases[r.This.Value]
	leasesMu.Unlock()
	if lease == nil {
		return fault("", &types.ManagedObjectNotFound{Obj: r.This})
	}
	if r.MapStart < 0 || r.MapLength < 0 || r.MapStart+r.MapLength > lease.size {
		return fault("", &types.InvalidArgument{InvalidProperty: "mapStart"})
	}
	length := r.MapLength
	if length > mapPage {
		length = mapPage
	}
	return &leaseBody{LeaseMapDiskRegionResponse{lease.mapRegion(r.MapStart, length)}}
}

// mapRegion maps [start, start+length) a block at a time: a written block to the extent file at the same
// offset, an unwritten one (a hole, or past the file's end) to the zero element.
func (l *diskLease) mapRegion(start, length int64) HostDiskBlockInfo {
	if start+length > l.size {
		length = l.size - start
	}
	info := HostDiskBlockInfo{Size: l.size, MapStart: start, MapLength: length}
	file, _ := os.Open(l.extent)
	buf := make([]byte, cbtBlock)
	elements := map[string]int{}
	for off := start; off < start+length; off += cbtBlock {
		n := int64(cbtBlock)
		if off+n > start+length {
			n = start + length - off
		}
		element, physical := "<ZERO>/00000", int64(0)
		if file != nil {
			if got, _ := file.ReadAt(buf[:n], off); got > 0 && strings.Trim(string(buf[:got]), "\x00") != "" {
				element, physical = l.file, off
			}
		}
		i, ok := elements[element]
		if !ok {
			i = len(info.Map)
			elements[element] = i
			info.Map = append(info.Map, HostDiskBlockInfoMapping{Element: element})
		}
		m := &info.Map[i]
		if k := len(m.Extent) - 1; k >= 0 && m.Extent[k].LogicalStart+m.Extent[k].Length == off {
			m.Extent[k].Length += n
		} else {
			m.Extent = append(m.Extent, HostDiskBlockInfoExtent{LogicalStart: off, PhysicalStart: physical, Length: n})
		}
	}
	if file != nil {
		_ = file.Close()
	}
	return info
}
