package main

// The storage-policy service (/pbm) as vCenter's: the session is taken from the vcSessionCookie SOAP header
// (the simulator reads only the HTTP cookie); the profiles that reconfigure specs attach to a VM's home and
// disks are recorded and answered by PbmQueryAssociatedProfile and PbmQueryAssociatedEntity;
// PbmFetchCapabilityMetadata describes the capabilities that the service's profiles use; PbmCheckCompatibility
// answers for each asked datastore whether it offers every capability that the profile's rules name.

import (
	"bytes"
	"fmt"
	"io/ioutil"
	"net/http"
	"reflect"
	"regexp"
	"strings"
	"sync"

	pbmmethods "github.com/vmware/govmomi/pbm/methods"
	pbmsim "github.com/vmware/govmomi/pbm/simulator"
	pbmtypes "github.com/vmware/govmomi/pbm/types"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var (
	sessionCookieHeader = regexp.MustCompile(`<(?:\w+:)?vcSessionCookie[^>]*>([^<]+)<`)
	// pbmAssociations maps "objectType:key" (virtualMachine:vm-42, virtualDiskId:vm-42:2000) to a profile id.
	pbmAssociations = map[string]string{}
	pbmLock         sync.Mutex
	pbmMethods      = map[string]func(req interface{}) soap.HasFault{
		"PbmFetchCapabilityMetadata": pbmFetchCapabilityMetadata,
		"PbmQueryAssociatedProfile":  pbmQueryAssociatedProfile,
		"PbmQueryAssociatedEntity":   pbmQueryAssociatedEntity,
		"PbmCheckCompatibility":      pbmCheckCompatibility,
	}
)

func init() {
	handlers = append(handlers, recordProfiles, pbmService)
}

func pbmTypeFunc(name string) (reflect.Type, bool) {
	return types.TypeFunc()("pbm:" + name)
}

func pbmService(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		if r.Method != http.MethodPost || r.URL.Path != "/pbm" {
			next.ServeHTTP(w, r)
			return
		}
		body, _ := ioutil.ReadAll(r.Body)
		r.Body = ioutil.NopCloser(bytes.NewReader(body))
		if m := sessionCookieHeader.FindSubmatch(body); m != nil {
			if _, err := r.Cookie(soap.SessionCookieName); err != nil {
				r.AddCookie(&http.Cookie{Name: soap.SessionCookieName, Value: string(m[1])})
			}
		}
		method, err := simulator.UnmarshalBody(pbmTypeFunc, body)
		if err != nil || pbmMethods[method.Name] == nil {
			next.ServeHTTP(w, r)
			return
		}
		pbmLock.Lock()
		res := pbmMethods[method.Name](method.Body)
		pbmLock.Unlock()
		writeResponseIn(w, res, "urn:pbm")
	})
}

// recordProfiles notes the profiles that a ReconfigVM_Task attaches, then lets the simulator reconfigure.
func recordProfiles(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		if r.Method == http.MethodPost && r.URL.Path == "/sdk" {
			body, _ := ioutil.ReadAll(r.Body)
			r.Body = ioutil.NopCloser(bytes.NewReader(body))
			if bytes.Contains(body, []byte("ReconfigVM_Task")) {
				if method, err := simulator.UnmarshalBody(types.TypeFunc(), body); err == nil && method.Name == "ReconfigVM_Task" {
					spec := method.Body.(*types.ReconfigVM_Task).Spec
					vm := method.This.Value
					pbmLock.Lock()
					associate("virtualMachine:"+vm, spec.VmProfile)
					for _, change := range spec.DeviceChange {
						c := change.GetVirtualDeviceConfigSpec()
						if disk, ok := c.Device.(*types.VirtualDisk); ok && disk.Key >= 0 {
							key := fmt.Sprintf("virtualDiskId:%s:%d", vm, disk.Key)
							if c.Operation == types.VirtualDeviceConfigSpecOperationRemove {
								delete(pbmAssociations, key)
							} else {
								associate(key, c.Profile)
							}
						}
					}
					pbmLock.Unlock()
				}
			}
		}
		next.ServeHTTP(w, r)
	})
}

func associate(key string, specs []types.BaseVirtualMachineProfileSpec) {
	for _, spec := range specs {
		switch p := spec.(type) {
		case *types.VirtualMachineDefinedProfileSpec:
			pbmAssociations[key] = p.ProfileId
		case *types.VirtualMachineEmptyProfileSpec:
			delete(pbmAssociations, key)
		}
	}
}

func profileContent(ids []pbmtypes.PbmProfileId) ([]pbmtypes.BasePbmProfile, *soap.Fault) {
	res := new(pbmsim.ProfileManager).PbmRetrieveContent(&pbmtypes.PbmRetrieveContent{ProfileIds: ids}).(*pbmmethods.PbmRetrieveContentBody)
	if res.Fault_ != nil {
		return nil, res.Fault_
	}
	return res.Res.Returnval, nil
}

// capabilities lists the capabilities that a profile's rules use.
func capabilities(p pbmtypes.BasePbmProfile) []pbmtypes.PbmCapabilityInstance {
	var list []pbmtypes.PbmCapabilityInstance
	if cp, ok := p.(*pbmtypes.PbmCapabilityProfile); ok {
		if sub, ok := cp.Constraints.(*pbmtypes.PbmCapabilitySubProfileConstraints); ok {
			for _, profile := range sub.SubProfiles {
				list = append(list, profile.Capability...)
			}
		}
	}
	return list
}

func profileHasCapability(id string, capability string) bool {
	profiles, _ := profileContent([]pbmtypes.PbmProfileId{{UniqueId: id}})
	for _, p := range profiles {
		for _, c := range capabilities(p) {
			if c.Id.Id == capability {
				return true
			}
		}
	}
	return false
}

func pbmFetchCapabilityMetadata(req interface{}) soap.HasFault {
	r := req.(*pbmtypes.PbmFetchCapabilityMetadata)
	resource := pbmtypes.PbmProfileResourceType{ResourceType: string(pbmtypes.PbmProfileResourceTypeEnumSTORAGE)}
	if r.ResourceType != nil {
		resource = *r.ResourceType
	}
	query := new(pbmsim.ProfileManager).PbmQueryProfile(&pbmtypes.PbmQueryProfile{ResourceType: resource}).(*pbmmethods.PbmQueryProfileBody)
	body := &pbmmethods.PbmFetchCapabilityMetadataBody{Res: new(pbmtypes.PbmFetchCapabilityMetadataResponse)}
	profiles, _ := profileContent(query.Res.Returnval)
	var offered []pbmtypes.PbmCapabilityInstance
	for _, p := range profiles {
		offered = append(offered, capabilities(p)...)
	}
	// An installed IO filter offers a capability named as the filter, in the data service namespace.
	for _, filters := range ioFilters {
		for _, filter := range filters {
			offered = append(offered, pbmtypes.PbmCapabilityInstance{
				Id: pbmtypes.PbmCapabilityMetadataUniqueId{Namespace: "com.vmware.storageprofile.dataservice", Id: filter.Name},
				Constraint: []pbmtypes.PbmCapabilityConstraintInstance{{PropertyInstance: []pbmtypes.PbmCapabilityPropertyInstance{
					{Id: filter.Name, Value: true}}}}})
		}
	}
	categories := map[string]int{}
	seen := map[string]bool{}
	for _, capability := range offered {
		id := capability.Id.Namespace + "." + capability.Id.Id
		if seen[id] {
			continue
		}
		seen[id] = true
		metadata := pbmtypes.PbmCapabilityMetadata{Id: capability.Id,
			Summary: pbmtypes.PbmExtendedElementDescription{Label: capability.Id.Id, Key: capability.Id.Id}}
		for _, constraint := range capability.Constraint {
			for _, property := range constraint.PropertyInstance {
				metadata.PropertyMetadata = append(metadata.PropertyMetadata, pbmtypes.PbmCapabilityPropertyMetadata{
					Id: property.Id, Summary: pbmtypes.PbmExtendedElementDescription{Label: property.Id, Key: property.Id},
					DefaultValue: property.Value})
			}
		}
		i, ok := categories[capability.Id.Namespace]
		if !ok {
			i = len(body.Res.Returnval)
			categories[capability.Id.Namespace] = i
			body.Res.Returnval = append(body.Res.Returnval, pbmtypes.PbmCapabilityMetadataPerCategory{SubCategory: capability.Id.Namespace})
		}
		body.Res.Returnval[i].CapabilityMetadata = append(body.Res.Returnval[i].CapabilityMetadata, metadata)
	}
	return body
}

func pbmQueryAssociatedProfile(req interface{}) soap.HasFault {
	entity := req.(*pbmtypes.PbmQueryAssociatedProfile).Entity
	body := &pbmmethods.PbmQueryAssociatedProfileBody{Res: new(pbmtypes.PbmQueryAssociatedProfileResponse)}
	if id, ok := pbmAssociations[entity.ObjectType+":"+entity.Key]; ok {
		body.Res.Returnval = []pbmtypes.PbmProfileId{{UniqueId: id}}
	}
	return body
}

func pbmQueryAssociatedEntity(req interface{}) soap.HasFault {
	r := req.(*pbmtypes.PbmQueryAssociatedEntity)
	body := &pbmmethods.PbmQueryAssociatedEntityBody{Res: new(pbmtypes.PbmQueryAssociatedEntityResponse)}
	for key, id := range pbmAssociations {
		kind := key[:strings.IndexByte(key, ':')]
		if id == r.Profile.UniqueId && (r.EntityType == "" || r.EntityType == kind) {
			body.Res.Returnval = append(body.Res.Returnval, pbmtypes.PbmServerObjectRef{ObjectType: kind, Key: key[len(kind)+1:]})
		}
	}
	return body
}

func pbmCheckCompatibility(req interface{}) soap.HasFault {
	r := req.(*pbmtypes.PbmCheckCompatibility)
	results, f := checkCompatibility(r.Profile, r.HubsToSearch)
	if f != nil {
		return &pbmmethods.PbmCheckCompatibilityBody{Fault_: f}
	}
	return &pbmmethods.PbmCheckCompatibilityBody{Res: &pbmtypes.PbmCheckCompatibilityResponse{Returnval: results}}
}

// checkCompatibility answers for each existing datastore among the hubs whether it offers every capability
// that the profile's rules name, with an error on the ones that do not.
func checkCompatibility(profile pbmtypes.PbmProfileId, hubs []pbmtypes.PbmPlacementHub) ([]pbmtypes.PbmPlacementCompatibilityResult, *soap.Fault) {
	profiles, f := profileContent([]pbmtypes.PbmProfileId{profile})
	if f != nil {
		return nil, f
	}
	var results []pbmtypes.PbmPlacementCompatibilityResult
	for _, hub := range hubs {
		ds, ok := simulator.Map.Get(types.ManagedObjectReference{Type: hub.HubType, Value: hub.HubId}).(*simulator.Datastore)
		if !ok {
			continue
		}
		res := pbmtypes.PbmPlacementCompatibilityResult{Hub: hub}
		for _, capability := range capabilities(profiles[0]) {
			if !offers(ds, capability.Id) {
				res.Error = []types.LocalizedMethodFault{{Fault: &pbmtypes.PbmCompatibilityCheckFault{Hub: hub},
					LocalizedMessage: "Datastore does not offer capability " + capability.Id.Id}}
				break
			}
		}
		results = append(results, res)
	}
	return results, nil
}

// offers tells whether the datastore offers the capability. An IO filter's capability (data service namespace,
// named as the filter) is offered by the datastores of the hosts of a cluster where the filter is installed;
// no datastore here is vSAN, nor offers another namespace's capability.
func offers(ds *simulator.Datastore, id pbmtypes.PbmCapabilityMetadataUniqueId) bool {
	if id.Namespace != "com.vmware.storageprofile.dataservice" {
		return false
	}
	for _, mount := range ds.Host {
		host, ok := simulator.Map.Get(mount.Key).(*simulator.HostSystem)
		if !ok || host.Parent == nil {
			continue
		}
		for _, filter := range ioFilters[host.Parent.Value] {
			if filter.Name == id.Id {
				return true
			}
		}
	}
	return false
}
