package main

// vCenter keeps each host's advanced settings apart; the simulator hands every host's option manager the same
// option values, so that a value set on one host reads back on all. At start each host gets copies of its own.

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		for _, e := range simulator.Map.All("HostSystem") {
			m := simulator.Map.Get(*e.(*simulator.HostSystem).ConfigManager.AdvancedOption).(*simulator.OptionManager)
			own := make([]types.BaseOptionValue, len(m.Setting))
			for i, opt := range m.Setting {
				value := *opt.GetOptionValue()
				own[i] = &value
			}
			m.Setting = own
		}
	})
}
