package main

// SearchIndex.FindAllByUuid, which the simulator lacks: every VM (or host) of the datacenter, or of all
// datacenters, whose BIOS UUID (or, for VMs with instanceUuid set, instance UUID) is the one asked for.
// HostDatastoreBrowser.SearchDatastoreSubFolders answers the folder searched first and each folder before the
// folders under it, as vCenter does (the simulator lists a folder after its subfolders).

import (
	"sort"
	"strings"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	extraMethods["FindAllByUuid"] = findAllByUuid
	extraMethods["SearchDatastoreSubFolders_Task"] = searchSubFolders
}

func searchSubFolders(req interface{}) soap.HasFault {
	r := req.(*types.SearchDatastoreSubFolders_Task)
	body := simulator.Map.Get(r.This).(*simulator.HostDatastoreBrowser).SearchDatastoreSubFoldersTask(r)
	task := simulator.Map.Get(body.(*methods.SearchDatastoreSubFolders_TaskBody).Res.Returnval).(*simulator.Task)
	if runner.task != task {
		foldersFirst(task.Info.Result)
		return body
	}
	// Under -task-time the search runs later.
	execute := runner.execute
	runner.execute = func(t *simulator.Task) (types.AnyType, types.BaseMethodFault) {
		res, f := execute(t)
		foldersFirst(res)
		return res, f
	}
	return body
}

// foldersFirst orders search results by the depth of their folder.
func foldersFirst(res types.AnyType) {
	if a, ok := res.(types.ArrayOfHostDatastoreBrowserSearchResults); ok {
		r := a.HostDatastoreBrowserSearchResults
		depth := func(i int) int { return strings.Count(strings.TrimSuffix(r[i].FolderPath, "/"), "/") }
		sort.SliceStable(r, func(i, j int) bool { return depth(i) < depth(j) })
	}
}

func findAllByUuid(req interface{}) soap.HasFault {
	r := req.(*types.FindAllByUuid)
	res := &types.FindAllByUuidResponse{}
	kind := "HostSystem"
	if r.VmSearch {
		kind = "VirtualMachine"
	}
	for _, e := range simulator.Map.All(kind) {
		var uuid string
		switch o := e.(type) {
		case *simulator.VirtualMachine:
			uuid = o.Config.Uuid
			if r.InstanceUuid != nil && *r.InstanceUuid {
				uuid = o.Config.InstanceUuid
			}
		case *simulator.HostSystem:
			uuid = o.Summary.Hardware.Uuid
		}
		if strings.EqualFold(uuid, r.Uuid) && (r.Datacenter == nil || isUnder(e, *r.Datacenter)) {
			res.Returnval = append(res.Returnval, e.Reference())
		}
	}
	return &methods.FindAllByUuidBody{Res: res}
}

// isUnder tells whether the entity lies under the other (a datacenter, a folder, ...).
func isUnder(e mo.Entity, above types.ManagedObjectReference) bool {
	for p := e.Entity().Parent; p != nil; p = simulator.Map.Get(*p).(mo.Entity).Entity().Parent {
		if *p == above {
			return true
		}
	}
	return false
}
