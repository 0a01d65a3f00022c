package main

// SearchIndex.FindAllByUuid, which the simulator lacks: every VM (or host) of the datacenter, or of all
// datacenters, whose BIOS UUID (or, for VMs with instanceUuid set, instance UUID) is the one asked for.

import (
	"strings"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	extraMethods["FindAllByUuid"] = findAllByUuid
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
		if strings.EqualFold(uuid, r.Uuid) && (r.Datacenter == nil || inDatacenter(e, *r.Datacenter)) {
			res.Returnval = append(res.Returnval, e.Reference())
		}
	}
	return &methods.FindAllByUuidBody{Res: res}
}

// inDatacenter tells whether the entity lies under the datacenter.
func inDatacenter(e mo.Entity, dc types.ManagedObjectReference) bool {
	for p := e.Entity().Parent; p != nil; p = simulator.Map.Get(*p).(mo.Entity).Entity().Parent {
		if *p == dc {
			return true
		}
	}
	return false
}
