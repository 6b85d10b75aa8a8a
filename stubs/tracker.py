#!/usr/bin/env python3
"""Stand-in for the bug tracker's HTTP API (api.asp), which these machines lack.

Answers the two commands that BugReporter sends: `logon` (form-encoded email and password, checked
against the accounts it was started with) and `new` (a multipart form: text fields and file parts
File1...). Each case it accepts is stored under --store as a folder N/ holding one file per field
and the uploaded files' bytes in N/files/. It is reached directly (path .../api.asp) or as an HTTP
proxy for http://bugtracker.example/...; it prints the port it listens on once it is ready.

python3 tracker.py --port 80 --account '<USERNAME>:<PASSWORD>' --project 146 --store /tmp/tracker
"""
import argparse, os, secrets, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

args = argparse.ArgumentParser()
args.add_argument("--host", default="127.0.0.1")
args.add_argument("--port", type=int, default=80)
args.add_argument("--account", action="append", default=[], help="EMAIL:PASSWORD that may log on")
args.add_argument("--project", action="append", default=[], help="ixProject that takes cases")
args.add_argument("--store", required=True)
args.add_argument("--max-request", type=int, default=0, help="refuse larger requests with 413")
opts = args.parse_args()
accounts = {tuple(a.split(":", 1)) for a in opts.account}
tokens = set()
lock = threading.Lock()


def multipart(body, boundary):
    """Splits a multipart body into (name, filename, bytes) parts."""
    parts = []
    for chunk in body.split(b"--" + boundary)[1:]:
        if chunk.startswith(b"--"):
            break
        head, _, data = chunk.partition(b"\r\n\r\n")
        disposition = next(l for l in head.decode("latin-1").split("\r\n") if l.lower().startswith("content-disposition:"))
        params = dict(p.strip().split("=", 1) for p in disposition.split(";")[1:] if "=" in p)
        name, filename = params["name"].strip('"'), params.get("filename", "").strip('"')
        parts.append((name, filename, data[:-2] if data.endswith(b"\r\n") else data))
    return parts


def new_case(fields, files):
    if fields.get("token") not in tokens:
        return '<error code="3">Not logged on</error>'
    if fields.get("ixProject") not in opts.project:
        return '<error code="9">Project %s not found</error>' % escape(fields.get("ixProject", ""))
    with lock:
        os.makedirs(opts.store, exist_ok=True)
        n = 1 + max([int(d) for d in os.listdir(opts.store) if d.isdigit()], default=0)
        folder = os.path.join(opts.store, str(n))
        os.makedirs(os.path.join(folder, "files"))
    for name, value in fields.items():
        if name not in ("cmd", "token"):
            with open(os.path.join(folder, name), "w", encoding="utf-8", newline="") as f:
                f.write(value)
    for filename, data in files:
        with open(os.path.join(folder, "files", os.path.basename(filename)), "wb") as f:
            f.write(data)
    return '<case ixBug="%d"/>' % n


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not urllib.parse.urlsplit(self.path).path.endswith("/api.asp"):
            return self.answer(404, "Not found")
        if opts.max_request and len(body) > opts.max_request:
            return self.answer(413, "Request too large")
        ctype = self.headers.get("Content-Type", "")
        if ctype.startswith("multipart/form-data"):
            boundary = ctype.split("boundary=", 1)[1].strip('"').encode()
            parts = multipart(body, boundary)
            fields = {n: d.decode("utf-8") for n, fn, d in parts if not fn}
            files = [(fn, d) for n, fn, d in parts if fn]
        else:
            fields = {k: v[0] for k, v in urllib.parse.parse_qs(body.decode("utf-8"), keep_blank_values=True).items()}
            files = []
        cmd = fields.get("cmd")
        if cmd == "logon":
            if (fields.get("email"), fields.get("password")) in accounts:
                token = secrets.token_hex(12)
                tokens.add(token)
                reply = "<token>%s</token>" % token
            else:
                reply = '<error code="1">Either the email or the password is incorrect</error>'
        elif cmd == "new":
            reply = new_case(fields, files)
        else:
            reply = '<error code="0">Unknown command %s</error>' % escape(cmd or "")
        self.answer(200, '<?xml version="1.0" encoding="UTF-8"?><response>%s</response>' % reply)


server = ThreadingHTTPServer((opts.host, opts.port), Handler)
print("port", server.server_address[1], flush=True)
server.serve_forever()
