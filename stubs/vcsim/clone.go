package main

// vCenter gives a clone the CPU count and memory its clone spec's config asks for; the simulator's
// CloneVM_Task copies the source's and ignores them. This handler lets the simulator clone, then applies
// them to the clone before the answer goes out.

import (
	"bytes"
	"io/ioutil"
	"net/http"
	"net/http/httptest"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	handlers = append(handlers, cloneHardware)
}

func cloneHardware(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		req, ok := (*types.CloneVM_Task)(nil), false
		if r.Method == http.MethodPost && r.URL.Path == "/sdk" {
			body, _ := ioutil.ReadAll(r.Body)
			r.Body = ioutil.NopCloser(bytes.NewReader(body))
			if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil {
				req, ok = method.Body.(*types.CloneVM_Task)
			}
		}
		if !ok || req.Spec.Config == nil {
			next.ServeHTTP(w, r)
			return
		}
		rec := httptest.NewRecorder()
		next.ServeHTTP(rec, r)
		folder, _ := simulator.Map.Get(req.Folder).(*simulator.Folder)
		if folder != nil {
			if vm, _ := simulator.Map.FindByName(req.Name, folder.ChildEntity).(*simulator.VirtualMachine); vm != nil {
				simulator.Map.WithLock(vm, func() {
					if n := req.Spec.Config.NumCPUs; n != 0 {
						vm.Config.Hardware.NumCPU, vm.Summary.Config.NumCpu = n, n
					}
					if m := int32(req.Spec.Config.MemoryMB); m != 0 {
						vm.Config.Hardware.MemoryMB, vm.Summary.Config.MemorySizeMB = m, m
					}
				})
			}
		}
		for k, v := range rec.Header() {
			w.Header()[k] = v
		}
		w.WriteHeader(rec.Code)
		w.Write(rec.Body.Bytes())
	})
}
