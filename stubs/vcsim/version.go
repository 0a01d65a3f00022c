package main

// The version the stand-in reports (-version 7.0.3): vCenter's version and API version (7.0.3.0) in its
// service content, and its hosts' product version, in place of the simulator's 6.5.

import (
	"flag"
	"strings"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/types"
)

var version = flag.String("version", "", "version to report for vCenter and its hosts, e.g. 7.0.3")

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		if *version == "" {
			return
		}
		report(&simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.About)
		for _, obj := range simulator.Map.All("HostSystem") {
			host := obj.(*simulator.HostSystem)
			product := *host.Summary.Config.Product
			report(&product)
			host.Summary.Config.Product, host.Config.Product = &product, product
		}
	})
}

func report(about *types.AboutInfo) {
	about.FullName = strings.Replace(about.FullName, about.Version, *version, 1)
	about.Version, about.ApiVersion = *version, *version+".0"
}
