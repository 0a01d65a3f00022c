package main

// A guest OS for the stand-in's VMs, for the guest-operation jobs: each VM's guest file system is a folder on
// this machine (-guest DIR, one folder per VM name, "/" of the guest being that folder), its login is
// -guestlogin, and its tools start -toolsdelay after the VM powers on. Before each property read the tools
// report, as on vCenter, their state, the guest OS (id, family, from the VM's guest id) and guest.disk (the
// VM's disk capacity, less the bytes the guest's files take). The guest operations manager's file and process
// managers work on that folder, checking the guest login and that the tools run; a program started in the
// guest runs under /bin/sh chrooted into the folder (this machine's /bin, /usr, ... bound in, in a mount
// namespace of its own) and its exit code is kept. File transfers use vCenter's URLs,
// https://*/guestFile?id=...&token=... (the client puts the host in), each good for one request.

import (
	"bytes"
	"flag"
	"fmt"
	"io"
	"io/ioutil"
	"net/http"
	"os"
	"os/exec"
	"path/filepath"
	"regexp"
	"strconv"
	"strings"
	"sync"
	"syscall"
	"time"

	"github.com/google/uuid"
	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/methods"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
)

var (
	guestRoot  = flag.String("guest", "", "folder holding each VM's guest file system (default: vcsim-guest-PID in the temporary folder)")
	guestLogin = flag.String("guestlogin", "root:guest", "user:password the guests accept")
	toolsDelay = flag.Duration("toolsdelay", 0, "time a guest's tools take to start after the VM powers on")
	guestStart time.Time

	transfers = map[string]*guestTransfer{}
	processes []*guestProcess
	guestMu   sync.Mutex
)

type guestTransfer struct {
	token, path string
	upload      bool
	attrs       types.BaseGuestFileAttributes
}

type guestProcess struct {
	vm   types.ManagedObjectReference
	info types.GuestProcessInfo
}

// Runs in a mount namespace of its own: binds this machine's programs into the guest folder $1, then runs
// the command line $3 with /bin/sh in folder $2 of the guest, chrooted.
const guestShell = `g=$1; for d in bin sbin lib lib64 usr dev; do [ -e /$d ] && mkdir -p "$g/$d" && mount --bind /$d "$g/$d"; done
exec chroot "$g" /bin/sh -c 'cd "$1" && exec /bin/sh -c "$2"' guest "$2" "$3"`

func init() {
	started = append(started, func(*simulator.Model, *simulator.Server) {
		guestStart = time.Now()
		if *guestRoot == "" {
			*guestRoot = filepath.Join(os.TempDir(), "vcsim-guest-"+strconv.Itoa(os.Getpid()))
		}
	})
	handlers = append(handlers, guestHandler)
	extraMethods["ListFilesInGuest"] = listFilesInGuest
	extraMethods["MakeDirectoryInGuest"] = makeDirectoryInGuest
	extraMethods["DeleteFileInGuest"] = deleteFileInGuest
	extraMethods["DeleteDirectoryInGuest"] = deleteDirectoryInGuest
	extraMethods["ChangeFileAttributesInGuest"] = changeFileAttributesInGuest
	extraMethods["InitiateFileTransferToGuest"] = initiateFileTransferToGuest
	extraMethods["InitiateFileTransferFromGuest"] = initiateFileTransferFromGuest
	extraMethods["StartProgramInGuest"] = startProgramInGuest
	extraMethods["ListProcessesInGuest"] = listProcessesInGuest
}

func guestHandler(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		if r.URL.Path == "/guestFile" {
			serveGuestFile(w, r)
			return
		}
		if r.Method == http.MethodPost && r.URL.Path == "/sdk" {
			body, _ := ioutil.ReadAll(r.Body)
			r.Body = ioutil.NopCloser(bytes.NewReader(body))
			if bytes.Contains(body, []byte("RetrieveProperties")) {
				for _, e := range simulator.Map.All("VirtualMachine") {
					vm := e.(*simulator.VirtualMachine)
					simulator.Map.WithLock(vm, func() { reportGuest(vm); reportDatastores(vm) })
				}
			}
		}
		next.ServeHTTP(w, r)
	})
}

// toolsRunning: the tools of the VMs present at start run; those of a VM powered on since start run
// once -toolsdelay has passed.
func toolsRunning(vm *simulator.VirtualMachine) bool {
	boot := vm.Summary.Runtime.BootTime
	return vm.Guest.ToolsStatus != types.VirtualMachineToolsStatusToolsNotInstalled &&
		vm.Runtime.PowerState == types.VirtualMachinePowerStatePoweredOn &&
		(boot == nil || boot.Before(guestStart) || time.Since(*boot) >= *toolsDelay)
}

// reportGuest does what the guest's tools report to vCenter.
func reportGuest(vm *simulator.VirtualMachine) {
	if vm.Guest.ToolsStatus == types.VirtualMachineToolsStatusToolsNotInstalled {
		return
	}
	status, running := types.VirtualMachineToolsStatusToolsNotRunning, types.VirtualMachineToolsRunningStatusGuestToolsNotRunning
	if toolsRunning(vm) {
		status, running = types.VirtualMachineToolsStatusToolsOk, types.VirtualMachineToolsRunningStatusGuestToolsRunning
	}
	vm.Guest.ToolsStatus, vm.Summary.Guest.ToolsStatus = status, status
	vm.Guest.ToolsRunningStatus, vm.Summary.Guest.ToolsRunningStatus = string(running), string(running)
	id := vm.Config.GuestId
	family := types.VirtualMachineGuestOsFamilyLinuxGuest
	switch {
	case strings.HasPrefix(id, "win"):
		family = types.VirtualMachineGuestOsFamilyWindowsGuest
	case strings.HasPrefix(id, "darwin"):
		family = types.VirtualMachineGuestOsFamilyDarwinGuestFamily
	}
	vm.Guest.GuestId, vm.Guest.GuestFullName, vm.Guest.GuestFamily = id, vm.Config.GuestFullName, string(family)
	var capacity, used int64
	for _, d := range vm.Config.Hardware.Device {
		if disk, ok := d.(*types.VirtualDisk); ok {
			capacity += disk.CapacityInKB * 1024
		}
	}
	_ = filepath.Walk(guestDir(vm), func(_ string, info os.FileInfo, err error) error {
		if err == nil && info.Mode().IsRegular() {
			used += info.Size()
		}
		return nil
	})
	free := capacity - used
	if free < 0 {
		free = 0
	}
	vm.Guest.Disk = []types.GuestDiskInfo{{DiskPath: "/", Capacity: capacity, FreeSpace: free, FilesystemType: "ext4"}}
}

func guestDir(vm *simulator.VirtualMachine) string {
	return filepath.Join(*guestRoot, vm.Name)
}

// guestPath maps a guest path to this machine; ".." cannot leave the guest.
func guestPath(vm *simulator.VirtualMachine, p string) string {
	return filepath.Join(guestDir(vm), filepath.Clean("/"+p))
}

// guestOp checks, as vCenter does, that the VM exists, its tools run and the guest login is right.
func guestOp(ref types.ManagedObjectReference, auth types.BaseGuestAuthentication) (*simulator.VirtualMachine, soap.HasFault) {
	vm, _ := simulator.Map.Get(ref).(*simulator.VirtualMachine)
	if vm == nil {
		return nil, fault("", &types.ManagedObjectNotFound{Obj: ref})
	}
	running := false
	simulator.Map.WithLock(vm, func() { running = toolsRunning(vm) })
	if !running {
		return nil, fault("The guest operations agent could not be contacted.", &types.GuestOperationsUnavailable{})
	}
	login, ok := auth.(*types.NamePasswordAuthentication)
	if !ok || login.Username+":"+login.Password != *guestLogin {
		return nil, fault("Failed to authenticate with the guest operating system using the supplied credentials.", &types.InvalidGuestLogin{})
	}
	_ = os.MkdirAll(guestDir(vm), 0755)
	return vm, nil
}

func fileFault(p string, f types.BaseMethodFault, msg string) soap.HasFault {
	return fault(fmt.Sprintf("%s: %s", msg, p), f)
}

func guestFileInfo(info os.FileInfo) types.GuestFileInfo {
	st := info.Sys().(*syscall.Stat_t)
	modified, accessed := info.ModTime(), time.Unix(int64(st.Atim.Sec), int64(st.Atim.Nsec))
	uid, gid := int32(st.Uid), int32(st.Gid)
	kind := "file"
	if info.IsDir() {
		kind = "directory"
	} else if info.Mode()&os.ModeSymlink != 0 {
		kind = "symlink"
	}
	return types.GuestFileInfo{Path: info.Name(), Type: kind, Size: info.Size(), Attributes: &types.GuestPosixFileAttributes{
		GuestFileAttributes: types.GuestFileAttributes{ModificationTime: &modified, AccessTime: &accessed},
		OwnerId:             &uid, GroupId: &gid, Permissions: int64(info.Mode().Perm())}}
}

func listFilesInGuest(req interface{}) soap.HasFault {
	r := req.(*types.ListFilesInGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.FilePath)
	info, err := os.Lstat(p)
	if err != nil {
		return fileFault(r.FilePath, &types.FileNotFound{FileFault: types.FileFault{File: r.FilePath}}, "File not found")
	}
	entries := []os.FileInfo{info}
	if info.IsDir() {
		entries, _ = ioutil.ReadDir(p)
	}
	if r.MatchPattern != "" {
		match, err := regexp.Compile(r.MatchPattern)
		if err != nil {
			return fault("", &types.InvalidArgument{InvalidProperty: "matchPattern"})
		}
		var matched []os.FileInfo
		for _, e := range entries {
			if match.MatchString(e.Name()) {
				matched = append(matched, e)
			}
		}
		entries = matched
	}
	res := types.GuestListFileInfo{}
	for i := int(r.Index); i < len(entries); i++ {
		if r.MaxResults > 0 && len(res.Files) == int(r.MaxResults) {
			res.Remaining = int32(len(entries) - i)
			break
		}
		res.Files = append(res.Files, guestFileInfo(entries[i]))
	}
	return &methods.ListFilesInGuestBody{Res: &types.ListFilesInGuestResponse{Returnval: res}}
}

func makeDirectoryInGuest(req interface{}) soap.HasFault {
	r := req.(*types.MakeDirectoryInGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.DirectoryPath)
	if _, err := os.Lstat(p); err == nil {
		return fileFault(r.DirectoryPath, &types.FileAlreadyExists{FileFault: types.FileFault{File: r.DirectoryPath}}, "File already exists")
	}
	err := os.Mkdir(p, 0755)
	if r.CreateParentDirectories {
		err = os.MkdirAll(p, 0755)
	}
	if err != nil {
		return fileFault(r.DirectoryPath, &types.FileNotFound{FileFault: types.FileFault{File: r.DirectoryPath}}, "File not found")
	}
	return &methods.MakeDirectoryInGuestBody{Res: &types.MakeDirectoryInGuestResponse{}}
}

func deleteFileInGuest(req interface{}) soap.HasFault {
	r := req.(*types.DeleteFileInGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.FilePath)
	info, err := os.Lstat(p)
	if err != nil {
		return fileFault(r.FilePath, &types.FileNotFound{FileFault: types.FileFault{File: r.FilePath}}, "File not found")
	}
	if info.IsDir() {
		return fileFault(r.FilePath, &types.NotAFile{FileFault: types.FileFault{File: r.FilePath}}, "Not a file")
	}
	_ = os.Remove(p)
	return &methods.DeleteFileInGuestBody{Res: &types.DeleteFileInGuestResponse{}}
}

func deleteDirectoryInGuest(req interface{}) soap.HasFault {
	r := req.(*types.DeleteDirectoryInGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.DirectoryPath)
	info, err := os.Lstat(p)
	if err != nil {
		return fileFault(r.DirectoryPath, &types.FileNotFound{FileFault: types.FileFault{File: r.DirectoryPath}}, "File not found")
	}
	if !info.IsDir() {
		return fileFault(r.DirectoryPath, &types.NotADirectory{FileFault: types.FileFault{File: r.DirectoryPath}}, "Not a directory")
	}
	if r.Recursive {
		err = os.RemoveAll(p)
	} else {
		err = os.Remove(p)
	}
	if err != nil {
		return fileFault(r.DirectoryPath, &types.DirectoryNotEmpty{FileFault: types.FileFault{File: r.DirectoryPath}}, "Directory not empty")
	}
	return &methods.DeleteDirectoryInGuestBody{Res: &types.DeleteDirectoryInGuestResponse{}}
}

// setAttributes applies the times, permissions and owner that attrs sets to the file p.
func setAttributes(p string, attrs types.BaseGuestFileAttributes) {
	if attrs == nil {
		return
	}
	a := attrs.GetGuestFileAttributes()
	if info, err := os.Stat(p); err == nil && (a.ModificationTime != nil || a.AccessTime != nil) {
		modified, accessed := info.ModTime(), guestFileInfo(info).Attributes.GetGuestFileAttributes().AccessTime
		if a.ModificationTime != nil {
			modified = *a.ModificationTime
		}
		if a.AccessTime != nil {
			accessed = a.AccessTime
		}
		_ = os.Chtimes(p, *accessed, modified)
	}
	if posix, ok := attrs.(*types.GuestPosixFileAttributes); ok {
		if posix.Permissions != 0 {
			_ = os.Chmod(p, os.FileMode(posix.Permissions)&os.ModePerm)
		}
		uid, gid := -1, -1
		if posix.OwnerId != nil {
			uid = int(*posix.OwnerId)
		}
		if posix.GroupId != nil {
			gid = int(*posix.GroupId)
		}
		_ = os.Lchown(p, uid, gid)
	}
}

func changeFileAttributesInGuest(req interface{}) soap.HasFault {
	r := req.(*types.ChangeFileAttributesInGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.GuestFilePath)
	if _, err := os.Lstat(p); err != nil {
		return fileFault(r.GuestFilePath, &types.FileNotFound{FileFault: types.FileFault{File: r.GuestFilePath}}, "File not found")
	}
	setAttributes(p, r.FileAttributes)
	return &methods.ChangeFileAttributesInGuestBody{Res: &types.ChangeFileAttributesInGuestResponse{}}
}

// transferURL registers a transfer and gives its URL in vCenter's form.
func transferURL(t *guestTransfer) string {
	guestMu.Lock()
	defer guestMu.Unlock()
	id := strconv.Itoa(len(transfers) + 1)
	t.token = uuid.New().String()
	transfers[id] = t
	return "https://*/guestFile?id=" + id + "&token=" + t.token
}

func initiateFileTransferToGuest(req interface{}) soap.HasFault {
	r := req.(*types.InitiateFileTransferToGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.GuestFilePath)
	if dir, err := os.Stat(filepath.Dir(p)); err != nil || !dir.IsDir() {
		return fault("The guest file path is not valid: "+r.GuestFilePath, &types.InvalidArgument{InvalidProperty: "guestFilePath"})
	}
	if info, err := os.Lstat(p); err == nil {
		if info.IsDir() {
			return fileFault(r.GuestFilePath, &types.NotAFile{FileFault: types.FileFault{File: r.GuestFilePath}}, "Not a file")
		}
		if !r.Overwrite {
			return fileFault(r.GuestFilePath, &types.FileAlreadyExists{FileFault: types.FileFault{File: r.GuestFilePath}}, "File already exists")
		}
	}
	url := transferURL(&guestTransfer{path: p, upload: true, attrs: r.FileAttributes})
	return &methods.InitiateFileTransferToGuestBody{Res: &types.InitiateFileTransferToGuestResponse{Returnval: url}}
}

func initiateFileTransferFromGuest(req interface{}) soap.HasFault {
	r := req.(*types.InitiateFileTransferFromGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	p := guestPath(vm, r.GuestFilePath)
	info, err := os.Stat(p)
	if err != nil {
		return fileFault(r.GuestFilePath, &types.FileNotFound{FileFault: types.FileFault{File: r.GuestFilePath}}, "File not found")
	}
	if info.IsDir() {
		return fileFault(r.GuestFilePath, &types.NotAFile{FileFault: types.FileFault{File: r.GuestFilePath}}, "Not a file")
	}
	res := types.FileTransferInformation{Attributes: guestFileInfo(info).Attributes, Size: info.Size(),
		Url: transferURL(&guestTransfer{path: p})}
	return &methods.InitiateFileTransferFromGuestBody{Res: &types.InitiateFileTransferFromGuestResponse{Returnval: res}}
}

// serveGuestFile answers a /guestFile URL once: PUT writes an upload's file, GET sends a download's.
func serveGuestFile(w http.ResponseWriter, r *http.Request) {
	id := r.URL.Query().Get("id")
	guestMu.Lock()
	t := transfers[id]
	if t != nil && t.token == r.URL.Query().Get("token") && t.upload == (r.Method == http.MethodPut) {
		transfers[id] = nil
	} else {
		t = nil
	}
	guestMu.Unlock()
	if t == nil {
		http.NotFound(w, r)
		return
	}
	if t.upload {
		out, err := os.Create(t.path)
		if err == nil {
			_, err = io.Copy(out, r.Body)
			out.Close()
		}
		if err != nil {
			http.Error(w, err.Error(), http.StatusInternalServerError)
			return
		}
		setAttributes(t.path, t.attrs)
		return
	}
	http.ServeFile(w, r, t.path)
}

func startProgramInGuest(req interface{}) soap.HasFault {
	r := req.(*types.StartProgramInGuest)
	vm, f := guestOp(r.Vm, r.Auth)
	if f != nil {
		return f
	}
	spec := r.Spec.GetGuestProgramSpec()
	dir := spec.WorkingDirectory
	if dir == "" {
		dir = "/"
	}
	if info, err := os.Stat(guestPath(vm, dir)); err != nil || !info.IsDir() {
		return fileFault(dir, &types.FileNotFound{FileFault: types.FileFault{File: dir}}, "File not found")
	}
	line := spec.ProgramPath + " " + spec.Arguments
	cmd := exec.Command("unshare", "-m", "/bin/sh", "-c", guestShell, "guest", guestDir(vm), dir, line)
	cmd.Env = append([]string{"PATH=/usr/local/bin:/usr/bin:/bin:/usr/sbin:/sbin", "HOME=/"}, spec.EnvVariables...)
	if err := cmd.Start(); err != nil {
		return fault(err.Error(), &types.SystemError{Reason: err.Error()})
	}
	p := &guestProcess{vm: vm.Self, info: types.GuestProcessInfo{Name: filepath.Base(spec.ProgramPath),
		Pid: int64(cmd.Process.Pid), Owner: strings.Split(*guestLogin, ":")[0], CmdLine: line, StartTime: time.Now()}}
	guestMu.Lock()
	processes = append(processes, p)
	guestMu.Unlock()
	go func() {
		_ = cmd.Wait()
		guestMu.Lock()
		end := time.Now()
		p.info.EndTime, p.info.ExitCode = &end, int32(cmd.ProcessState.ExitCode())
		guestMu.Unlock()
	}()
	return &methods.StartProgramInGuestBody{Res: &types.StartProgramInGuestResponse{Returnval: p.info.Pid}}
}

func listProcessesInGuest(req interface{}) soap.HasFault {
	r := req.(*types.ListProcessesInGuest)
	if _, f := guestOp(r.Vm, r.Auth); f != nil {
		return f
	}
	var res []types.GuestProcessInfo
	guestMu.Lock()
	for _, p := range processes {
		listed := len(r.Pids) == 0
		for _, pid := range r.Pids {
			listed = listed || pid == p.info.Pid
		}
		if p.vm == r.Vm && listed {
			res = append(res, p.info)
		}
	}
	guestMu.Unlock()
	return &methods.ListProcessesInGuestBody{Res: &types.ListProcessesInGuestResponse{Returnval: res}}
}
