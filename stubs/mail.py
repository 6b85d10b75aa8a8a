#!/usr/bin/env python3
"""Stand-in for the crash desk's mail server (mail.example), which these machines lack.

A small SMTP server: it accepts every message and stores it, as it came after DATA, in
--store/N.eml, N counting up. It prints the port it listens on once it is ready.

python3 mail.py --port 25 --store /tmp/mail
"""
import argparse, os, socketserver, threading

args = argparse.ArgumentParser()
args.add_argument("--host", default="127.0.0.1")
args.add_argument("--port", type=int, default=25)
args.add_argument("--store", required=True)
opts = args.parse_args()
lock = threading.Lock()


def store(data):
    with lock:
        os.makedirs(opts.store, exist_ok=True)
        n = 1 + max([int(f[:-4]) for f in os.listdir(opts.store) if f.endswith(".eml")], default=0)
        with open(os.path.join(opts.store, "%d.eml" % n), "wb") as f:
            f.write(data)


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write(line.encode("ascii") + b"\r\n")

    def handle(self):
        self.reply("220 mail.example stand-in ready")
        for line in self.rfile:
            verb = line.decode("ascii", "replace").strip().split(" ", 1)[0].upper()
            if verb in ("HELO", "EHLO"):
                self.reply("250 mail.example")
            elif verb in ("MAIL", "RCPT", "RSET", "NOOP"):
                self.reply("250 OK")
            elif verb == "DATA":
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                data = b""
                for text in self.rfile:
                    if text.rstrip(b"\r\n") == b".":
                        break
                    data += text[1:] if text.startswith(b".") else text
                store(data)
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


socketserver.ThreadingTCPServer.allow_reuse_address = True
server = socketserver.ThreadingTCPServer((opts.host, opts.port), Session)
print("port", server.server_address[1], flush=True)
server.serve_forever()
