package main

// Host storage as vCenter reports it, for the SAN and NFS jobs; the simulator has none. The storage array is
// a plain stand-in: a JSON file named with -storage, written by the test, that declares iSCSI targets and
// the LUNs behind them (vendor, model, serial, the label of the VMFS volume on the LUN, and whether the LUN
// is an array snapshot copy of another). Every host gets an iSCSI software adapter with those targets as
// static targets and sees the LUNs (HostScsiDisk, topology, multipath) as of its last rescan, which rereads
// the file. A VMFS volume on a LUN is a datastore (a folder on this machine) mounted on the hosts that see
// the LUN; a snapshot copy is an unresolved volume until it is resignatured or force-mounted. The host's
// storage and datastore systems get the methods that change that state as a host does, and an NFS export
// is a folder on this machine (remotePath), mounted on the host that asks.

import (
	"context"
	"crypto/md5"
	"encoding/json"
	"flag"
	"fmt"
	"io/ioutil"
	"os"
	"path/filepath"
	"strings"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var storageFile = flag.String("storage", "", "JSON file declaring the storage array the hosts see (tests)")

type lunDecl struct {
	Name, Vendor, Model, Serial, Target, Vmfs string
	Copy                                      bool
}

type arrayDecl struct {
	Targets []struct {
		Iqn, Address string
		Port         int32
	}
	Luns []lunDecl
}

// volume is the VMFS volume a LUN holds on the array.
type volume struct {
	label, uuid string
	copy        bool
}

var (
	volumes   = map[string]*volume{} // by LUN name
	arrayRoot string
	iscsiKey  = "key-vim.host.InternetScsiHba-vmhba65"
)

type storageSystem struct {
	simulator.HostStorageSystem
	host   *simulator.HostSystem
	dss    *datastoreSystem
	base   types.HostStorageDeviceInfo
	iscsi  *types.HostInternetScsiHba
	luns   []lunDecl       // seen at the last rescan
	off    map[string]bool // detached LUNs by uuid
	forget map[string]bool // detached LUNs whose state was deleted, attached again at the next rescan
	forced map[string]bool // force-mounted copies by LUN name
}

type datastoreSystem struct {
	simulator.HostDatastoreSystem
	ss *storageSystem
}

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		if *storageFile == "" {
			return
		}
		arrayRoot, _ = ioutil.TempDir("", "vcsim-array-")
		ctx := &simulator.Context{Context: context.Background(), Map: simulator.Map}
		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			old := simulator.Map.Get(*host.ConfigManager.StorageSystem).(*simulator.HostStorageSystem)
			ss := &storageSystem{HostStorageSystem: *old, host: host, off: map[string]bool{}, forget: map[string]bool{}, forced: map[string]bool{}}
			ss.base = *host.Config.StorageDevice
			ss.iscsi = &types.HostInternetScsiHba{HostHostBusAdapter: types.HostHostBusAdapter{Key: iscsiKey, Device: "vmhba65",
				Status: "online", Model: "iSCSI Software Adapter", Driver: "iscsi_vmk"}, IsSoftwareBased: true,
				IScsiName: "iqn.1998-01.com.vmware:" + host.Name}
			dss := &datastoreSystem{HostDatastoreSystem: *simulator.Map.Get(*host.ConfigManager.DatastoreSystem).(*simulator.HostDatastoreSystem), ss: ss}
			ss.dss = dss
			simulator.Map.Put(ss)
			simulator.Map.Put(dss)
			decl := readArray()
			for _, t := range decl.Targets {
				ss.iscsi.ConfiguredStaticTarget = append(ss.iscsi.ConfiguredStaticTarget, types.HostInternetScsiHbaStaticTarget{
					Address: t.Address, Port: t.Port, IScsiName: t.Iqn, DiscoveryMethod: "staticMethod"})
			}
			ss.rescan(ctx)
		}
	})
	extraMethods["RenameDatastore"] = func(req interface{}) soap.HasFault {
		r := req.(*types.RenameDatastore)
		ds := simulator.Map.Get(r.This).(*simulator.Datastore)
		if e := simulator.Map.FindByName(r.NewName, simulator.Map.Get(*ds.Parent).(*simulator.Folder).ChildEntity); e != nil && e.Reference() != ds.Self {
			return fault("", &types.DuplicateName{Name: r.NewName, Object: e.Reference()})
		}
		ds.Name, ds.Summary.Name = r.NewName, r.NewName
		ds.Info.GetDatastoreInfo().Name = r.NewName
		return &methods.RenameDatastoreBody{Res: &types.RenameDatastoreResponse{}}
	}
}

func readArray() (decl arrayDecl) {
	data, _ := ioutil.ReadFile(*storageFile)
	_ = json.Unmarshal(data, &decl)
	return decl
}

func hexOf(s string, n int) string { return fmt.Sprintf("%x", md5.Sum([]byte(s)))[:n] }

func lunUuid(l lunDecl) string {
	return "0200000000" + strings.TrimPrefix(l.Name, "naa.") + hexOf(l.Model, 12)
}

func vmfsUuid(label string) string {
	h := hexOf(label, 32)
	return h[:8] + "-" + h[8:16] + "-" + h[16:20] + "-" + h[20:]
}

func pad(s string, n int) string { return (s + strings.Repeat(" ", n))[:n] }

// rescan rereads the array: the host sees the LUNs behind its static targets, mounts the VMFS volumes on
// them that are not copies, and attaches the LUNs whose detached state was deleted.
func (s *storageSystem) rescan(ctx *simulator.Context) {
	s.luns = nil
	for _, l := range readArray().Luns {
		for _, t := range s.iscsi.ConfiguredStaticTarget {
			if t.IScsiName == l.Target {
				s.luns = append(s.luns, l)
				if volumes[l.Name] == nil && l.Vmfs != "" {
					volumes[l.Name] = &volume{label: l.Vmfs, uuid: vmfsUuid(l.Vmfs), copy: l.Copy}
				}
			}
		}
	}
	for uuid := range s.forget {
		delete(s.off, uuid)
		delete(s.forget, uuid)
	}
	for _, l := range s.luns {
		if v := volumes[l.Name]; v != nil && (!v.copy || s.forced[l.Name]) && s.datastore(v.uuid) == nil {
			s.mount(ctx, l, v)
		}
	}
	s.update()
}

// update sets config.storageDevice from the host's own devices and the LUNs it sees.
func (s *storageSystem) update() {
	info := s.base
	info.HostBusAdapter = append(append([]types.BaseHostHostBusAdapter{}, s.base.HostBusAdapter...), s.iscsi)
	info.ScsiLun = append([]types.BaseScsiLun{}, s.base.ScsiLun...)
	topo := types.HostScsiTopologyInterface{Key: "key-vim.host.ScsiTopology.Interface-vmhba65", Adapter: iscsiKey}
	multipath := *s.base.MultipathInfo
	multipath.Lun = append([]types.HostMultipathInfoLogicalUnit{}, multipath.Lun...)
	for n, t := range s.iscsi.ConfiguredStaticTarget {
		transport := &types.HostInternetScsiTargetTransport{IScsiName: t.IScsiName, Address: []string{fmt.Sprintf("%s:%d", t.Address, t.Port)}}
		target := types.HostScsiTopologyTarget{Key: fmt.Sprintf("key-vim.host.ScsiTopology.Target-vmhba65:0:%d", n), Target: int32(n), Transport: transport}
		for i, l := range s.luns {
			if l.Target != t.IScsiName {
				continue
			}
			uuid, state := lunUuid(l), "ok"
			if s.off[uuid] {
				state = "off"
			}
			inquiry := []byte{0, 0, 6, 2, 31, 0, 0, 0}
			inquiry = append(append(append(inquiry, pad(l.Vendor, 8)...), pad(l.Model, 16)...), "1.00"...)
			disk := &types.HostScsiDisk{ScsiLun: types.ScsiLun{HostDevice: types.HostDevice{DeviceName: "/vmfs/devices/disks/" + l.Name, DeviceType: "disk"},
				Key: "key-vim.host.ScsiDisk-" + uuid, Uuid: uuid, CanonicalName: l.Name, DisplayName: l.Vendor + " iSCSI Disk (" + l.Name + ")",
				LunType: "disk", Vendor: pad(l.Vendor, 8), Model: pad(l.Model, 16), Revision: "1.00", ScsiLevel: 5, SerialNumber: l.Serial,
				AlternateName: []types.ScsiLunDurableName{{Namespace: "NAA", NamespaceId: 5, Data: []byte(strings.TrimPrefix(l.Name, "naa."))},
					{Namespace: "SERIALNUM", NamespaceId: 1, Data: []byte(l.Serial)}},
				StandardInquiry: inquiry, OperationalState: []string{state}},
				DevicePath: "/vmfs/devices/disks/" + l.Name, Capacity: types.HostDiskDimensionsLba{BlockSize: 512, Block: 20971520}}
			info.ScsiLun = append(info.ScsiLun, disk)
			target.Lun = append(target.Lun, types.HostScsiTopologyLun{Key: "key-vim.host.ScsiTopology.Lun-" + uuid, Lun: int32(i), ScsiLun: disk.Key})
			name := fmt.Sprintf("vmhba65:C0:T%d:L%d", n, i)
			multipath.Lun = append(multipath.Lun, types.HostMultipathInfoLogicalUnit{Key: "key-vim.host.MultipathInfo.LogicalUnit-" + uuid,
				Id: uuid, Lun: disk.Key, Policy: &types.HostMultipathInfoLogicalUnitPolicy{Policy: "VMW_PSP_FIXED"},
				Path: []types.HostMultipathInfoPath{{Key: "key-vim.host.MultipathInfo.Path-" + name, Name: name, PathState: "active",
					State: "active", IsWorkingPath: types.NewBool(true), Adapter: iscsiKey, Lun: "key-vim.host.MultipathInfo.LogicalUnit-" + uuid, Transport: transport}}})
		}
		topo.Target = append(topo.Target, target)
	}
	for i, l := range info.ScsiLun {
		info.ScsiLun[i] = wire(l)
	}
	info.ScsiTopology = &types.HostScsiTopology{Adapter: append(append([]types.HostScsiTopologyInterface{}, s.base.ScsiTopology.Adapter...), topo)}
	info.MultipathInfo = &multipath
	s.StorageDeviceInfo = &info
	s.host.Config.StorageDevice = &info
}

func (s *storageSystem) lun(match func(lunDecl) bool) *lunDecl {
	for i := range s.luns {
		if match(s.luns[i]) {
			return &s.luns[i]
		}
	}
	return nil
}

// datastore finds the datastore of a VMFS volume among those the host has.
func (s *storageSystem) datastore(uuid string) *simulator.Datastore {
	for _, ref := range s.host.Datastore {
		if ds, ok := simulator.Map.Get(ref).(*simulator.Datastore); ok {
			if info, ok := ds.Info.(*types.VmfsDatastoreInfo); ok && info.Vmfs.Uuid == uuid {
				return ds
			}
		}
	}
	return nil
}

func (s *storageSystem) hostMount(ds *simulator.Datastore) *types.HostMountInfo {
	for i := range ds.Host {
		if ds.Host[i].Key == s.host.Self {
			return &ds.Host[i].MountInfo
		}
	}
	return nil
}

// mount makes the volume on the LUN a datastore of this host: the vCenter datastore of that volume if
// another host has it, else a new one.
func (s *storageSystem) mount(ctx *simulator.Context, l lunDecl, v *volume) {
	dir := filepath.Join(arrayRoot, l.Name)
	_ = os.MkdirAll(dir, 0755)
	vmfs := &types.HostVmfsVolume{HostFileSystemVolume: types.HostFileSystemVolume{Type: "VMFS", Name: v.label, Capacity: 10737418240},
		BlockSizeMb: 1, MajorVersion: 6, Version: "6.82", Uuid: v.uuid, Extent: []types.HostScsiDiskPartition{{DiskName: l.Name, Partition: 1}}, Local: types.NewBool(false)}
	var ds *simulator.Datastore
	for _, e := range simulator.Map.All("Datastore") {
		if d := e.(*simulator.Datastore); d.Summary.Url == "ds:///vmfs/volumes/"+v.uuid+"/" {
			ds = d
		}
	}
	if ds == nil {
		res := s.dss.CreateLocalDatastore(ctx, &types.CreateLocalDatastore{This: s.dss.Self, Name: v.label, Path: dir}).(*methods.CreateLocalDatastoreBody)
		if res.Res == nil {
			return
		}
		ds = simulator.Map.Get(res.Res.Returnval).(*simulator.Datastore)
		ds.Host = nil
		ds.Info = &types.VmfsDatastoreInfo{DatastoreInfo: *ds.Info.GetDatastoreInfo(), Vmfs: vmfs}
		ds.Summary.Type, ds.Summary.Url = "VMFS", "ds:///vmfs/volumes/"+v.uuid+"/"
		ds.Capability.RawDiskMappingsSupported = true
	} else if s.hostMount(ds) == nil {
		simulator.Map.AppendReference(s.host, &s.dss.Datastore, ds.Self)
		s.host.Datastore = s.dss.Datastore
		switch cr := simulator.Map.Get(*s.host.Parent).(type) {
		case *simulator.ClusterComputeResource:
			simulator.Map.AddReference(cr, &cr.Datastore, ds.Self)
		case *mo.ComputeResource:
			simulator.Map.AddReference(cr, &cr.Datastore, ds.Self)
		}
	}
	if m := s.hostMount(ds); m != nil {
		m.Mounted, m.Accessible = types.NewBool(true), types.NewBool(true)
	} else {
		ds.Host = append(ds.Host, types.DatastoreHostMount{Key: s.host.Self, MountInfo: types.HostMountInfo{Path: "/vmfs/volumes/" + v.uuid,
			AccessMode: string(types.HostMountModeReadWrite), Mounted: types.NewBool(true), Accessible: types.NewBool(true)}})
	}
	ds.Summary.Accessible = true
}

// unmount leaves the datastore on the host, unmounted; it stays accessible while another host mounts it.
func (s *storageSystem) unmount(ds *simulator.Datastore) {
	m := s.hostMount(ds)
	m.Mounted, m.Accessible = types.NewBool(false), types.NewBool(false)
	ds.Summary.Accessible = false
	for _, h := range ds.Host {
		ds.Summary.Accessible = ds.Summary.Accessible || *h.MountInfo.Accessible
	}
}

func (s *storageSystem) RescanAllHba(ctx *simulator.Context, _ *types.RescanAllHba) soap.HasFault {
	s.rescan(ctx)
	return &methods.RescanAllHbaBody{Res: new(types.RescanAllHbaResponse)}
}

func (s *storageSystem) RescanHba(ctx *simulator.Context, r *types.RescanHba) soap.HasFault {
	for _, hba := range s.host.Config.StorageDevice.HostBusAdapter {
		if hba.GetHostHostBusAdapter().Device == r.HbaDevice {
			if hba == s.iscsi {
				s.rescan(ctx)
			}
			return &methods.RescanHbaBody{Res: new(types.RescanHbaResponse)}
		}
	}
	return &methods.RescanHbaBody{Fault_: simulator.Fault("", &types.NotFound{})}
}

func (s *storageSystem) RemoveInternetScsiStaticTargets(r *types.RemoveInternetScsiStaticTargets) soap.HasFault {
	if r.IScsiHbaDevice != s.iscsi.Device {
		return &methods.RemoveInternetScsiStaticTargetsBody{Fault_: simulator.Fault("", &types.NotFound{})}
	}
	var kept []types.HostInternetScsiHbaStaticTarget
	for _, t := range s.iscsi.ConfiguredStaticTarget {
		removed := false
		for _, o := range r.Targets {
			removed = removed || (o.IScsiName == t.IScsiName && o.Address == t.Address)
		}
		if !removed {
			kept = append(kept, t)
		}
	}
	s.iscsi.ConfiguredStaticTarget = kept
	s.update()
	return &methods.RemoveInternetScsiStaticTargetsBody{Res: new(types.RemoveInternetScsiStaticTargetsResponse)}
}

// unresolved lists the snapshot copies the host sees attached and has not force-mounted.
func (s *storageSystem) unresolved() []types.HostUnresolvedVmfsVolume {
	var list []types.HostUnresolvedVmfsVolume
	copies := map[string]int{}
	for _, l := range s.luns {
		if v := volumes[l.Name]; v != nil && v.copy && !s.forced[l.Name] && !s.off[lunUuid(l)] {
			copies[v.uuid]++
			list = append(list, types.HostUnresolvedVmfsVolume{VmfsLabel: v.label, VmfsUuid: v.uuid, TotalBlocks: 10240,
				Extent: []types.HostUnresolvedVmfsExtent{{Device: types.HostScsiDiskPartition{DiskName: l.Name, Partition: 1},
					DevicePath: "/vmfs/devices/disks/" + l.Name + ":1", VmfsUuid: v.uuid, IsHeadExtent: true, EndBlock: 10239}}})
		}
	}
	for i := range list {
		list[i].ResolveStatus = types.HostUnresolvedVmfsVolumeResolveStatus{Resolvable: true, MultipleCopies: types.NewBool(copies[list[i].VmfsUuid] > 1)}
	}
	return list
}

func (d *datastoreSystem) QueryUnresolvedVmfsVolumes(*types.QueryUnresolvedVmfsVolumes) soap.HasFault {
	return &methods.QueryUnresolvedVmfsVolumesBody{Res: &types.QueryUnresolvedVmfsVolumesResponse{Returnval: d.ss.unresolved()}}
}

// resolve resignatures a copy (a new uuid and a "snap-" label written to the LUN) or force-mounts it, and
// mounts the volume on this host.
func (s *storageSystem) resolve(ctx *simulator.Context, specs []types.HostUnresolvedVmfsResolutionSpec) []types.HostUnresolvedVmfsResolutionResult {
	var results []types.HostUnresolvedVmfsResolutionResult
	for _, spec := range specs {
		res := types.HostUnresolvedVmfsResolutionResult{Spec: spec}
		var l *lunDecl
		for _, u := range s.unresolved() {
			for _, p := range spec.ExtentDevicePath {
				if u.Extent[0].DevicePath == p {
					l = s.lun(func(d lunDecl) bool { return d.Name == u.Extent[0].Device.DiskName })
				}
			}
		}
		switch {
		case l == nil:
			res.Fault = &types.LocalizedMethodFault{Fault: &types.NotFound{}, LocalizedMessage: "no unresolved volume on the extent"}
		case spec.UuidResolution == string(types.HostUnresolvedVmfsResolutionSpecVmfsUuidResolutionForceMount) && s.datastore(volumes[l.Name].uuid) != nil:
			res.Fault = &types.LocalizedMethodFault{Fault: &types.AlreadyExists{Name: volumes[l.Name].uuid}, LocalizedMessage: "a volume with this uuid is mounted"}
		default:
			v := volumes[l.Name]
			if spec.UuidResolution == string(types.HostUnresolvedVmfsResolutionSpecVmfsUuidResolutionResignature) {
				v.uuid = vmfsUuid(v.uuid + l.Name)
				v.label, v.copy = "snap-"+v.uuid[:8]+"-"+v.label, false
			} else {
				s.forced[l.Name] = true
			}
			s.mount(ctx, *l, v)
			res.Vmfs = s.datastore(v.uuid).Info.(*types.VmfsDatastoreInfo).Vmfs
		}
		results = append(results, res)
	}
	s.update()
	return results
}

func (s *storageSystem) ResolveMultipleUnresolvedVmfsVolumes(ctx *simulator.Context, r *types.ResolveMultipleUnresolvedVmfsVolumes) soap.HasFault {
	return &methods.ResolveMultipleUnresolvedVmfsVolumesBody{Res: &types.ResolveMultipleUnresolvedVmfsVolumesResponse{Returnval: s.resolve(ctx, r.ResolutionSpec)}}
}

func (s *storageSystem) ResolveMultipleUnresolvedVmfsVolumesExTask(ctx *simulator.Context, r *types.ResolveMultipleUnresolvedVmfsVolumesEx_Task) soap.HasFault {
	task := simulator.CreateTask(s, "resolveMultipleUnresolvedVmfsVolumesEx", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
		return types.ArrayOfHostUnresolvedVmfsResolutionResult{HostUnresolvedVmfsResolutionResult: s.resolve(ctx, r.ResolutionSpec)}, nil
	})
	return &methods.ResolveMultipleUnresolvedVmfsVolumesEx_TaskBody{Res: &types.ResolveMultipleUnresolvedVmfsVolumesEx_TaskResponse{Returnval: task.Run()}}
}

// each applies f to every item and ends at the first fault.
func each(items []string, f func(string) types.BaseMethodFault) types.BaseMethodFault {
	for _, i := range items {
		if err := f(i); err != nil {
			return err
		}
	}
	return nil
}

func (s *storageSystem) mountVolume(ctx *simulator.Context, uuid string) types.BaseMethodFault {
	ds := s.datastore(uuid)
	if ds == nil {
		return &types.NotFound{}
	}
	l := s.lun(func(l lunDecl) bool { return ds.Info.(*types.VmfsDatastoreInfo).Vmfs.Extent[0].DiskName == l.Name })
	if l == nil || s.off[lunUuid(*l)] {
		return &types.HostConfigFault{}
	}
	s.mount(ctx, *l, volumes[l.Name])
	return nil
}

func (s *storageSystem) unmountVolume(uuid string) types.BaseMethodFault {
	ds := s.datastore(uuid)
	if ds == nil || !*s.hostMount(ds).Mounted {
		return &types.InvalidState{}
	}
	for _, vm := range ds.Vm {
		if simulator.Map.Get(vm).(*simulator.VirtualMachine).Runtime.Host.Value == s.host.Self.Value {
			return &types.ResourceInUse{Type: "VirtualMachine", Name: vm.Value}
		}
	}
	s.unmount(ds)
	return nil
}

func (s *storageSystem) attach(uuid string, on bool) types.BaseMethodFault {
	l := s.lun(func(l lunDecl) bool { return lunUuid(l) == uuid })
	if l == nil {
		return &types.NotFound{}
	}
	if v := volumes[l.Name]; !on && v != nil {
		if ds := s.datastore(v.uuid); ds != nil && *s.hostMount(ds).Mounted {
			return &types.ResourceInUse{Name: ds.Name}
		}
	}
	if on {
		delete(s.off, uuid)
	} else {
		s.off[uuid] = true
	}
	s.update()
	return nil
}

func (s *storageSystem) task(name string, err types.BaseMethodFault) types.ManagedObjectReference {
	return simulator.CreateTask(s, name, func(*simulator.Task) (types.AnyType, types.BaseMethodFault) { return nil, err }).Run()
}

func faultOf(err types.BaseMethodFault) *soap.Fault {
	if err == nil {
		return nil
	}
	return simulator.Fault("", err)
}

func (s *storageSystem) MountVmfsVolume(ctx *simulator.Context, r *types.MountVmfsVolume) soap.HasFault {
	return &methods.MountVmfsVolumeBody{Res: new(types.MountVmfsVolumeResponse), Fault_: faultOf(s.mountVolume(ctx, r.VmfsUuid))}
}

func (s *storageSystem) MountVmfsVolumeExTask(ctx *simulator.Context, r *types.MountVmfsVolumeEx_Task) soap.HasFault {
	err := each(r.VmfsUuid, func(u string) types.BaseMethodFault { return s.mountVolume(ctx, u) })
	return &methods.MountVmfsVolumeEx_TaskBody{Res: &types.MountVmfsVolumeEx_TaskResponse{Returnval: s.task("mountVmfsVolumeEx", err)}}
}

func (s *storageSystem) UnmountVmfsVolume(r *types.UnmountVmfsVolume) soap.HasFault {
	return &methods.UnmountVmfsVolumeBody{Res: new(types.UnmountVmfsVolumeResponse), Fault_: faultOf(s.unmountVolume(r.VmfsUuid))}
}

func (s *storageSystem) UnmountVmfsVolumeExTask(r *types.UnmountVmfsVolumeEx_Task) soap.HasFault {
	err := each(r.VmfsUuid, s.unmountVolume)
	return &methods.UnmountVmfsVolumeEx_TaskBody{Res: &types.UnmountVmfsVolumeEx_TaskResponse{Returnval: s.task("unmountVmfsVolumeEx", err)}}
}

func (s *storageSystem) AttachScsiLun(r *types.AttachScsiLun) soap.HasFault {
	return &methods.AttachScsiLunBody{Res: new(types.AttachScsiLunResponse), Fault_: faultOf(s.attach(r.LunUuid, true))}
}

func (s *storageSystem) AttachScsiLunExTask(r *types.AttachScsiLunEx_Task) soap.HasFault {
	err := each(r.LunUuid, func(u string) types.BaseMethodFault { return s.attach(u, true) })
	return &methods.AttachScsiLunEx_TaskBody{Res: &types.AttachScsiLunEx_TaskResponse{Returnval: s.task("attachScsiLunEx", err)}}
}

func (s *storageSystem) DetachScsiLun(r *types.DetachScsiLun) soap.HasFault {
	return &methods.DetachScsiLunBody{Res: new(types.DetachScsiLunResponse), Fault_: faultOf(s.attach(r.LunUuid, false))}
}

func (s *storageSystem) DetachScsiLunExTask(r *types.DetachScsiLunEx_Task) soap.HasFault {
	err := each(r.LunUuid, func(u string) types.BaseMethodFault { return s.attach(u, false) })
	return &methods.DetachScsiLunEx_TaskBody{Res: &types.DetachScsiLunEx_TaskResponse{Returnval: s.task("detachScsiLunEx", err)}}
}

func (s *storageSystem) DeleteScsiLunState(r *types.DeleteScsiLunState) soap.HasFault {
	l := s.lun(func(l lunDecl) bool { return l.Name == r.LunCanonicalName })
	if l == nil || !s.off[lunUuid(*l)] {
		return &methods.DeleteScsiLunStateBody{Fault_: simulator.Fault("", &types.NotFound{})}
	}
	s.forget[lunUuid(*l)] = true
	return &methods.DeleteScsiLunStateBody{Res: new(types.DeleteScsiLunStateResponse)}
}

// CreateNasDatastore mounts the export (a folder on this machine) on the host: the vCenter datastore of
// that export if another host has it, else a new one named after localPath.
func (d *datastoreSystem) CreateNasDatastore(ctx *simulator.Context, r *types.CreateNasDatastore) soap.HasFault {
	spec := r.Spec
	if fi, err := os.Stat(spec.RemotePath); err != nil || !fi.IsDir() {
		return &methods.CreateNasDatastoreBody{Fault_: simulator.Fault("NFS mount "+spec.RemoteHost+":"+spec.RemotePath+" failed", &types.NotFound{})}
	}
	var ds *simulator.Datastore
	for _, e := range simulator.Map.All("Datastore") {
		if info, ok := e.(*simulator.Datastore).Info.(*types.NasDatastoreInfo); ok && info.Nas.RemoteHost == spec.RemoteHost && info.Nas.RemotePath == spec.RemotePath {
			ds = e.(*simulator.Datastore)
		}
	}
	if ds == nil {
		link := filepath.Join(arrayRoot, d.Host.Self.Value, spec.LocalPath)
		_ = os.MkdirAll(filepath.Dir(link), 0755)
		_ = os.Symlink(spec.RemotePath, link)
		spec.LocalPath = link
		res := d.HostDatastoreSystem.CreateNasDatastore(ctx, &types.CreateNasDatastore{This: r.This, Spec: spec}).(*methods.CreateNasDatastoreBody)
		if res.Res == nil {
			return res
		}
		ds = simulator.Map.Get(res.Res.Returnval).(*simulator.Datastore)
		ds.Info.(*types.NasDatastoreInfo).Nas.Name = ds.Name
	} else {
		simulator.Map.AppendReference(d.Host, &d.Datastore, ds.Self)
		d.Host.Datastore = d.Datastore
	}
	ds.Host = append(ds.Host, types.DatastoreHostMount{Key: d.Host.Self, MountInfo: types.HostMountInfo{Path: "/vmfs/volumes/" + hexOf(spec.RemoteHost+spec.RemotePath, 8),
		AccessMode: spec.AccessMode, Mounted: types.NewBool(true), Accessible: types.NewBool(true)}})
	return &methods.CreateNasDatastoreBody{Res: &types.CreateNasDatastoreResponse{Returnval: ds.Self}}
}

// RemoveDatastore unmounts an NFS datastore from the host, or deletes a VMFS volume from its LUN; the
// datastore goes from vCenter when no host has it any more.
func (d *datastoreSystem) RemoveDatastore(ctx *simulator.Context, r *types.RemoveDatastore) soap.HasFault {
	ds, _ := simulator.Map.Get(r.Datastore).(*simulator.Datastore)
	if ds == nil || d.ss.hostMount(ds) == nil {
		return &methods.RemoveDatastoreBody{Fault_: simulator.Fault("", &types.NotFound{})}
	}
	if len(ds.Vm) != 0 {
		return &methods.RemoveDatastoreBody{Fault_: simulator.Fault("", &types.ResourceInUse{Type: "Datastore", Name: ds.Name})}
	}
	info, vmfs := ds.Info.(*types.VmfsDatastoreInfo)
	if vmfs {
		delete(volumes, info.Vmfs.Extent[0].DiskName)
	}
	var kept, gone []types.DatastoreHostMount
	for _, m := range ds.Host {
		if !vmfs && m.Key != d.Host.Self {
			kept = append(kept, m)
			continue
		}
		gone = append(gone, m)
		h := simulator.Map.Get(m.Key).(*simulator.HostSystem)
		dss := simulator.Map.Get(*h.ConfigManager.DatastoreSystem).(*datastoreSystem)
		simulator.RemoveReference(&dss.Datastore, ds.Self)
		h.Datastore = dss.Datastore
	}
	if ds.Host = gone; len(kept) == 0 {
		ds.DestroyTask(ctx, &types.Destroy_Task{This: ds.Self})
	}
	ds.Host = kept
	return &methods.RemoveDatastoreBody{Res: new(types.RemoveDatastoreResponse)}
}

// vCenter sends a byte list (a LUN's standardInquiry, a durable name's data) as repeated xsd:byte elements;
// the simulator's encoder sends it as one text, which the SDK client cannot read. These types carry the
// lists as []int8 under the same wire names and xsi:types.
type ScsiLunDurableName struct {
	Namespace   string `xml:"namespace"`
	NamespaceId byte   `xml:"namespaceId"`
	Data        []int8 `xml:"data"`
}

type HostScsiDisk struct {
	types.HostScsiDisk
	AlternateName   []ScsiLunDurableName `xml:"alternateName,omitempty"`
	StandardInquiry []int8               `xml:"standardInquiry"`
}

type ScsiLun struct {
	types.ScsiLun
	AlternateName   []ScsiLunDurableName `xml:"alternateName,omitempty"`
	StandardInquiry []int8               `xml:"standardInquiry"`
}

func int8s(b []byte) []int8 {
	s := make([]int8, len(b))
	for i := range b {
		s[i] = int8(b[i])
	}
	return s
}

func names(list []types.ScsiLunDurableName) []ScsiLunDurableName {
	var out []ScsiLunDurableName
	for _, n := range list {
		out = append(out, ScsiLunDurableName{n.Namespace, n.NamespaceId, int8s(n.Data)})
	}
	return out
}

func wire(l types.BaseScsiLun) types.BaseScsiLun {
	switch d := l.(type) {
	case *types.HostScsiDisk:
		return &HostScsiDisk{*d, names(d.AlternateName), int8s(d.StandardInquiry)}
	case *types.ScsiLun:
		return &ScsiLun{*d, names(d.AlternateName), int8s(d.StandardInquiry)}
	}
	return l
}
