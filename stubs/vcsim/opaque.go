package main

// Under -opaque ID the first datacenter gets an NSX opaque network with that id, as a vCenter with NSX has; the
// simulator's vCenter model has none. vCenter lists it among the datacenter's networks, which the simulator
// leaves out for an opaque network.

import (
	"flag"
	"log"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/types"
)

var opaqueID = flag.String("opaque", "", "id of an NSX opaque network to add to the first datacenter")

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		if *opaqueID == "" {
			return
		}
		dc := simulator.Map.All("Datacenter")[0].(*simulator.Datacenter)
		folder := simulator.Map.Get(dc.NetworkFolder).(*simulator.Folder)
		if err := folder.AddOpaqueNetwork(types.OpaqueNetworkSummary{OpaqueNetworkId: *opaqueID}); err != nil {
			log.Fatal(err)
		}
		net := simulator.Map.FindByName("nsx.LogicalSwitch-"+*opaqueID, folder.ChildEntity)
		simulator.Map.AddReference(dc, &dc.Network, net.Reference())
	})
}
