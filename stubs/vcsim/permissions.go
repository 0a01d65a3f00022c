package main

// vCenter reports the permissions set on an entity in the entity's `permission` property; the simulator keeps
// them only in its AuthorizationManager, so the property stays empty (and a VM's owners are never found). This
// manager wraps the simulator's: it takes in the permissions the model put on entities (the root folder's), and
// writes an entity's permissions to its property whenever they are set or removed. Setting merges as vCenter
// does: a rule replaces the one of the same principal and leaves the others.

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

type authorizationManager struct {
	simulator.AuthorizationManager
}

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		ref := *simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.AuthorizationManager
		m := &authorizationManager{*simulator.Map.Get(ref).(*simulator.AuthorizationManager)}
		simulator.Map.Put(m)
		for _, kind := range []string{"Folder", "Datacenter", "ClusterComputeResource", "ComputeResource", "HostSystem",
			"ResourcePool", "VirtualApp", "VirtualMachine", "Datastore", "Network", "DistributedVirtualPortgroup",
			"VmwareDistributedVirtualSwitch"} {
			for _, e := range simulator.Map.All(kind) {
				m.SetEntityPermissions(&types.SetEntityPermissions{Entity: e.Reference(), Permission: e.Entity().Permission})
			}
		}
	})
}

func (m *authorizationManager) permissions(entity types.ManagedObjectReference) []types.Permission {
	res := m.AuthorizationManager.RetrieveEntityPermissions(&types.RetrieveEntityPermissions{Entity: entity})
	return res.(*methods.RetrieveEntityPermissionsBody).Res.Returnval
}

func (m *authorizationManager) show(entity types.ManagedObjectReference) {
	e := simulator.Map.Get(entity).(mo.Entity)
	simulator.Map.WithLock(e, func() { e.Entity().Permission = m.permissions(entity) })
}

func (m *authorizationManager) SetEntityPermissions(req *types.SetEntityPermissions) soap.HasFault {
	if simulator.Map.Get(req.Entity) == nil {
		return &methods.SetEntityPermissionsBody{Fault_: simulator.Fault("", &types.ManagedObjectNotFound{Obj: req.Entity})}
	}
	all := req.Permission
	for _, old := range m.permissions(req.Entity) {
		kept := true
		for _, p := range req.Permission {
			kept = kept && (p.Principal != old.Principal || p.Group != old.Group)
		}
		if kept {
			all = append(all, old)
		}
	}
	for i := range all {
		all[i].Entity = &req.Entity
	}
	res := m.AuthorizationManager.SetEntityPermissions(&types.SetEntityPermissions{Entity: req.Entity, Permission: all})
	m.show(req.Entity)
	return res
}

func (m *authorizationManager) RemoveEntityPermission(req *types.RemoveEntityPermission) soap.HasFault {
	res := m.AuthorizationManager.RemoveEntityPermission(req)
	m.show(req.Entity)
	return res
}
