package main

// Where the simulator's REST service (/rest) differs from vCenter's, for the tag jobs: vCenter takes the
// query parameter ~method as the request's method (GET .../session?~method=post opens a session), accepts
// a POST with no body where the action needs no input (tag-association/id:{tag}?~action=list-attached-objects),
// and sends an empty list as {"value":[]} where the simulator sends {"value":null}.

import (
	"bytes"
	"io/ioutil"
	"net/http"
	"net/http/httptest"
	"strings"
)

func init() {
	handlers = append(handlers, restLikeVCenter)
}

func restLikeVCenter(next http.Handler) http.Handler {
	return http.HandlerFunc(func(w http.ResponseWriter, r *http.Request) {
		if !strings.HasPrefix(r.URL.Path, "/rest/") {
			next.ServeHTTP(w, r)
			return
		}
		q := r.URL.Query()
		if method := q.Get("~method"); method != "" {
			r.Method = strings.ToUpper(method)
			q.Del("~method")
			r.URL.RawQuery = q.Encode()
		}
		if r.Method == http.MethodPost && r.ContentLength <= 0 {
			body, _ := ioutil.ReadAll(r.Body)
			if len(bytes.TrimSpace(body)) == 0 {
				body = []byte("{}")
			}
			r.Body, r.ContentLength = ioutil.NopCloser(bytes.NewReader(body)), int64(len(body))
		}
		rec := httptest.NewRecorder()
		next.ServeHTTP(rec, r)
		body := rec.Body.Bytes()
		if bytes.Equal(bytes.TrimSpace(body), []byte(`{"value":null}`)) {
			body = []byte(`{"value":[]}`)
		}
		for k, v := range rec.Header() {
			w.Header()[k] = v
		}
		w.Header().Del("Content-Length")
		w.WriteHeader(rec.Code)
		_, _ = w.Write(body)
	})
}
