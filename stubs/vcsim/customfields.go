package main

// vCenter gives custom field definitions positive keys; the simulator's first field gets key 0, which
// callers take for "no field". A definition made and removed at start moves the simulator's next key to 1.

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		m := simulator.Map.CustomFieldsManager()
		res := m.AddCustomFieldDef(&types.AddCustomFieldDef{Name: "key 0", MoType: "VirtualMachine"})
		m.RemoveCustomFieldDef(&types.RemoveCustomFieldDef{Key: res.(*methods.AddCustomFieldDefBody).Res.Returnval.Key})
	})
}
