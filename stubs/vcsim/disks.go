package main

// Snapshot and disk work the simulator lacks, as vCenter does it: a snapshot removed without consolidating,
// or while another VM has one of the VM's disk files attached (locked), leaves runtime.consolidationNeeded
// set; ConsolidateVMDisks_Task clears it once no disk is locked. HostDatastoreBrowser.DeleteFile deletes a
// datastore file (a disk with its extent). FileManager.MakeDirectory fails with FileAlreadyExists on a folder
// that exists also when createParentDirectories is set (the simulator's MkdirAll accepts an existing one).

import (
	"bytes"
	"io/ioutil"
	"net/http"
	"os"
	"path"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	handlers = append(handlers, removeSnapshot)
	extraMethods["ConsolidateVMDisks_Task"] = consolidateVMDisks
	extraMethods["DeleteFile"] = deleteFile
	extraMethods["MakeDirectory"] = makeDirectory
}

func setConsolidationNeeded(vm *simulator.VirtualMachine, needed bool) {
	vm.Runtime.ConsolidationNeeded = types.NewBool(needed)
	vm.Summary.Runtime.ConsolidationNeeded = types.NewBool(needed)
}

// diskFiles lists the files of a VM's disks and their parents.
func diskFiles(vm *simulator.VirtualMachine) []string {
	var files []string
	for _, d := range vm.Config.Hardware.Device {
		if disk, ok := d.(*types.VirtualDisk); ok {
			for b, _ := disk.Backing.(*types.VirtualDiskFlatVer2BackingInfo); b != nil; b = b.Parent {
				files = append(files, b.FileName)
			}
		}
	}
	return files
}

// lockedBy names another VM that has one of vm's disk files attached.
func lockedBy(vm *simulator.VirtualMachine) string {
	mine := map[string]bool{}
	for _, f := range diskFiles(vm) {
		mine[f] = true
	}
	for _, e := range simulator.Map.All("VirtualMachine") {
		other := e.(*simulator.VirtualMachine)
		if other.Self == vm.Self {
			continue
		}
		for _, f := range diskFiles(other) {
			if mine[f] {
				return other.Name
			}
		}
	}
	return ""
}

// removeSnapshot lets the simulator remove the snapshot, then marks its VM for consolidation when the
// request asked not to consolidate or a disk is locked.
func removeSnapshot(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		var req *types.RemoveSnapshot_Task
		if r.Method == http.MethodPost && r.URL.Path == "/sdk" {
			body, _ := ioutil.ReadAll(r.Body)
			r.Body = ioutil.NopCloser(bytes.NewReader(body))
			if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil {
				req, _ = method.Body.(*types.RemoveSnapshot_Task)
			}
		}
		var vm *simulator.VirtualMachine
		if snap, ok := simulator.Map.Get(reqThis(req)).(*simulator.VirtualMachineSnapshot); ok {
			vm = simulator.Map.Get(snap.Vm).(*simulator.VirtualMachine)
		}
		next.ServeHTTP(w, r)
		if vm != nil && ((req.Consolidate != nil && !*req.Consolidate) || lockedBy(vm) != "") {
			simulator.Map.WithLock(vm, func() { setConsolidationNeeded(vm, true) })
		}
	})
}

func reqThis(req *types.RemoveSnapshot_Task) types.ManagedObjectReference {
	if req == nil {
		return types.ManagedObjectReference{}
	}
	return req.This
}

func consolidateVMDisks(req interface{}) soap.HasFault {
	vm := simulator.Map.Get(req.(*types.ConsolidateVMDisks_Task).This).(*simulator.VirtualMachine)
	task := simulator.CreateTask(vm, "consolidateVMDisks", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
		if other := lockedBy(vm); other != "" {
			return nil, &types.FileLocked{FileFault: types.FileFault{File: other}}
		}
		setConsolidationNeeded(vm, false)
		return nil, nil
	})
	return &methods.ConsolidateVMDisks_TaskBody{Res: &types.ConsolidateVMDisks_TaskResponse{Returnval: task.Run()}}
}

// datastoreFile gives the local path of a "[datastore] path" name on one of the given datastores.
func datastoreFile(name string, datastores []types.ManagedObjectReference) (string, types.BaseMethodFault) {
	var p object.DatastorePath
	if !p.FromString(name) {
		return "", &types.InvalidDatastorePath{DatastorePath: name}
	}
	ds, ok := simulator.Map.FindByName(p.Datastore, datastores).(*simulator.Datastore)
	if !ok {
		return "", &types.InvalidDatastore{Name: p.Datastore}
	}
	return path.Join(ds.Info.GetDatastoreInfo().Url, p.Path), nil
}

func deleteFile(req interface{}) soap.HasFault {
	r := req.(*types.DeleteFile)
	browser := simulator.Map.Get(r.This).(*simulator.HostDatastoreBrowser)
	file, f := datastoreFile(r.DatastorePath, browser.Datastore)
	if f != nil {
		return fault("", f)
	}
	if _, err := os.Stat(file); err != nil {
		return fault(r.DatastorePath, &types.FileNotFound{FileFault: types.FileFault{File: r.DatastorePath}})
	}
	if path.Ext(file) == ".vmdk" {
		_ = os.Remove(file[:len(file)-5] + "-flat.vmdk")
	}
	_ = os.Remove(file)
	return &methods.DeleteFileBody{Res: &types.DeleteFileResponse{}}
}

func makeDirectory(req interface{}) soap.HasFault {
	r := *req.(*types.MakeDirectory)
	fm := simulator.Map.Get(r.This).(*simulator.FileManager)
	parents := r.CreateParentDirectories
	r.CreateParentDirectories = nil
	res := fm.MakeDirectory(&r)
	if f := res.Fault(); f != nil && parents != nil && *parents {
		if _, exists := f.VimFault().(*types.FileAlreadyExists); !exists {
			r.CreateParentDirectories = parents
			return fm.MakeDirectory(&r)
		}
	}
	return res
}
