package main

// OvfManager.ParseDescriptor, which the simulator lacks (it only creates import specs): the descriptor is parsed
// as CreateImportSpec parses it, and its virtual system's name, annotation, networks and properties are answered;
// a descriptor that does not parse is refused as CreateImportSpec refuses it. CreateImportSpec takes a disk
// capacity without allocation units in bytes, OVF's default unit (the simulator takes it in KB). A file uploaded
// to an import lease's device URL is written to the imported VM's file of that name (the simulator throws the
// bytes away).

import (
	"bytes"
	"encoding/xml"
	"io"
	"io/ioutil"
	"net/http"
	"net/http/httptest"
	"path"
	"strings"
	"sync"

	"github.com/vmware/govmomi/ovf"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

// importLeases maps an import lease's value, as its device URLs carry it, to the VM it imports.
var importLeases sync.Map

func init() {
	extraMethods["ParseDescriptor"] = parseDescriptor
	handlers = append(handlers, importFiles)
	started = append(started, func(*simulator.Model, *simulator.Server) {
		ref := *simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.OvfManager
		simulator.Map.Put(&ovfManager{*simulator.Map.Get(ref).(*simulator.OvfManager)})
	})
}

type ovfManager struct {
	simulator.OvfManager
}

func (m *ovfManager) CreateImportSpec(ctx *simulator.Context, req *types.CreateImportSpec) soap.HasFault {
	if env, err := ovf.Unmarshal(strings.NewReader(req.OvfDescriptor)); err == nil && env.Disk != nil {
		unit := "byte"
		for i := range env.Disk.Disks {
			if env.Disk.Disks[i].CapacityAllocationUnits == nil {
				env.Disk.Disks[i].CapacityAllocationUnits = &unit
			}
		}
		if b, err := xml.Marshal(env); err == nil {
			req.OvfDescriptor = string(b)
		}
	}
	return m.OvfManager.CreateImportSpec(ctx, req)
}

// importFiles notes the VM of each lease that ImportVApp answers, and writes what an upload to a lease's device
// URL carries to that VM's file, once the simulator has taken the upload.
func importFiles(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, req *http.Request) {
		res := httptest.NewRecorder()
		switch {
		case req.Method == http.MethodPost && req.URL.Path == "/sdk":
			body, _ := ioutil.ReadAll(req.Body)
			req.Body = ioutil.NopCloser(bytes.NewReader(body))
			method, err := simulator.UnmarshalBody(types.TypeFunc(), body)
			if err != nil || method.Name != "ImportVApp" {
				next.ServeHTTP(w, req)
				return
			}
			next.ServeHTTP(res, req)
			var answer struct {
				Lease string `xml:"Body>ImportVAppResponse>returnval"`
			}
			r := method.Body.(*types.ImportVApp)
			if spec, ok := r.Spec.(*types.VirtualMachineImportSpec); ok && xml.Unmarshal(res.Body.Bytes(), &answer) == nil {
				for _, e := range simulator.Map.All("VirtualMachine") {
					if vm := e.(*simulator.VirtualMachine); vm.Name == spec.ConfigSpec.Name && vm.ResourcePool != nil && *vm.ResourcePool == r.This {
						importLeases.Store(answer.Lease, vm.Self)
					}
				}
			}
		case (req.Method == http.MethodPut || req.Method == http.MethodPost) && strings.HasPrefix(req.URL.Path, "/nfc/"):
			var data bytes.Buffer
			req.Body = ioutil.NopCloser(io.TeeReader(req.Body, &data))
			next.ServeHTTP(res, req)
			if ref, ok := importLeases.Load(path.Base(path.Dir(req.URL.Path))); ok && res.Code == http.StatusOK {
				writeVMFile(simulator.Map.Get(ref.(types.ManagedObjectReference)).(*simulator.VirtualMachine), path.Base(req.URL.Path), data.Bytes())
			}
		default:
			next.ServeHTTP(w, req)
			return
		}
		replay(w, res)
	})
}

// writeVMFile writes data to the VM's device file of that name.
func writeVMFile(vm *simulator.VirtualMachine, name string, data []byte) {
	for _, d := range vm.Config.Hardware.Device {
		if b, ok := d.GetVirtualDevice().Backing.(types.BaseVirtualDeviceFileBackingInfo); ok {
			file := b.GetVirtualDeviceFileBackingInfo().FileName
			if local, f := datastoreFile(file, vm.Datastore); f == nil && path.Base(local) == name {
				_ = ioutil.WriteFile(local, data, 0644)
			}
		}
	}
}

func parseDescriptor(req interface{}) soap.HasFault {
	env, err := ovf.Unmarshal(strings.NewReader(req.(*types.ParseDescriptor).OvfDescriptor))
	if err != nil || env.VirtualSystem == nil {
		msg := "no VirtualSystem"
		if err != nil {
			msg = err.Error()
		}
		return fault(msg, &types.InvalidArgument{InvalidProperty: "ovfDescriptor"})
	}
	vs := env.VirtualSystem
	res := types.OvfParseDescriptorResult{DefaultEntityName: vs.ID}
	if vs.Name != nil {
		res.DefaultEntityName = *vs.Name
	}
	if len(vs.Annotation) > 0 {
		res.Annotation = vs.Annotation[0].Annotation
	}
	if env.Network != nil {
		for _, n := range env.Network.Networks {
			res.Network = append(res.Network, types.OvfNetworkInfo{Name: n.Name, Description: n.Description})
		}
	}
	for _, p := range vs.Product {
		for _, prop := range p.Property {
			info := types.VAppPropertyInfo{Key: int32(len(res.Property)), Id: prop.Key, Type: prop.Type,
				UserConfigurable: prop.UserConfigurable}
			if p.Class != nil {
				info.ClassId = *p.Class
			}
			if p.Instance != nil {
				info.InstanceId = *p.Instance
			}
			if prop.Default != nil {
				info.DefaultValue = *prop.Default
			}
			if prop.Label != nil {
				info.Label = *prop.Label
			}
			res.Property = append(res.Property, info)
		}
	}
	return &methods.ParseDescriptorBody{Res: &types.ParseDescriptorResponse{Returnval: res}}
}
