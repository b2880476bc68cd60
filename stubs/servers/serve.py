#!/usr/bin/env python3
# Stand-in for the time-stamp authority, CRL distribution point and OCSP responder the code is pointed at
# (SetTSAUrl, SetCRLUrl, SetOCSPUrl): one HTTP server on 127.0.0.1; Debian's openssl does the work per request.
#   POST /tsa   RFC 3161 query    -> `openssl ts -reply`      (application/timestamp-reply)
#   GET  /crl   the CA's CRL, DER -> `openssl ca -gencrl`     (made from index.txt on every request)
#   POST /ocsp  OCSP request      -> `openssl ocsp -index ...` (application/ocsp-response)
# Usage: serve.py DIR [PORT [PID]]; DIR holds what ca.sh makes; PORT 0 (default) picks a free port, written to
# DIR/port and printed; with PID the server ends when that process has ended.
import os, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

D = os.path.abspath(sys.argv[1])


def openssl(*args):
    subprocess.run(["openssl"] + list(args), cwd=D, check=True, capture_output=True)


class Handler(BaseHTTPRequestHandler):
    def answer(self, ctype, make):
        with tempfile.TemporaryDirectory() as t:
            qin, out = os.path.join(t, "in"), os.path.join(t, "out")
            with open(qin, "wb") as f:
                f.write(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
            try:
                make(qin, out)
                with open(out, "rb") as f:
                    body = f.read()
            except subprocess.CalledProcessError as e:
                self.send_error(500, e.stderr.decode(errors="replace")[:200])
                return
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path.startswith("/tsa"):
            self.answer("application/timestamp-reply", lambda q, o: openssl(
                "ts", "-reply", "-config", "ca.cnf", "-section", "tsa_config", "-queryfile", q, "-out", o))
        elif self.path.startswith("/ocsp"):
            self.answer("application/ocsp-response", lambda q, o: openssl(
                "ocsp", "-index", "index.txt", "-CA", "ca.pem", "-rsigner", "ocsp.pem", "-rkey", "ocsp.key",
                "-ndays", "1", "-reqin", q, "-respout", o))
        else:
            self.send_error(404)

    def do_GET(self):
        if self.path.startswith("/crl"):
            self.answer("application/pkix-crl", lambda q, o: (
                openssl("ca", "-config", "ca.cnf", "-gencrl", "-out", q + ".pem"),
                openssl("crl", "-in", q + ".pem", "-outform", "DER", "-out", o)))
        else:
            self.send_error(404)

    def log_message(self, fmt, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
with open(os.path.join(D, "port"), "w") as f:
    f.write(str(server.server_port))
print(server.server_port, flush=True)


def watch(pid):
    while os.path.exists("/proc/%d" % pid):
        time.sleep(1)
    os._exit(0)


if len(sys.argv) > 3:
    threading.Thread(target=watch, args=(int(sys.argv[3]),), daemon=True).start()
server.serve_forever()
