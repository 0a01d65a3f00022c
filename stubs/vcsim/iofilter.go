package main

// The IO filter manager, as vCenter's: a filter is installed on a cluster from a VIB offline bundle that the
// stand-in fetches from its URL as a host would (an archive whose vib20/<name>/<vendor>_<kind>_<name>_<version>.vib
// entry names the filter), listed with its last operation, upgraded, uninstalled; an installed filter offers
// its capability to the storage-policy service, and the disks that use it are those under a policy with it.

import (
	"archive/zip"
	"bytes"
	"crypto/tls"
	"fmt"
	"io/ioutil"
	"net/http"
	"path"
	"strings"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

// ioFilters holds the filters of each cluster by cluster moref value and filter id.
var ioFilters = map[string]map[string]*types.ClusterIoFilterInfo{}

func init() {
	extraMethods["InstallIoFilter_Task"] = installIoFilter
	extraMethods["UpgradeIoFilter_Task"] = upgradeIoFilter
	extraMethods["UninstallIoFilter_Task"] = uninstallIoFilter
	extraMethods["ResolveInstallationErrorsOnCluster_Task"] = resolveInstallationErrors
	extraMethods["QueryIoFilterInfo"] = queryIoFilterInfo
	extraMethods["QueryIoFilterIssues"] = queryIoFilterIssues
	extraMethods["QueryDisksUsingFilter"] = queryDisksUsingFilter
}

// fetchVib reads the filter's name, vendor and version from the offline bundle at url.
func fetchVib(url string) (*types.IoFilterInfo, types.BaseMethodFault) {
	client := &http.Client{Transport: &http.Transport{TLSClientConfig: &tls.Config{InsecureSkipVerify: true}}}
	res, err := client.Get(url)
	if err != nil || res.StatusCode != http.StatusOK {
		return nil, &types.InvalidArgument{InvalidProperty: "vibUrl"}
	}
	data, _ := ioutil.ReadAll(res.Body)
	res.Body.Close()
	bundle, err := zip.NewReader(bytes.NewReader(data), int64(len(data)))
	if err != nil {
		return nil, &types.InvalidArgument{InvalidProperty: "vibUrl"}
	}
	for _, f := range bundle.File {
		dir, file := path.Split(f.Name)
		name := path.Base(dir)
		i := strings.Index(file, "_"+name+"_")
		if !strings.HasPrefix(f.Name, "vib20/") || !strings.HasSuffix(file, ".vib") || i < 0 {
			continue
		}
		vendor := strings.SplitN(file[:i], "_", 2)[0]
		return &types.IoFilterInfo{Id: vendor + "_" + name, Name: name, Vendor: vendor,
			Version: strings.TrimSuffix(file[i+len(name)+2:], ".vib"), Type: "cache"}, nil
	}
	return nil, &types.InvalidArgument{InvalidProperty: "vibUrl"}
}

// filterTask runs the work as a task on the cluster and answers with the task, in the body that answer makes.
func filterTask(compRes types.ManagedObjectReference, name string, run func() (types.AnyType, types.BaseMethodFault),
	answer func(task types.ManagedObjectReference) soap.HasFault) soap.HasFault {
	if simulator.Map.Get(compRes) == nil {
		return fault("", &types.ManagedObjectNotFound{Obj: compRes})
	}
	task := simulator.CreateTask(compRes, name, func(*simulator.Task) (types.AnyType, types.BaseMethodFault) { return run() })
	return answer(task.Run())
}

func clusterFilter(compRes types.ManagedObjectReference, id string) *types.ClusterIoFilterInfo {
	return ioFilters[compRes.Value][id]
}

func installIoFilter(req interface{}) soap.HasFault {
	r := req.(*types.InstallIoFilter_Task)
	return filterTask(r.CompRes, "installIoFilter", func() (types.AnyType, types.BaseMethodFault) {
		info, f := fetchVib(r.VibUrl)
		if f != nil {
			return nil, f
		}
		if ioFilters[r.CompRes.Value] == nil {
			ioFilters[r.CompRes.Value] = map[string]*types.ClusterIoFilterInfo{}
		}
		ioFilters[r.CompRes.Value][info.Id] = &types.ClusterIoFilterInfo{IoFilterInfo: *info, OpType: "install", VibUrl: r.VibUrl}
		return nil, nil
	}, func(task types.ManagedObjectReference) soap.HasFault {
		return &methods.InstallIoFilter_TaskBody{Res: &types.InstallIoFilter_TaskResponse{Returnval: task}}
	})
}

func upgradeIoFilter(req interface{}) soap.HasFault {
	r := req.(*types.UpgradeIoFilter_Task)
	return filterTask(r.CompRes, "upgradeIoFilter", func() (types.AnyType, types.BaseMethodFault) {
		filter := clusterFilter(r.CompRes, r.FilterId)
		if filter == nil {
			return nil, &types.NotFound{}
		}
		info, f := fetchVib(r.VibUrl)
		if f != nil {
			return nil, f
		}
		filter.Version, filter.OpType, filter.VibUrl = info.Version, "upgrade", r.VibUrl
		return nil, nil
	}, func(task types.ManagedObjectReference) soap.HasFault {
		return &methods.UpgradeIoFilter_TaskBody{Res: &types.UpgradeIoFilter_TaskResponse{Returnval: task}}
	})
}

func uninstallIoFilter(req interface{}) soap.HasFault {
	r := req.(*types.UninstallIoFilter_Task)
	return filterTask(r.CompRes, "uninstallIoFilter", func() (types.AnyType, types.BaseMethodFault) {
		filter := clusterFilter(r.CompRes, r.FilterId)
		if filter == nil {
			return nil, &types.NotFound{}
		}
		if len(disksUsing(r.CompRes, filter.Name)) > 0 {
			return nil, &types.InvalidState{}
		}
		delete(ioFilters[r.CompRes.Value], r.FilterId)
		return nil, nil
	}, func(task types.ManagedObjectReference) soap.HasFault {
		return &methods.UninstallIoFilter_TaskBody{Res: &types.UninstallIoFilter_TaskResponse{Returnval: task}}
	})
}

func resolveInstallationErrors(req interface{}) soap.HasFault {
	r := req.(*types.ResolveInstallationErrorsOnCluster_Task)
	return filterTask(r.Cluster, "resolveInstallationErrorsOnCluster", func() (types.AnyType, types.BaseMethodFault) {
		if clusterFilter(r.Cluster, r.FilterId) == nil {
			return nil, &types.NotFound{}
		}
		return nil, nil
	}, func(task types.ManagedObjectReference) soap.HasFault {
		return &methods.ResolveInstallationErrorsOnCluster_TaskBody{Res: &types.ResolveInstallationErrorsOnCluster_TaskResponse{Returnval: task}}
	})
}

func queryIoFilterInfo(req interface{}) soap.HasFault {
	r := req.(*types.QueryIoFilterInfo)
	body := &methods.QueryIoFilterInfoBody{Res: new(types.QueryIoFilterInfoResponse)}
	for _, filter := range ioFilters[r.CompRes.Value] {
		body.Res.Returnval = append(body.Res.Returnval, *filter)
	}
	return body
}

func queryIoFilterIssues(req interface{}) soap.HasFault {
	r := req.(*types.QueryIoFilterIssues)
	filter := clusterFilter(r.CompRes, r.FilterId)
	if filter == nil {
		return fault("", &types.NotFound{})
	}
	return &methods.QueryIoFilterIssuesBody{Res: &types.QueryIoFilterIssuesResponse{
		Returnval: types.IoFilterQueryIssueResult{OpType: filter.OpType}}}
}

func queryDisksUsingFilter(req interface{}) soap.HasFault {
	r := req.(*types.QueryDisksUsingFilter)
	filter := clusterFilter(r.CompRes, r.FilterId)
	if filter == nil {
		return fault("", &types.NotFound{})
	}
	return &methods.QueryDisksUsingFilterBody{Res: &types.QueryDisksUsingFilterResponse{Returnval: disksUsing(r.CompRes, filter.Name)}}
}

// disksUsing gives the disks of the cluster's VMs whose storage policy has the filter's capability.
func disksUsing(compRes types.ManagedObjectReference, capability string) []types.VirtualDiskId {
	var disks []types.VirtualDiskId
	pbmLock.Lock()
	defer pbmLock.Unlock()
	for key, profile := range pbmAssociations {
		var vm string
		var disk int32
		if n, _ := fmt.Sscanf(strings.Replace(strings.TrimPrefix(key, "virtualDiskId:"), ":", " ", 1), "%s %d", &vm, &disk); n != 2 {
			continue
		}
		ref := types.ManagedObjectReference{Type: "VirtualMachine", Value: vm}
		machine, ok := simulator.Map.Get(ref).(*simulator.VirtualMachine)
		if !ok || machine.ResourcePool == nil || !profileHasCapability(profile, capability) {
			continue
		}
		if pool, ok := simulator.Map.Get(*machine.ResourcePool).(*simulator.ResourcePool); ok && pool.Owner == compRes {
			disks = append(disks, types.VirtualDiskId{Vm: ref, DiskId: disk})
		}
	}
	return disks
}
