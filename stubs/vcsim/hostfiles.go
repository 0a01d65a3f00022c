package main

// A host's own file service, as the library reaches it past vCenter: https://<host name>/folder/<path>
// ?dcPath=ha-datacenter&dsName=<ds>, with a vmware_cgi_ticket cookie from SessionManager.
// AcquireGenericServiceTicket (the simulator issues tickets it never checks; here a ticket is kept with the URL
// and method it was asked for and is good for one such request). With -hostip the standalone host is named
// after the stand-in's address, as a host added to vCenter by its IP is, so that its name reaches this server.

import (
	"flag"
	"net"
	"net/http"
	"net/url"
	"strings"
	"sync"

	"github.com/google/uuid"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var (
	hostByIP = flag.Bool("hostip", false, "name the standalone host after the stand-in's address")
	tickets  = map[string]types.SessionManagerHttpServiceRequestSpec{}
	ticketMu sync.Mutex
)

func init() {
	started = append(started, func(_ *simulator.Model, server *simulator.Server) {
		if !*hostByIP {
			return
		}
		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			if cr, ok := simulator.Map.Get(*host.Parent).(*mo.ComputeResource); ok {
				host.Name = server.URL.Hostname()
				host.Summary.Config.Name = host.Name
				cr.Name = host.Name
				return
			}
		}
	})
	extraMethods["AcquireGenericServiceTicket"] = acquireGenericServiceTicket
	handlers = append(handlers, hostFiles)
}

func acquireGenericServiceTicket(req interface{}) soap.HasFault {
	spec := req.(*types.AcquireGenericServiceTicket).Spec.(*types.SessionManagerHttpServiceRequestSpec)
	u, err := url.Parse(spec.Url)
	if err != nil {
		return fault("", &types.InvalidArgument{InvalidProperty: "url"})
	}
	id := uuid.New().String()
	ticketMu.Lock()
	tickets[id] = *spec
	ticketMu.Unlock()
	return &methods.AcquireGenericServiceTicketBody{Res: &types.AcquireGenericServiceTicketResponse{
		Returnval: types.SessionManagerGenericServiceTicket{Id: id, HostName: u.Hostname()}}}
}

// hostFiles answers /folder/ requests for dcPath=ha-datacenter: the host named in the request's address, its
// ticket, its datastore; the file itself is served by the simulator from that datastore's datacenter.
func hostFiles(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		query := r.URL.Query()
		if !strings.HasPrefix(r.URL.Path, "/folder/") || query.Get("dcPath") != "ha-datacenter" {
			next.ServeHTTP(w, r)
			return
		}
		host, name := addressedHost(r)
		if host == nil {
			w.WriteHeader(http.StatusNotFound)
			return
		}
		if !takeTicket(r, name) {
			w.WriteHeader(http.StatusUnauthorized)
			return
		}
		ds := simulator.Map.FindByName(query.Get("dsName"), host.Datastore)
		if ds == nil {
			w.WriteHeader(http.StatusNotFound)
			return
		}
		parent := simulator.Map.Get(*host.Parent).(mo.Entity)
		for parent.Reference().Type != "Datacenter" {
			parent = simulator.Map.Get(*parent.Entity().Parent).(mo.Entity)
		}
		query.Set("dcPath", parent.Entity().Name)
		r.URL.RawQuery = query.Encode()
		next.ServeHTTP(w, r)
	})
}

// addressedHost is the host named in the request's address, and that name.
func addressedHost(r *http.Request) (*simulator.HostSystem, string) {
	name := r.Host
	if h, _, err := net.SplitHostPort(r.Host); err == nil {
		name = h
	}
	host, _ := simulator.Map.FindByName(name, hostRefs()).(*simulator.HostSystem)
	return host, name
}

func hostRefs() []types.ManagedObjectReference {
	var refs []types.ManagedObjectReference
	for _, e := range simulator.Map.All("HostSystem") {
		refs = append(refs, e.Reference())
	}
	return refs
}

// takeTicket uses up the request's ticket if it was asked for this host, path and method.
func takeTicket(r *http.Request, host string) bool {
	cookie, err := r.Cookie("vmware_cgi_ticket")
	if err != nil {
		return false
	}
	ticketMu.Lock()
	defer ticketMu.Unlock()
	spec, ok := tickets[cookie.Value]
	if !ok {
		return false
	}
	delete(tickets, cookie.Value)
	u, err := url.Parse(spec.Url)
	methods := map[string]string{"httpGet": http.MethodGet, "httpPut": http.MethodPut, "httpPost": http.MethodPost}
	return err == nil && u.Hostname() == host && u.Path == r.URL.Path && methods[spec.Method] == r.Method
}
