package main

// vCenter gives custom field definitions positive keys; the simulator's first field gets key 0, which
// callers take for "no field". A definition made and removed at start moves the simulator's next key to 1.
// Setting a field that already holds a value on an entity replaces that value, as on vCenter (setCustomValue
// and SetField); the simulator adds a second value under the same key and keeps reading the first.

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		m := simulator.Map.CustomFieldsManager()
		res := m.AddCustomFieldDef(&types.AddCustomFieldDef{Name: "key 0", MoType: "VirtualMachine"})
		m.RemoveCustomFieldDef(&types.RemoveCustomFieldDef{Key: res.(*methods.AddCustomFieldDefBody).Res.Returnval.Key})
	})
	// The entity is locked by answerMethods.
	extraMethods["setCustomValue"] = func(req interface{}) soap.HasFault {
		r := req.(*types.SetCustomValue)
		for _, field := range simulator.Map.CustomFieldsManager().Field {
			if field.Name == r.Key && (field.ManagedObjectType == "" || field.ManagedObjectType == r.This.Type) {
				return setField(r.This, field.Key, r.Value, &methods.SetCustomValueBody{Res: &types.SetCustomValueResponse{}})
			}
		}
		return fault("", &types.InvalidArgument{InvalidProperty: "key"})
	}
	// The manager is locked by answerMethods; the entity is locked here.
	extraMethods["SetField"] = func(req interface{}) soap.HasFault {
		r := req.(*types.SetField)
		for _, field := range simulator.Map.CustomFieldsManager().Field {
			if field.Key == r.Key {
				var res soap.HasFault
				simulator.Map.WithLock(r.Entity, func() {
					res = setField(r.Entity, r.Key, r.Value, &methods.SetFieldBody{Res: &types.SetFieldResponse{}})
				})
				return res
			}
		}
		return fault("", &types.InvalidArgument{InvalidProperty: "key"})
	}
}

// setField puts the value of field key on the entity, in place of the one it holds, and answers done.
func setField(ref types.ManagedObjectReference, key int32, value string, done soap.HasFault) soap.HasFault {
	e, ok := simulator.Map.Get(ref).(mo.Entity)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: ref})
	}
	v := &types.CustomFieldStringValue{CustomFieldValue: types.CustomFieldValue{Key: key}, Value: value}
	entity := e.Entity()
	entity.CustomValue = replaceValue(entity.CustomValue, v)
	entity.Value = replaceValue(entity.Value, v)
	return done
}

func replaceValue(values []types.BaseCustomFieldValue, v *types.CustomFieldStringValue) []types.BaseCustomFieldValue {
	for i, old := range values {
		if old.GetCustomFieldValue().Key == v.Key {
			values[i] = v
			return values
		}
	}
	return append(values, v)
}
