package main

// The VM disk counters (disk usage, read and write rates): the simulator holds samples for them in its
// VM metric data, but its list of a VM's available metrics names none of them, so a query for a VM's disk
// counters finds nothing; vCenter reports them for every VM. They are added, aggregate instance, before
// the model is created (the performance manager copies the list then).

import (
	"github.com/vmware/govmomi/simulator/vpx"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	for _, c := range vpx.PerfCounter {
		name := c.NameInfo.GetElementDescription().Key
		if c.GroupInfo.GetElementDescription().Key == "disk" && c.RollupType == types.PerfSummaryTypeAverage &&
			(name == "usage" || name == "read" || name == "write") {
			vpx.VmMetrics = append(vpx.VmMetrics, types.PerfMetricId{CounterId: c.Key})
		}
	}
}
