package main

// vCenter's REST storage-policy calls, answered from the policies and associations that /pbm holds:
// GET /rest/vcenter/storage/policies (filter.policies picks ids), POST
// /rest/vcenter/storage/policies/{policy}?action=check-compatibility with the datastores to check, and
// GET /rest/vcenter/vm/{vm}/storage/policy (the VM home's and its disks' policies). Like every /rest call
// they need the REST session that the simulator's /rest opened.

import (
	"encoding/json"
	"net/http"
	"net/http/httptest"
	"strconv"
	"strings"

	pbmmethods "github.com/vmware/govmomi/pbm/methods"
	pbmsim "github.com/vmware/govmomi/pbm/simulator"
	pbmtypes "github.com/vmware/govmomi/pbm/types"
	"github.com/vmware/govmomi/simulator"
	vapisim "github.com/vmware/govmomi/vapi/simulator"
	"github.com/vmware/govmomi/vim25/types"
)

const policiesPath = "/rest/vcenter/storage/policies"

func init() {
	handlers = append(handlers, restStoragePolicies)
}

func restStoragePolicies(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		p := r.URL.Path
		vm := strings.TrimPrefix(p, "/rest/vcenter/vm/")
		isVM := vm != p && strings.HasSuffix(vm, "/storage/policy")
		vm = strings.TrimSuffix(vm, "/storage/policy")
		policy := strings.TrimPrefix(p, policiesPath+"/")
		switch {
		case r.Method == http.MethodGet && (p == policiesPath || isVM):
		case r.Method == http.MethodPost && policy != p && (r.URL.Query().Get("action") == "check-compatibility" ||
			r.URL.Query().Get("~action") == "check-compatibility"):
		default:
			next.ServeHTTP(w, r)
			return
		}
		// The simulator's /rest tells whether the request's session is open.
		session := httptest.NewRequest(http.MethodGet, "/rest/com/vmware/cis/session", nil)
		session.Header = r.Header
		rec := httptest.NewRecorder()
		next.ServeHTTP(rec, session)
		if rec.Code != http.StatusOK {
			w.WriteHeader(rec.Code)
			return
		}
		pbmLock.Lock()
		defer pbmLock.Unlock()
		switch {
		case p == policiesPath:
			listPolicies(w, r)
		case policy != p:
			var spec struct {
				Datastores []string `json:"datastores"`
			}
			if err := json.NewDecoder(r.Body).Decode(&spec); err != nil || len(spec.Datastores) == 0 {
				vapisim.BadRequest(w, "com.vmware.vapi.std.errors.invalid_argument")
				return
			}
			checkPolicy(w, policy, spec.Datastores)
		default:
			vmPolicies(w, vm)
		}
	})
}

func restNotFound(w http.ResponseWriter) {
	w.Header().Set("Content-Type", "application/json")
	w.WriteHeader(http.StatusNotFound)
	_, _ = w.Write([]byte(`{"type":"com.vmware.vapi.std.errors.not_found","value":{"messages":[]}}`))
}

type policySummary struct {
	Policy      string `json:"policy"`
	Name        string `json:"name"`
	Description string `json:"description"`
}

func listPolicies(w http.ResponseWriter, r *http.Request) {
	wanted := map[string]bool{}
	for key, ids := range r.URL.Query() {
		if key == "filter.policies" || strings.HasPrefix(key, "filter.policies.") {
			for _, id := range ids {
				wanted[id] = true
			}
		}
	}
	storage := pbmtypes.PbmProfileResourceType{ResourceType: string(pbmtypes.PbmProfileResourceTypeEnumSTORAGE)}
	query := new(pbmsim.ProfileManager).PbmQueryProfile(&pbmtypes.PbmQueryProfile{ResourceType: storage}).(*pbmmethods.PbmQueryProfileBody)
	list := []policySummary{}
	for _, id := range query.Res.Returnval {
		if len(wanted) > 0 && !wanted[id.UniqueId] {
			continue
		}
		profiles, _ := profileContent([]pbmtypes.PbmProfileId{id})
		p := profiles[0].GetPbmProfile()
		list = append(list, policySummary{p.ProfileId.UniqueId, p.Name, p.Description})
	}
	vapisim.OK(w, list)
}

func checkPolicy(w http.ResponseWriter, policy string, datastores []string) {
	var hubs []pbmtypes.PbmPlacementHub
	for _, ds := range datastores {
		hubs = append(hubs, pbmtypes.PbmPlacementHub{HubType: "Datastore", HubId: ds})
	}
	results, f := checkCompatibility(pbmtypes.PbmProfileId{UniqueId: policy}, hubs)
	if f != nil {
		restNotFound(w)
		return
	}
	type datastore struct {
		Datastore string `json:"datastore"`
	}
	compatible := []datastore{}
	for _, res := range results {
		if len(res.Error) == 0 {
			compatible = append(compatible, datastore{res.Hub.HubId})
		}
	}
	vapisim.OK(w, map[string]interface{}{"compatible_datastores": compatible})
}

func vmPolicies(w http.ResponseWriter, vm string) {
	machine, ok := simulator.Map.Get(types.ManagedObjectReference{Type: "VirtualMachine", Value: vm}).(*simulator.VirtualMachine)
	if !ok {
		restNotFound(w)
		return
	}
	type entry struct {
		Key   string `json:"key"`
		Value string `json:"value"`
	}
	info := struct {
		VMHome string  `json:"vm_home,omitempty"`
		Disks  []entry `json:"disks"`
	}{pbmAssociations["virtualMachine:"+vm], []entry{}}
	for _, device := range machine.Config.Hardware.Device {
		key := strconv.Itoa(int(device.GetVirtualDevice().Key))
		if id, ok := pbmAssociations["virtualDiskId:"+vm+":"+key]; ok {
			info.Disks = append(info.Disks, entry{key, id})
		}
	}
	vapisim.OK(w, info)
}
