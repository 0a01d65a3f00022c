package main

// vCenter's extension manager, which the simulator lacks: extensionList, FindExtension, RegisterExtension
// and UnregisterExtension. And, as vCenter shows it, a VM's summary.config.managedBy follows its
// config.managedBy once a reconfigure has set it (an empty extension key clears it).

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

type extensionManager struct {
	mo.ExtensionManager
}

// managedBySync is told of every change of the simulator's objects (simulator.Map.AddHandler).
type managedBySync struct{}

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		ref := *simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.ExtensionManager
		simulator.Map.Put(&extensionManager{mo.ExtensionManager{Self: ref}})
		simulator.Map.AddHandler(&managedBySync{})
	})
}

func (m *extensionManager) find(key string) int {
	for i := range m.ExtensionList {
		if m.ExtensionList[i].Key == key {
			return i
		}
	}
	return -1
}

func (m *extensionManager) FindExtension(req *types.FindExtension) soap.HasFault {
	res := &types.FindExtensionResponse{}
	if i := m.find(req.ExtensionKey); i >= 0 {
		res.Returnval = &m.ExtensionList[i]
	}
	return &methods.FindExtensionBody{Res: res}
}

func (m *extensionManager) RegisterExtension(req *types.RegisterExtension) soap.HasFault {
	if m.find(req.Extension.Key) >= 0 {
		return &methods.RegisterExtensionBody{Fault_: simulator.Fault("", &types.AlreadyExists{Name: req.Extension.Key})}
	}
	m.ExtensionList = append(m.ExtensionList, req.Extension)
	return &methods.RegisterExtensionBody{Res: &types.RegisterExtensionResponse{}}
}

func (m *extensionManager) UnregisterExtension(req *types.UnregisterExtension) soap.HasFault {
	i := m.find(req.ExtensionKey)
	if i < 0 {
		return &methods.UnregisterExtensionBody{Fault_: simulator.Fault("", &types.NotFound{})}
	}
	m.ExtensionList = append(m.ExtensionList[:i], m.ExtensionList[i+1:]...)
	return &methods.UnregisterExtensionBody{Res: &types.UnregisterExtensionResponse{}}
}

func (*managedBySync) Reference() types.ManagedObjectReference {
	return types.ManagedObjectReference{Type: "managedBySync"}
}
func (*managedBySync) PutObject(mo.Reference)                    {}
func (*managedBySync) RemoveObject(types.ManagedObjectReference) {}

// UpdateObject: when a task on a VM ends, the VM's summary takes its config's managedBy.
func (*managedBySync) UpdateObject(obj mo.Reference, _ []types.PropertyChange) {
	t, ok := obj.(*mo.Task)
	if !ok || t.Info.Entity == nil || t.Info.State != types.TaskInfoStateSuccess {
		return
	}
	if vm, ok := simulator.Map.Get(*t.Info.Entity).(*simulator.VirtualMachine); ok {
		if vm.Config.ManagedBy != nil && vm.Config.ManagedBy.ExtensionKey == "" {
			vm.Config.ManagedBy = nil
		}
		vm.Summary.Config.ManagedBy = vm.Config.ManagedBy
	}
}
