package main

// Tasks as vCenter runs them, for the task jobs (progress, cancel, running-task checks): the simulator finishes
// every task before it answers, so no task is ever seen queued or running. Under -task-time a task asked for
// by a *_Task call runs after the call returns, for that time, with progress, listed in its entity's
// recentTask while it runs, and can be cancelled (CancelTask, which the simulator lacks; a finished task is
// refused as on vCenter). A task is named by the method that asked for it (RelocateVM_Task), as on vCenter.
// Each host also gets its own date-time system answering QueryDateTime.

import (
	"bytes"
	"flag"
	"fmt"
	"io/ioutil"
	"net/http"
	"net/http/httptest"
	"strings"
	"sync"
	"time"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var taskTime = flag.Duration("task-time", 0, "time a task asked for by a *_Task call runs after the call returns")

const taskSteps = 10

// taskRunner names the task that a *_Task call on `this` creates after the call, as vCenter does (calls are
// served one at a time), and under -task-time holds back its Execute so that the task runs after the answer;
// cancels maps a running task to its cancel signal.
type taskRunner struct {
	mu      sync.Mutex
	this    *types.ManagedObjectReference
	name    string
	task    *simulator.Task
	execute func(*simulator.Task) (types.AnyType, types.BaseMethodFault)
	cancels sync.Map
}

var runner = &taskRunner{}

func init() {
	handlers = append(handlers, runner.serve)
	extraMethods["CancelTask"] = cancelTask
	started = append(started, func(*simulator.Model, *simulator.Server) {
		simulator.Map.AddHandler(runner)
		for _, e := range simulator.Map.All("HostSystem") {
			host := e.(*simulator.HostSystem)
			system := &hostDateTimeSystem{mo.HostDateTimeSystem{Self: types.ManagedObjectReference{Type: "HostDateTimeSystem"}}}
			ref := simulator.Map.Put(system).Reference()
			host.ConfigManager.DateTimeSystem = &ref
		}
	})
}

func (r *taskRunner) Reference() types.ManagedObjectReference {
	return types.ManagedObjectReference{Type: "TaskRunner", Value: "taskRunner"}
}

func (r *taskRunner) PutObject(obj mo.Reference) {
	if t, ok := obj.(*simulator.Task); ok && r.name != "" && *t.Info.Entity == *r.this {
		t.Info.Name, r.name = r.name, ""
		if *taskTime > 0 {
			r.task, r.execute = t, t.Execute
			t.Execute = func(*simulator.Task) (types.AnyType, types.BaseMethodFault) { return nil, nil }
		}
	}
}

func (r *taskRunner) UpdateObject(mo.Reference, []types.PropertyChange) {}

func (r *taskRunner) RemoveObject(types.ManagedObjectReference) {}

func (r *taskRunner) serve(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, req *http.Request) {
		if req.Method != http.MethodPost || req.URL.Path != "/sdk" {
			next.ServeHTTP(w, req)
			return
		}
		body, _ := ioutil.ReadAll(req.Body)
		req.Body = ioutil.NopCloser(bytes.NewReader(body))
		method, err := simulator.UnmarshalBody(types.TypeFunc(), body)
		if err != nil || !strings.HasSuffix(method.Name, "_Task") {
			next.ServeHTTP(w, req)
			return
		}
		r.mu.Lock()
		r.this, r.name = &method.This, method.Name
		res := httptest.NewRecorder()
		next.ServeHTTP(res, req)
		task, execute := r.task, r.execute
		r.this, r.name, r.task, r.execute = nil, "", nil, nil
		r.mu.Unlock()
		if task != nil {
			r.start(method.This, task, execute)
		}
		replay(w, res)
	})
}

// replay writes a recorded answer.
func replay(w http.ResponseWriter, res *httptest.ResponseRecorder) {
	for k, v := range res.Header() {
		w.Header()[k] = v
	}
	w.WriteHeader(res.Code)
	_, _ = w.Write(res.Body.Bytes())
}

// start puts the task back to running (the simulator has marked it done) and runs it in steps of progress.
func (r *taskRunner) start(this types.ManagedObjectReference, task *simulator.Task, execute func(*simulator.Task) (types.AnyType, types.BaseMethodFault)) {
	cancel := make(chan struct{})
	r.cancels.Store(task.Self, cancel)
	simulator.Map.WithLock(task, func() {
		simulator.Map.Update(task, []types.PropertyChange{
			{Name: "info.state", Val: types.TaskInfoStateRunning},
			{Name: "info.cancelable", Val: true},
			{Name: "info.progress", Val: int32(0)},
			{Name: "info.completeTime", Val: nil},
		})
	})
	recentTask(task, true)
	go func() {
		var res types.AnyType
		var fault types.BaseMethodFault
		for step := 1; step <= taskSteps && fault == nil; step++ {
			select {
			case <-cancel:
				fault = &types.RequestCanceled{}
			case <-time.After(*taskTime / taskSteps):
				if step < taskSteps {
					simulator.Map.WithLock(task, func() {
						simulator.Map.Update(task, []types.PropertyChange{{Name: "info.progress", Val: int32(step * 100 / taskSteps)}})
					})
				}
			}
		}
		r.cancels.Delete(task.Self)
		if fault == nil {
			simulator.Map.WithLock(this, func() { res, fault = execute(task) })
		}
		r.finish(task, res, fault)
	}()
}

// finish ends the task as the simulator's Task.Run does and takes it off its entity's recentTask.
func (r *taskRunner) finish(task *simulator.Task, res types.AnyType, fault types.BaseMethodFault) {
	state := types.TaskInfoStateSuccess
	var failure interface{}
	if fault != nil {
		state = types.TaskInfoStateError
		failure = types.LocalizedMethodFault{Fault: fault, LocalizedMessage: taskFaultMessage(fault)}
	}
	simulator.Map.WithLock(task, func() {
		simulator.Map.Update(task, []types.PropertyChange{
			{Name: "info.completeTime", Val: time.Now()},
			{Name: "info.state", Val: state},
			{Name: "info.result", Val: res},
			{Name: "info.error", Val: failure},
		})
	})
	recentTask(task, false)
}

// recentTask adds the task to its entity's recentTask or takes it off; an object that is no entity has none.
func recentTask(task *simulator.Task, add bool) {
	entity, ok := simulator.Map.Get(*task.Info.Entity).(mo.Entity)
	if !ok {
		return
	}
	simulator.Map.WithLock(entity, func() {
		var recent []types.ManagedObjectReference
		for _, ref := range entity.Entity().RecentTask {
			if ref != task.Self {
				recent = append(recent, ref)
			}
		}
		if add {
			recent = append(recent, task.Self)
		}
		simulator.Map.Update(entity, []types.PropertyChange{{Name: "recentTask", Val: recent}})
	})
}

func taskFaultMessage(fault types.BaseMethodFault) string {
	if _, ok := fault.(*types.RequestCanceled); ok {
		return "The task was canceled by a user."
	}
	return fmt.Sprintf("%T", fault)
}

// cancelTask signals a running task to end cancelled; a task that is not running is refused.
func cancelTask(req interface{}) soap.HasFault {
	ref := req.(*types.CancelTask).This
	task, ok := simulator.Map.Get(ref).(*simulator.Task)
	if !ok {
		return fault("", &types.ManagedObjectNotFound{Obj: ref})
	}
	cancel, running := runner.cancels.Load(ref)
	if !running || task.Info.State != types.TaskInfoStateRunning {
		return fault("The operation is not allowed in the current state.", &types.InvalidState{})
	}
	simulator.Map.Update(task, []types.PropertyChange{{Name: "info.cancelled", Val: true}})
	runner.cancels.Delete(ref)
	close(cancel.(chan struct{}))
	return &methods.CancelTaskBody{Res: &types.CancelTaskResponse{}}
}

// hostDateTimeSystem is a host's date-time system: the host's clock is this machine's.
type hostDateTimeSystem struct {
	mo.HostDateTimeSystem
}

func (s *hostDateTimeSystem) QueryDateTime(*types.QueryDateTime) soap.HasFault {
	return &methods.QueryDateTimeBody{Res: &types.QueryDateTimeResponse{Returnval: time.Now().UTC()}}
}
