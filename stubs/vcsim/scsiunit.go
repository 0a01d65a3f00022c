package main

// vCenter keeps a SCSI controller on unit 7 of its own bus (its scsiCtlrUnitNumber), so a ReconfigVM_Task that
// puts a device on unit 7 of a SCSI controller fails with InvalidDeviceSpec; the simulator takes it.

import (
	"net/http"

	"github.com/vmware/govmomi/object"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/types"
)

func init() {
	handlers = append(handlers, scsiControllerUnit)
}

func scsiControllerUnit(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		req, vm := reconfigRequest(r)
		refused := false
		if vm != nil {
			simulator.Map.WithLock(vm, func() {
				devices := object.VirtualDeviceList(append(append([]types.BaseVirtualDevice{}, vm.Config.Hardware.Device...), devicesOf(req.Spec)...))
				for i, c := range req.Spec.DeviceChange {
					spec := c.GetVirtualDeviceConfigSpec()
					d := spec.Device.GetVirtualDevice()
					_, scsi := devices.FindByKey(d.ControllerKey).(types.BaseVirtualSCSIController)
					if refused = scsi && spec.Operation != types.VirtualDeviceConfigSpecOperationRemove && d.UnitNumber != nil && *d.UnitNumber == 7; refused {
						task := simulator.CreateTask(vm, "reconfigVM", func(*simulator.Task) (types.AnyType, types.BaseMethodFault) {
							return nil, &types.InvalidDeviceSpec{DeviceIndex: int32(i)}
						})
						writeResponse(w, &methods.ReconfigVM_TaskBody{Res: &types.ReconfigVM_TaskResponse{Returnval: task.Run()}})
						return
					}
				}
			})
		}
		if !refused {
			next.ServeHTTP(w, r)
		}
	})
}
