package main

// vCenter's alarm manager, which the simulator lacks: the predefined alarms on the root folder, GetAlarm,
// AcknowledgeAlarm and the internal SetAlarmStatus. Setting an alarm's status on an entity to yellow or red
// triggers it there (the entity's triggeredAlarmState holds it, as vCenter shows a triggered alarm); green
// or gray clears it again.

import (
	"reflect"
	"time"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/mo"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

type alarmManager struct {
	mo.AlarmManager
	alarms []types.ManagedObjectReference
}

type alarm struct {
	mo.Alarm
}

// setAlarmStatus is the internal method's request, which govmomi does not know.
type setAlarmStatus struct {
	This   types.ManagedObjectReference `xml:"_this"`
	Alarm  types.ManagedObjectReference `xml:"alarm"`
	Entity types.ManagedObjectReference `xml:"entity"`
	Status types.ManagedEntityStatus    `xml:"status"`
}

type SetAlarmStatusResponse struct{}

type setAlarmStatusBody struct {
	Res    *SetAlarmStatusResponse `xml:"urn:vim25 SetAlarmStatusResponse,omitempty"`
	Fault_ *soap.Fault             `xml:"http://schemas.xmlsoap.org/soap/envelope/ Fault,omitempty"`
}

func (b *setAlarmStatusBody) Fault() *soap.Fault { return b.Fault_ }

func init() {
	types.Add("SetAlarmStatus", reflect.TypeOf((*setAlarmStatus)(nil)).Elem())
	started = append(started, func(*simulator.Model, *simulator.Server) {
		content := simulator.Map.Get(vim25.ServiceInstance).(*simulator.ServiceInstance).Content
		m := &alarmManager{AlarmManager: mo.AlarmManager{Self: *content.AlarmManager}}
		for _, name := range []string{"Virtual machine error", "Host connection and power state"} {
			a := &alarm{}
			a.Info.Name, a.Info.Entity, a.Info.Enabled = name, content.RootFolder, true
			a.Self = simulator.Map.Put(a).Reference()
			a.Info.Alarm, a.Info.Key = a.Self, a.Self.Value
			m.alarms = append(m.alarms, a.Self)
		}
		simulator.Map.Put(m)
	})
}

func (m *alarmManager) GetAlarm(req *types.GetAlarm) soap.HasFault {
	return &methods.GetAlarmBody{Res: &types.GetAlarmResponse{Returnval: m.alarms}}
}

// state finds the alarm's state on the entity and hands it to f, with the entity locked.
func (m *alarmManager) state(alarm, entity types.ManagedObjectReference, f func(e *mo.ManagedEntity, i int)) *soap.Fault {
	e, ok := simulator.Map.Get(entity).(mo.Entity)
	if !ok || simulator.Map.Get(alarm) == nil {
		return simulator.Fault("", &types.ManagedObjectNotFound{Obj: entity})
	}
	simulator.Map.WithLock(e, func() {
		i := 0
		for i < len(e.Entity().TriggeredAlarmState) && e.Entity().TriggeredAlarmState[i].Alarm != alarm {
			i++
		}
		f(e.Entity(), i)
	})
	return nil
}

func (m *alarmManager) AcknowledgeAlarm(ctx *simulator.Context, req *types.AcknowledgeAlarm) soap.HasFault {
	fault := m.state(req.Alarm, req.Entity, func(e *mo.ManagedEntity, i int) {
		if i < len(e.TriggeredAlarmState) {
			now, yes := time.Now(), true
			s := &e.TriggeredAlarmState[i]
			s.Acknowledged, s.AcknowledgedTime, s.AcknowledgedByUser = &yes, &now, ctx.Session.UserName
		}
	})
	return &methods.AcknowledgeAlarmBody{Res: &types.AcknowledgeAlarmResponse{}, Fault_: fault}
}

func (m *alarmManager) SetAlarmStatus(req *setAlarmStatus) soap.HasFault {
	fault := m.state(req.Alarm, req.Entity, func(e *mo.ManagedEntity, i int) {
		switch {
		case req.Status == types.ManagedEntityStatusGreen || req.Status == types.ManagedEntityStatusGray:
			if i < len(e.TriggeredAlarmState) {
				e.TriggeredAlarmState = append(e.TriggeredAlarmState[:i], e.TriggeredAlarmState[i+1:]...)
			}
		case i < len(e.TriggeredAlarmState):
			e.TriggeredAlarmState[i].OverallStatus = req.Status
		default:
			no := false
			e.TriggeredAlarmState = append(e.TriggeredAlarmState, types.AlarmState{Key: req.Alarm.Value + "." + req.Entity.Value,
				Entity: req.Entity, Alarm: req.Alarm, OverallStatus: req.Status, Time: time.Now(), Acknowledged: &no})
		}
	})
	if fault != nil {
		return &setAlarmStatusBody{Fault_: fault}
	}
	return &setAlarmStatusBody{Res: &SetAlarmStatusResponse{}}
}
