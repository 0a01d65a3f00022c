package main

// Methods that the simulator lacks on objects its own code type-asserts (VirtualMachine, HostSystem, ...)
// cannot be added by replacing the object in simulator.Map; the files beside this one add them to the table
// below from their init(), and this handler answers them in front of the simulator, in the simulator's own
// SOAP form. A request type that govmomi lacks must be registered with types.Add for decoding.

import (
	"bytes"
	"fmt"
	"io/ioutil"
	"net/http"
	"reflect"

	"github.com/vmware/govmomi/simulator"
	"github.com/vmware/govmomi/vim25/soap"
	"github.com/vmware/govmomi/vim25/types"
	"github.com/vmware/govmomi/vim25/xml"
)

// extraMethods maps a SOAP method name to its implementation; it gets the decoded request (*types.Foo).
var extraMethods = map[string]func(req interface{}) soap.HasFault{}

func init() {
	handlers = append(handlers, answerMethods)
}

func answerMethods(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		if r.Method != http.MethodPost || r.URL.Path != "/sdk" {
			next.ServeHTTP(w, r)
			return
		}
		body, _ := ioutil.ReadAll(r.Body)
		r.Body = ioutil.NopCloser(bytes.NewReader(body))
		method, err := simulator.UnmarshalBody(types.TypeFunc(), body)
		if err != nil || extraMethods[method.Name] == nil {
			next.ServeHTTP(w, r)
			return
		}
		var res soap.HasFault
		simulator.Map.WithLock(method.This, func() {
			res = extraMethods[method.Name](method.Body)
		})
		writeResponse(w, res)
	})
}

// faultBody carries a fault as a method's answer: fault(msg, &types.NotFound{}).
type faultBody struct{ fault *soap.Fault }

func (b *faultBody) Fault() *soap.Fault { return b.fault }

func fault(msg string, f types.BaseMethodFault) soap.HasFault {
	return &faultBody{simulator.Fault(msg, f)}
}

func writeResponse(w http.ResponseWriter, res soap.HasFault) {
	writeResponseIn(w, res, "urn:vim25")
}

// writeResponseIn writes a method's answer with its response element in the namespace ns.
func writeResponseIn(w http.ResponseWriter, res soap.HasFault, ns string) {
	var out bytes.Buffer
	fmt.Fprint(&out, xml.Header, `<soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/" `+
		`xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"><soapenv:Body>`)
	e := xml.NewEncoder(&out)
	if f := res.Fault(); f != nil {
		w.WriteHeader(http.StatusInternalServerError)
		kind := reflect.TypeOf(f.Detail.Fault).Elem().Name()
		fmt.Fprintf(&out, `<soapenv:Fault><faultcode>%s</faultcode><faultstring>`, f.Code)
		_ = xml.EscapeText(&out, []byte(f.String))
		fmt.Fprint(&out, `</faultstring><detail>`)
		_ = e.EncodeElement(f.Detail.Fault, xml.StartElement{Name: xml.Name{Local: kind + "Fault"}, Attr: []xml.Attr{
			{Name: xml.Name{Local: "xmlns"}, Value: "urn:vim25"}, {Name: xml.Name{Local: "xsi:type"}, Value: kind}}})
		_ = e.Flush()
		fmt.Fprint(&out, `</detail></soapenv:Fault>`)
	} else {
		w.WriteHeader(http.StatusOK)
		val := reflect.ValueOf(res).Elem().FieldByName("Res")
		_ = e.EncodeElement(val.Interface(), xml.StartElement{Name: xml.Name{Space: ns, Local: val.Elem().Type().Name()}})
		_ = e.Flush()
	}
	fmt.Fprint(&out, `</soapenv:Body></soapenv:Envelope>`)
	_, _ = w.Write(out.Bytes())
}
