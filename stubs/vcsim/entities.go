package main

// What the inventory jobs need and the simulator lacks against vCenter: vCenter's property collector
// resolves a reference typed by a supertype ("ManagedEntity") by its value, the simulator answers
// ManagedObjectNotFound; a vApp's "resourcePool" is its child pools (the simulator sends the vApp's embedded
// ResourcePool object, which the client cannot read); a local datastore the hosts share lists every host
// mounting it (the simulator keeps only the last host that created it); and the inventory holds a vApp with a VM in it (the vCenter model has none).

import (
	"context"

	"github.com/vmware/govmomi"
	"github.com/vmware/govmomi/find"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

// entityCollector is the property collector, resolving unknown references by their value first.
type entityCollector struct {
	simulator.PropertyCollector
}

func resolveEntities(specs []types.PropertyFilterSpec) {
	for i := range specs {
		for j := range specs[i].ObjectSet {
			obj := &specs[i].ObjectSet[j].Obj
			if simulator.Map.Get(*obj) != nil {
				continue
			}
			for _, e := range simulator.Map.All("") {
				if e.Reference().Value == obj.Value {
					*obj = e.Reference()
				}
			}
		}
	}
}

func childPools(objects []types.ObjectContent) {
	for _, o := range objects {
		for i, p := range o.PropSet {
			if app, ok := simulator.Map.Get(o.Obj).(*simulator.VirtualApp); ok && p.Name == "resourcePool" {
				o.PropSet[i].Val = &types.ArrayOfManagedObjectReference{ManagedObjectReference: app.ResourcePool.ResourcePool}
			}
		}
	}
}

func (pc *entityCollector) RetrieveProperties(ctx *simulator.Context, r *types.RetrieveProperties) soap.HasFault {
	resolveEntities(r.SpecSet)
	res := pc.PropertyCollector.RetrieveProperties(ctx, r)
	if body, ok := res.(*methods.RetrievePropertiesBody); ok && body.Res != nil {
		childPools(body.Res.Returnval)
	}
	return res
}

func (pc *entityCollector) RetrievePropertiesEx(ctx *simulator.Context, r *types.RetrievePropertiesEx) soap.HasFault {
	resolveEntities(r.SpecSet)
	res := pc.PropertyCollector.RetrievePropertiesEx(ctx, r)
	if body, ok := res.(*methods.RetrievePropertiesExBody); ok && body.Res != nil && body.Res.Returnval != nil {
		childPools(body.Res.Returnval.Objects)
	}
	return res
}

func init() {
	started = append(started, func(model *simulator.Model, server *simulator.Server) {
		pc := &entityCollector{}
		pc.Self = model.ServiceContent.PropertyCollector
		simulator.Map.Put(pc)

		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			for _, ref := range host.Datastore {
				ds := simulator.Map.Get(ref).(*simulator.Datastore)
				mounted := false
				for _, m := range ds.Host {
					mounted = mounted || m.Key == host.Self
				}
				if !mounted && len(ds.Host) > 0 {
					ds.Host = append(ds.Host, types.DatastoreHostMount{Key: host.Self, MountInfo: ds.Host[0].MountInfo})
				}
			}
		}

		ctx := context.Background()
		c, err := govmomi.NewClient(ctx, server.URL, true)
		if err != nil {
			panic(err)
		}
		defer c.Logout(ctx)
		finder := find.NewFinder(c.Client)
		dc, err := finder.DefaultDatacenter(ctx)
		if err != nil {
			panic(err)
		}
		finder.SetDatacenter(dc)
		pool, err := finder.ResourcePool(ctx, "DC0_C0/Resources")
		if err != nil {
			panic(err)
		}
		vapp, err := pool.CreateVApp(ctx, "DC0_C0_APP0", types.DefaultResourceConfigSpec(), simulator.NewVAppConfigSpec(), nil)
		if err != nil {
			panic(err)
		}
		task, _ := vapp.CreateChildVM(ctx, types.VirtualMachineConfigSpec{Name: "DC0_C0_APP0_VM0", GuestId: "otherGuest",
			Files: &types.VirtualMachineFileInfo{VmPathName: "[LocalDS_0]"}}, nil)
		if err = task.Wait(ctx); err != nil {
			panic(err)
		}
	})
}
