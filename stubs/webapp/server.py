#!/usr/bin/env python3
"""Stand-in for the remote galtalix-webapp and its usage-metrics API, on this machine only.

Serves this folder over HTTPS on 127.0.0.1 with a self-signed certificate that it makes with openssl
for localhost and the given host names, and prints the certificate's path so that a run can trust it.
A POST (the usage metrics) is answered 200 and its body is printed. It stops when told (SIGTERM,
SIGINT) or when the process that started it ends.

    python3 server.py [--port 8443] [--api-port 443] [--host api.galtalix.test] [--delay SECONDS]
"""
import argparse, http.server, os, ssl, subprocess, sys, tempfile, threading, time

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8443)
parser.add_argument("--api-port", type=int, help="a second port for the same server, e.g. 443 for https://api.<environment>/")
parser.add_argument("--host", action="append", default=[], help="another name for the certificate")
parser.add_argument("--delay", type=float, default=0, help="seconds to hold the page back")
args = parser.parse_args()

folder = os.path.dirname(os.path.abspath(__file__))
certs = tempfile.mkdtemp(prefix="galtalix-webapp-")
cert, key = os.path.join(certs, "webapp.crt"), os.path.join(certs, "webapp.key")
names = ",".join(["DNS:localhost", "IP:127.0.0.1"] + ["DNS:" + host for host in args.host])
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "7",
                "-subj", "/CN=localhost", "-addext", "subjectAltName=" + names], check=True, capture_output=True)


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *handler_args, **kwargs):
        super().__init__(*handler_args, directory=folder, **kwargs)

    def do_GET(self):
        if args.delay and not self.path.endswith(".json"):
            time.sleep(args.delay)
        super().do_GET()

    def do_POST(self):
        if self.headers.get("Transfer-Encoding") == "chunked":
            body = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                body += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        else:
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = body.decode()
        print(f"POST {self.path} {body}", flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", "2")
        self.end_headers()
        self.wfile.write(b"{}")

    def log_message(self, format, *log_args):
        print(format % log_args, flush=True)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
for port in filter(None, [args.port, args.api_port]):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
print(f"certificate: {cert}", flush=True)

parent = os.getppid()
while os.getppid() == parent:
    time.sleep(1)
