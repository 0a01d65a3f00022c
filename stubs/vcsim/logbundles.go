package main

// The diagnostic manager, which the simulator names in its service content but never registers:
// GenerateLogBundles_Task writes, for the server itself (includeDefault) and for each asked host, a gzipped tar of
// its log, made of the events the stand-in recorded for it, and answers each bundle's URL
// https://*/downloads/<id>/<name>.tgz ("*" standing for the server's own name), which /downloads/ serves.

import (
	"archive/tar"
	"bytes"
	"compress/gzip"
	"fmt"
	"io/ioutil"
	"net/http"
	"os"
	"path/filepath"

	"github.com/google/uuid"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

type diagnosticManager struct {
	mo.DiagnosticManager
	dir string
}

func init() {
	started = append(started, func(model *simulator.Model, _ *simulator.Server) {
		dir, _ := ioutil.TempDir("", "vcsim-bundles")
		m := &diagnosticManager{dir: dir}
		m.Self = *serviceContent().DiagnosticManager
		simulator.Map.Put(m)
		model.Service.ServeMux.Handle("/downloads/", http.StripPrefix("/downloads/", http.FileServer(http.Dir(dir))))
	})
}

func serviceContent() types.ServiceContent {
	return simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content
}

func (m *diagnosticManager) GenerateLogBundlesTask(req *types.GenerateLogBundles_Task) soap.HasFault {
	task := simulator.CreateTask(m, "generateLogBundles", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
		id := uuid.New().String()
		var res types.ArrayOfDiagnosticManagerBundleInfo
		if req.IncludeDefault {
			url, err := m.bundle(id, "vcsupport", "vpxd.log", serviceContent().RootFolder)
			if err != nil {
				return nil, &types.FileFault{File: err.Error()}
			}
			res.DiagnosticManagerBundleInfo = append(res.DiagnosticManagerBundleInfo, types.DiagnosticManagerBundleInfo{Url: url})
		}
		for _, ref := range req.Host {
			host, ok := simulator.Map.Get(ref).(*simulator.HostSystem)
			if !ok {
				return nil, &types.ManagedObjectNotFound{Obj: ref}
			}
			url, err := m.bundle(id, "esx-"+host.Name, "hostd.log", ref)
			if err != nil {
				return nil, &types.FileFault{File: err.Error()}
			}
			res.DiagnosticManagerBundleInfo = append(res.DiagnosticManagerBundleInfo, types.DiagnosticManagerBundleInfo{System: &host.Self, Url: url})
		}
		return res, nil
	})
	return &methods.GenerateLogBundles_TaskBody{Res: &types.GenerateLogBundles_TaskResponse{Returnval: task.Run()}}
}

// bundle writes <dir>/<id>/<name>.tgz holding the log file of the events on entity and below it.
func (m *diagnosticManager) bundle(id, name, log string, entity types.ManagedObjectReference) (string, error) {
	spec := types.EventFilterSpec{Entity: &types.EventFilterSpecByEntity{Entity: entity, Recursion: types.EventFilterSpecRecursionOptionAll}}
	events := simulator.Map.EventManager().QueryEvents(nil, &types.QueryEvents{Filter: spec}).(*methods.QueryEventsBody).Res.Returnval
	var text bytes.Buffer
	for i := len(events) - 1; i >= 0; i-- { // oldest first
		e := events[i].GetEvent()
		fmt.Fprintf(&text, "%s info %s\n", e.CreatedTime.Format("2006-01-02T15:04:05.000Z"), e.FullFormattedMessage)
	}
	var out bytes.Buffer
	zw := gzip.NewWriter(&out)
	tw := tar.NewWriter(zw)
	_ = tw.WriteHeader(&tar.Header{Name: name + "/var/log/" + log, Mode: 0644, Size: int64(text.Len())})
	_, _ = tw.Write(text.Bytes())
	_ = tw.Close()
	_ = zw.Close()
	if err := os.MkdirAll(filepath.Join(m.dir, id), 0700); err != nil {
		return "", err
	}
	file := name + "-" + id[:8] + ".tgz"
	if err := ioutil.WriteFile(filepath.Join(m.dir, id, file), out.Bytes(), 0600); err != nil {
		return "", err
	}
	return "https://*/downloads/" + id + "/" + file, nil
}
