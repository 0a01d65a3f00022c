package main

// vCenter reports the permissions set on an entity in the entity's `permission` property; the simulator keeps
// them only in its AuthorizationManager, so the property stays empty (and a VM's owners are never found). This
// manager wraps the simulator's: it takes in the permissions the model put on entities (the root folder's), and
// writes an entity's permissions to its property whenever they are set or removed. Setting merges as vCenter
// does: a rule replaces the one of the same principal and leaves the others. The login user is an
// administrator (Admin on the root folder), and HasPrivilegeOnEntity answers from the role the session's user
// holds on the entity (set there, or propagated from the nearest parent), so that a refusal can be seen.
// The internal DisableMethods lists the methods an extension disables in the entities' disabledMethod.

import (
	"reflect"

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

// disableMethods is the internal method's request, which govmomi does not know.
type disableMethods struct {
	This   types.ManagedObjectReference   `xml:"_this"`
	Entity []types.ManagedObjectReference `xml:"entity"`
	Method []struct {
		Method string `xml:"method"`
	} `xml:"method"`
	SourceId string `xml:"sourceId,omitempty"`
}

type DisableMethodsResponse struct{}

type disableMethodsBody struct {
	Res    *DisableMethodsResponse `xml:"urn:vim25 DisableMethodsResponse,omitempty"`
	Fault_ *soap.Fault             `xml:"http://schemas.xmlsoap.org/soap/envelope/ Fault,omitempty"`
}

func (b *disableMethodsBody) Fault() *soap.Fault { return b.Fault_ }

// HasPrivilegeOnEntityResponse keeps the false answers, which govmomi's type (omitempty) drops.
type HasPrivilegeOnEntityResponse struct {
	Returnval []bool `xml:"returnval"`
}

type hasPrivilegeOnEntityBody struct {
	Res    *HasPrivilegeOnEntityResponse `xml:"urn:vim25 HasPrivilegeOnEntityResponse,omitempty"`
	Fault_ *soap.Fault                   `xml:"http://schemas.xmlsoap.org/soap/envelope/ Fault,omitempty"`
}

func (b *hasPrivilegeOnEntityBody) Fault() *soap.Fault { return b.Fault_ }

func init() {
	types.Add("DisableMethods", reflect.TypeOf((*disableMethods)(nil)).Elem())
	started = append(started, func(_ *simulator.Model, server *simulator.Server) {
		content := simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content
		ref := *content.AuthorizationManager
		m := &authorizationManager{*simulator.Map.Get(ref).(*simulator.AuthorizationManager)}
		simulator.Map.Put(m)
		for _, kind := range []string{"Folder", "Datacenter", "ClusterComputeResource", "ComputeResource", "HostSystem",
			"ResourcePool", "VirtualApp", "VirtualMachine", "Datastore", "Network", "DistributedVirtualPortgroup",
			"VmwareDistributedVirtualSwitch"} {
			for _, e := range simulator.Map.All(kind) {
				m.SetEntityPermissions(&types.SetEntityPermissions{Entity: e.Reference(), Permission: e.Entity().Permission})
			}
		}
		m.SetEntityPermissions(&types.SetEntityPermissions{Entity: content.RootFolder, Permission: []types.Permission{
			{Principal: server.URL.User.Username(), RoleId: -1, Propagate: true}}})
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

func (m *authorizationManager) HasPrivilegeOnEntity(ctx *simulator.Context, req *types.HasPrivilegeOnEntity) soap.HasFault {
	if simulator.Map.Get(req.Entity) == nil || req.SessionId != ctx.Session.Key {
		return &hasPrivilegeOnEntityBody{Fault_: simulator.Fault("", &types.InvalidArgument{})}
	}
	role := m.role(ctx.Session.UserName, req.Entity)
	res := make([]bool, len(req.PrivId))
	for i, id := range req.PrivId {
		res[i] = role != nil && role.RoleId == -1 // Admin holds every privilege
		for j := 0; role != nil && j < len(role.Privilege) && !res[i]; j++ {
			res[i] = role.Privilege[j] == id
		}
	}
	return &hasPrivilegeOnEntityBody{Res: &HasPrivilegeOnEntityResponse{Returnval: res}}
}

// role is the role of the user's permission on the entity, else of the nearest propagating one above it. The
// managers, which are no entities, are ruled by the root folder's permissions.
func (m *authorizationManager) role(user string, entity types.ManagedObjectReference) *types.AuthorizationRole {
	if _, ok := simulator.Map.Get(entity).(mo.Entity); !ok {
		entity = simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.RootFolder
	}
	for ref, self := &entity, true; ref != nil; self = false {
		for _, p := range m.permissions(*ref) {
			for i := range m.RoleList {
				if p.Principal == user && !p.Group && (self || p.Propagate) && m.RoleList[i].RoleId == p.RoleId {
					return &m.RoleList[i]
				}
			}
		}
		ref = simulator.Map.Get(*ref).(mo.Entity).Entity().Parent
	}
	return nil
}

func (m *authorizationManager) DisableMethods(req *disableMethods) soap.HasFault {
	for _, ref := range req.Entity {
		e, ok := simulator.Map.Get(ref).(mo.Entity)
		if !ok {
			return &disableMethodsBody{Fault_: simulator.Fault("", &types.ManagedObjectNotFound{Obj: ref})}
		}
		simulator.Map.WithLock(e, func() {
			for _, r := range req.Method {
				e.Entity().DisabledMethod = append(e.Entity().DisabledMethod, r.Method)
			}
		})
	}
	return &disableMethodsBody{Res: &DisableMethodsResponse{}}
}
