package main

// vCenter answers RetrieveInternalContent before login, as it answers RetrieveServiceContent; the simulator
// asks for a session first. This handler answers it in front of the simulator.

import (
	"bytes"
	"encoding/xml"
	"fmt"
	"io/ioutil"
	"net/http"

	"github.com/vmware/govmomi/vim25/types"
)

type internalServiceInstanceContent struct {
	NfcService  types.ManagedObjectReference `xml:"nfcService"`
	DiskManager types.ManagedObjectReference `xml:"diskManager"`
}

func init() {
	handlers = append(handlers, internalContent)
}

func internalContent(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		if r.Method == http.MethodPost && r.URL.Path == "/sdk" {
			body, _ := ioutil.ReadAll(r.Body)
			r.Body = ioutil.NopCloser(bytes.NewReader(body))
			if bytes.Contains(body, []byte("<RetrieveInternalContent ")) || bytes.Contains(body, []byte(":RetrieveInternalContent ")) {
				content := internalServiceInstanceContent{
					NfcService:  types.ManagedObjectReference{Type: "NfcService", Value: "NfcService"},
					DiskManager: diskManager,
				}
				val, _ := xml.Marshal(content)
				val = bytes.TrimSuffix(bytes.TrimPrefix(val, []byte("<internalServiceInstanceContent>")), []byte("</internalServiceInstanceContent>"))
				w.Header().Set("Content-Type", "text/xml; charset=utf-8")
				fmt.Fprintf(w, `%s<soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/"><soapenv:Body>`+
					`<RetrieveInternalContentResponse xmlns="urn:vim25"><returnval>%s</returnval></RetrieveInternalContentResponse>`+
					`</soapenv:Body></soapenv:Envelope>`, xml.Header, val)
				return
			}
		}
		next.ServeHTTP(w, r)
	})
}
