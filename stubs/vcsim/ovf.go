package main

// OvfManager.ParseDescriptor, which the simulator lacks (it only creates import specs): the descriptor is parsed
// as CreateImportSpec parses it, and its virtual system's name, annotation, networks and properties are answered;
// a descriptor that does not parse is refused as CreateImportSpec refuses it.

import (
	"strings"

	"github.com/vmware/govmomi/ovf"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	extraMethods["ParseDescriptor"] = parseDescriptor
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
