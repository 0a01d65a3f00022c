package main

// The simulator's model powers on all its VMs, so no VM has been powered off for a while and vCenter's event
// history of such a VM (its power-off event, older than now) is missing. With -poweredoff name=duration the
// named VM is powered off through the API as usual and its recorded events are moved back by the duration, as
// if it had been powered off that long ago.

import (
	"context"
	"flag"
	"log"
	"strings"
	"time"

	"github.com/vmware/govmomi"
	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/types"
)

var poweredOff = flag.String("poweredoff", "", "a VM powered off that long ago, as name=duration (DC0_H0_VM1=5h)")

func init() {
	started = append(started, func(_ *simulator.Model, server *simulator.Server) {
		if *poweredOff == "" {
			return
		}
		arg := strings.SplitN(*poweredOff, "=", 2)
		ago, err := time.ParseDuration(arg[len(arg)-1])
		if err != nil || len(arg) != 2 {
			log.Fatalf("-poweredoff %s: want name=duration", *poweredOff)
		}
		ctx := context.Background()
		c, err := govmomi.NewClient(ctx, server.URL, true)
		if err != nil {
			log.Fatal(err)
		}
		defer c.Logout(ctx)
		for _, e := range simulator.Map.All("VirtualMachine") {
			if e.Entity().Name != arg[0] {
				continue
			}
			task, err := object.NewVirtualMachine(c.Client, e.Reference()).PowerOff(ctx)
			if err == nil {
				err = task.Wait(ctx)
			}
			if err != nil {
				log.Fatal(err)
			}
			filter := types.EventFilterSpec{Entity: &types.EventFilterSpecByEntity{Entity: e.Reference(),
				Recursion: types.EventFilterSpecRecursionOptionSelf}, MaxCount: 1000}
			res := simulator.Map.EventManager().QueryEvents(nil, &types.QueryEvents{Filter: filter})
			for _, event := range res.(*methods.QueryEventsBody).Res.Returnval {
				event.GetEvent().CreatedTime = event.GetEvent().CreatedTime.Add(-ago)
			}
			return
		}
		log.Fatalf("-poweredoff: no VM %s", arg[0])
	})
}
