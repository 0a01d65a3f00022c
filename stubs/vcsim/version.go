package main

// The version the stand-in reports (-version 7.0.3): vCenter's version and API version (7.0.3.0) in its
// service content, and its hosts' product version, in place of the simulator's 6.5. Below 6.7 a vCenter or
// host decodes the dsName and dcPath of a /folder request twice (callers encode them twice for it).

import (
	"flag"
	"fmt"
	"net/http"
	"net/url"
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
	handlers = append(handlers, folderNames)
}

// folderNames decodes dsName and dcPath once more when the vCenter or host (dcPath=ha-datacenter, by the
// request's address) that a /folder request addresses reports a version below 6.7.
func folderNames(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		query := r.URL.Query()
		if strings.HasPrefix(r.URL.Path, "/folder/") {
			about := simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.About
			if query.Get("dcPath") == "ha-datacenter" {
				if host, _ := addressedHost(r); host != nil {
					about = *host.Summary.Config.Product
				}
			}
			var major, minor int
			fmt.Sscanf(about.Version, "%d.%d", &major, &minor)
			if major < 6 || major == 6 && minor < 7 {
				for _, key := range []string{"dsName", "dcPath"} {
					if value, err := url.PathUnescape(query.Get(key)); err == nil && value != query.Get(key) {
						query.Set(key, value)
					}
				}
				r.URL.RawQuery = query.Encode()
			}
		}
		next.ServeHTTP(w, r)
	})
}

func report(about *types.AboutInfo) {
	about.FullName = strings.Replace(about.FullName, about.Version, *version, 1)
	about.Version, about.ApiVersion = *version, *version+".0"
}
