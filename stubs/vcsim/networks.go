package main

// vCenter keeps a standard port group with its host: the same port group name may stand on many hosts, which
// share one network object (the network lists its hosts, each host lists the network), and removing a vSwitch
// removes its port groups; the network goes with the last host once no VM is on it. The simulator refuses the
// name on a second host (DuplicateName across the datacenter), links no host with the network, and leaves a
// removed vSwitch's port groups and their network behind.

import (
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

type hostNetworkSystem struct {
	simulator.HostNetworkSystem
}

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			// The host's network list shares its array with its compute resource's: a list of its own.
			host.Network = append([]types.ManagedObjectReference(nil), host.Network...)
			s := simulator.Map.Get(*host.ConfigManager.NetworkSystem).(*simulator.HostNetworkSystem)
			simulator.Map.Put(&hostNetworkSystem{*s})
		}
	})
}

// network is the standard network of that name in the host's datacenter, if there is one.
func (s *hostNetworkSystem) network(name string) *mo.Network {
	dc := simulator.Map.Get(*s.Host.Parent).(mo.Entity)
	for dc.Reference().Type != "Datacenter" {
		dc = simulator.Map.Get(*dc.Entity().Parent).(mo.Entity)
	}
	folder := simulator.Map.Get(dc.(*simulator.Datacenter).NetworkFolder).(*simulator.Folder)
	network, _ := simulator.Map.FindByName(name, folder.ChildEntity).(*mo.Network)
	return network
}

func (s *hostNetworkSystem) hasPortGroup(name string) bool {
	for _, pg := range s.NetworkInfo.Portgroup {
		if pg.Spec.Name == name {
			return true
		}
	}
	return false
}

func (s *hostNetworkSystem) AddPortGroup(ctx *simulator.Context, c *types.AddPortGroup) soap.HasFault {
	name := c.Portgrp.Name
	network := s.network(name)
	if network == nil || s.hasPortGroup(name) {
		res := s.HostNetworkSystem.AddPortGroup(ctx, c)
		if network = s.network(name); res.Fault() == nil && network != nil {
			s.join(network)
		}
		return res
	}
	for i := range s.NetworkInfo.Vswitch {
		if vswitch := &s.NetworkInfo.Vswitch[i]; vswitch.Name == c.Portgrp.VswitchName {
			vswitch.Portgroup = append(vswitch.Portgroup, name)
			s.NetworkInfo.Portgroup = append(s.NetworkInfo.Portgroup, types.HostPortGroup{
				Key: "key-vim.host.PortGroup-" + name, Spec: c.Portgrp})
			s.join(network)
			return &methods.AddPortGroupBody{Res: &types.AddPortGroupResponse{}}
		}
	}
	return &methods.AddPortGroupBody{Fault_: simulator.Fault("", &types.NotFound{})}
}

func (s *hostNetworkSystem) join(network *mo.Network) {
	simulator.Map.AddReference(network, &network.Host, s.Host.Self)
	simulator.Map.AddReference(s.Host, &s.Host.Network, network.Self)
}

func (s *hostNetworkSystem) RemovePortGroup(ctx *simulator.Context, c *types.RemovePortGroup) soap.HasFault {
	network := s.network(c.PgName)
	if network == nil || !s.hasPortGroup(c.PgName) {
		return s.HostNetworkSystem.RemovePortGroup(ctx, c)
	}
	simulator.Map.RemoveReference(network, &network.Host, s.Host.Self)
	simulator.Map.RemoveReference(s.Host, &s.Host.Network, network.Self)
	if len(network.Host) == 0 && len(network.Vm) == 0 {
		return s.HostNetworkSystem.RemovePortGroup(ctx, c) // removes the network too
	}
	for i := range s.NetworkInfo.Vswitch {
		vswitch := &s.NetworkInfo.Vswitch[i]
		for j, pg := range vswitch.Portgroup {
			if pg == c.PgName {
				vswitch.Portgroup = append(vswitch.Portgroup[:j], vswitch.Portgroup[j+1:]...)
				break
			}
		}
	}
	for i, pg := range s.NetworkInfo.Portgroup {
		if pg.Spec.Name == c.PgName {
			s.NetworkInfo.Portgroup = append(s.NetworkInfo.Portgroup[:i], s.NetworkInfo.Portgroup[i+1:]...)
			break
		}
	}
	return &methods.RemovePortGroupBody{Res: &types.RemovePortGroupResponse{}}
}

func (s *hostNetworkSystem) RemoveVirtualSwitch(ctx *simulator.Context, c *types.RemoveVirtualSwitch) soap.HasFault {
	for _, vswitch := range s.NetworkInfo.Vswitch {
		if vswitch.Name == c.VswitchName {
			for _, pg := range append([]string(nil), vswitch.Portgroup...) {
				s.RemovePortGroup(ctx, &types.RemovePortGroup{PgName: pg})
			}
		}
	}
	return s.HostNetworkSystem.RemoveVirtualSwitch(c)
}
