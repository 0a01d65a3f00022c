package main

// Task history as vCenter keeps it: TaskManager.CreateCollectorForTasks, which the simulator lacks, gives a
// TaskHistoryCollector over every task the stand-in has run, oldest first, those of the filter's entity only
// (with its children, or all below it, as the filter's recursion asks). SetCollectorPageSize, ResetCollector
// (to just before the latest page), ReadNextTasks, ReadPreviousTasks and DestroyCollector work on it. Under
// -task-expiry a finished task leaves the live objects and TaskManager.recentTask that long after it ends, as
// vCenter expires finished tasks; it stays in the history.

import (
	"flag"
	"sync"
	"time"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var taskExpiry = flag.Duration("task-expiry", 0, "time after which a finished task leaves the live objects")

// taskHistory records every task put in the registry and expires finished ones.
type taskHistory struct {
	mu    sync.Mutex
	tasks []*simulator.Task
}

var history = &taskHistory{}

func init() {
	extraMethods["CreateCollectorForTasks"] = createCollectorForTasks
	started = append(started, func(*simulator.Model, *simulator.Server) { simulator.Map.AddHandler(history) })
}

func (h *taskHistory) Reference() types.ManagedObjectReference {
	return types.ManagedObjectReference{Type: "TaskHistory", Value: "taskHistory"}
}

func (h *taskHistory) PutObject(obj mo.Reference) {
	if t, ok := obj.(*simulator.Task); ok {
		h.mu.Lock()
		h.tasks = append(h.tasks, t)
		h.mu.Unlock()
	}
}

func (h *taskHistory) UpdateObject(obj mo.Reference, changes []types.PropertyChange) {
	if *taskExpiry == 0 || obj.Reference().Type != "Task" {
		return
	}
	t, ok := simulator.Map.Get(obj.Reference()).(*simulator.Task)
	if !ok {
		return
	}
	for _, c := range changes {
		if c.Name == "info.state" && (c.Val == types.TaskInfoStateSuccess || c.Val == types.TaskInfoStateError) {
			time.AfterFunc(*taskExpiry, func() { expire(t) })
		}
	}
}

func (h *taskHistory) RemoveObject(types.ManagedObjectReference) {}

// expire takes a task that has been finished for -task-expiry off the live objects (a task that -task-time
// has since restarted, or that ended again later, is left to a later call).
func expire(t *simulator.Task) {
	done := false
	simulator.Map.WithLock(t, func() {
		end := t.Info.CompleteTime
		done = (t.Info.State == types.TaskInfoStateSuccess || t.Info.State == types.TaskInfoStateError) &&
			end != nil && time.Since(*end) >= *taskExpiry
	})
	if !done {
		return
	}
	simulator.Map.Remove(t.Self)
	m := simulator.Map.Get(*simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content.TaskManager).(*simulator.TaskManager)
	m.Lock()
	var recent []types.ManagedObjectReference
	for _, ref := range m.RecentTask {
		if ref != t.Self {
			recent = append(recent, ref)
		}
	}
	simulator.Map.Update(m, []types.PropertyChange{{Name: "recentTask", Val: recent}})
	m.Unlock()
}

func createCollectorForTasks(req interface{}) soap.HasFault {
	c := &taskHistoryCollector{pageSize: 10}
	c.Self.Type = "TaskHistoryCollector"
	c.Filter = req.(*types.CreateCollectorForTasks).Filter
	ref := simulator.Map.Put(c).Reference()
	return &methods.CreateCollectorForTasksBody{Res: &types.CreateCollectorForTasksResponse{Returnval: ref}}
}

// taskHistoryCollector reads the history through its filter; pos is its place between two tasks.
type taskHistoryCollector struct {
	mo.TaskHistoryCollector
	pageSize, pos int
}

// tasks gives the filter's tasks, oldest first.
func (c *taskHistoryCollector) tasks() []types.TaskInfo {
	var res []types.TaskInfo
	history.mu.Lock()
	defer history.mu.Unlock()
	for _, t := range history.tasks {
		if c.matches(t.Info.Entity) {
			res = append(res, t.Info)
		}
	}
	return res
}

func (c *taskHistoryCollector) matches(entity *types.ManagedObjectReference) bool {
	f := c.Filter.(types.TaskFilterSpec).Entity
	if f == nil || entity == nil {
		return f == nil
	}
	e, ok := simulator.Map.Get(*entity).(mo.Entity)
	switch {
	case *entity == f.Entity:
		return true
	case !ok:
		return false
	case f.Recursion == types.TaskFilterSpecRecursionOptionChildren:
		return e.Entity().Parent != nil && *e.Entity().Parent == f.Entity
	case f.Recursion == types.TaskFilterSpecRecursionOptionAll:
		return isUnder(e, f.Entity)
	}
	return false
}

func (c *taskHistoryCollector) SetCollectorPageSize(req *types.SetCollectorPageSize) soap.HasFault {
	if req.MaxCount < 0 || req.MaxCount > 1000 {
		return fault("", &types.InvalidArgument{InvalidProperty: "maxCount"})
	}
	c.pageSize = int(req.MaxCount)
	return &methods.SetCollectorPageSizeBody{Res: &types.SetCollectorPageSizeResponse{}}
}

func (c *taskHistoryCollector) ResetCollector(*types.ResetCollector) soap.HasFault {
	c.pos = len(c.tasks()) - c.pageSize
	if c.pos < 0 {
		c.pos = 0
	}
	return &methods.ResetCollectorBody{Res: &types.ResetCollectorResponse{}}
}

func (c *taskHistoryCollector) ReadNextTasks(req *types.ReadNextTasks) soap.HasFault {
	if req.MaxCount <= 0 {
		return fault("", &types.InvalidArgument{InvalidProperty: "maxCount"})
	}
	tasks := c.tasks()
	start := c.pos
	c.pos += int(req.MaxCount)
	if c.pos > len(tasks) {
		c.pos = len(tasks)
	}
	return &methods.ReadNextTasksBody{Res: &types.ReadNextTasksResponse{Returnval: tasks[start:c.pos]}}
}

func (c *taskHistoryCollector) ReadPreviousTasks(req *types.ReadPreviousTasks) soap.HasFault {
	if req.MaxCount <= 0 {
		return fault("", &types.InvalidArgument{InvalidProperty: "maxCount"})
	}
	end := c.pos
	c.pos -= int(req.MaxCount)
	if c.pos < 0 {
		c.pos = 0
	}
	return &methods.ReadPreviousTasksBody{Res: &types.ReadPreviousTasksResponse{Returnval: c.tasks()[c.pos:end]}}
}

func (c *taskHistoryCollector) DestroyCollector(req *types.DestroyCollector) soap.HasFault {
	simulator.Map.Remove(req.This)
	return &methods.DestroyCollectorBody{Res: &types.DestroyCollectorResponse{}}
}
