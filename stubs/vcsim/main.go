// The stand-in vCenter for VISDKWrapper's tests and example: govmomi's simulator with the vCenter model,
// TLS on, the storage-policy (/pbm) and REST (/rest) endpoints registered. A vCenter is a server that
// commands other machines, so it is not rebuilt; this is a plain stand-in that lets the library's code run.
// The files beside this one add what the library's jobs need and the simulator lacks.
package main

import (
	"crypto/tls"
	"flag"
	"fmt"
	"log"
	"net/http"
	"net/url"
	"os"
	"os/signal"
	"syscall"

	_ "github.com/vmware/govmomi/pbm/simulator"
	"github.com/vmware/govmomi/simulator"
	_ "github.com/vmware/govmomi/vapi/simulator"
)

var (
	// started run, in the order the files add them from their init(), once the server listens.
	started []func(model *simulator.Model, server *simulator.Server)
	// handlers wrap the server's handler, each answering in front of the ones added before it.
	handlers []func(next http.Handler) http.Handler
)

func main() {
	listen := flag.String("l", "127.0.0.1:443", "address to listen on")
	flag.Parse()

	model := simulator.VPX()
	if err := model.Create(); err != nil {
		log.Fatal(err)
	}
	model.Service.TLS = new(tls.Config)
	model.Service.RegisterEndpoints = true
	// A login of its own, so that a wrong password is refused as vCenter refuses it.
	model.Service.Listen = &url.URL{Host: *listen, User: url.UserPassword("user", "pass")}

	server := model.Service.NewServer()
	for _, wrap := range handlers {
		server.Config.Handler = wrap(server.Config.Handler)
	}
	for _, start := range started {
		start(model, server)
	}
	fmt.Println(server.URL.String())

	stop := make(chan os.Signal, 1)
	signal.Notify(stop, syscall.SIGINT, syscall.SIGTERM)
	<-stop
	server.Close()
	model.Remove()
}
