package main

// A datastore's host mounts: the simulator creates the shared local datastore once per host under one reference,
// and the last copy registered lists only the last host as mounting it, though every host lists the datastore.
// As on vCenter, each datastore here lists every host that has it mounted.

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			for _, ref := range host.Datastore {
				ds := simulator.Map.Get(ref).(*simulator.Datastore)
				mounted := false
				for _, m := range ds.Host {
					mounted = mounted || m.Key == host.Self
				}
				if !mounted {
					ds.Host = append(ds.Host, types.DatastoreHostMount{Key: host.Self, MountInfo: ds.Host[0].MountInfo})
				}
			}
		}
	})
}
