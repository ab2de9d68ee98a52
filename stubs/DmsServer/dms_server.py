#!/usr/bin/env python3
# Stand-in for the DMS web server that pridarix talks to: cs.php get-config, the upload page
# ajax/k4/upload.ajax.php, attachment download and put-back, the auto-update feed and installer
# download. Binds 127.0.0.1 only, keeps what it receives under --data and prints each request.
import argparse
import json
import os
import re
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TENANT_RX = re.compile(r"^/t-([A-Za-z0-9_]+)(/.*)$")
LOCK = threading.Lock()
ARGS = None


def next_number(folder, prefix=""):
    """1 + the highest number n among the files named <prefix><n>... in folder."""
    high = 0
    for name in os.listdir(folder):
        m = re.match(re.escape(prefix) + r"(\d+)", name)
        if m:
            high = max(high, int(m.group(1)))
    return high + 1


def parse_multipart(content_type, body):
    """Returns (fields, files): fields {name: text}, files [(name, filename, bytes)]."""
    m = re.search(r'boundary="?([^";]+)"?', content_type or "")
    if not m:
        return {}, []
    delimiter = b"--" + m.group(1).encode("latin-1")
    fields, files = {}, []
    for part in body.split(delimiter)[1:]:
        if part.startswith(b"--"):
            break  # closing delimiter
        if part.startswith(b"\r\n"):
            part = part[2:]
        if part.endswith(b"\r\n"):
            part = part[:-2]
        head, sep, data = part.partition(b"\r\n\r\n")
        if not sep:
            continue
        disposition = ""
        for line in head.decode("utf-8", "replace").split("\r\n"):
            if line.lower().startswith("content-disposition:"):
                disposition = line
        name = re.search(r'\bname="([^"]*)"', disposition)
        filename = re.search(r'\bfilename="([^"]*)"', disposition)
        name = name.group(1) if name else ""
        if filename:
            files.append((name, filename.group(1), data))
        else:
            fields[name] = data.decode("utf-8", "replace")
    return fields, files


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass  # one line per request is printed by note()

    def note(self, text):
        print("%s %s -> %s" % (self.command, self.path, text), flush=True)

    def answer(self, status, body, content_type="application/json", headers=()):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        for key, value in headers:
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer_json(self, obj):
        self.answer(200, json.dumps(obj))

    def not_found(self):
        self.note("404")
        self.answer(404, "Not found", "text/plain")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    self.rfile.readline()
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self):
        """Splits the request into (tenant or None, page path, query dict)."""
        url = urllib.parse.urlsplit(self.path)
        path, tenant = url.path, None
        m = TENANT_RX.match(path)
        if m:
            tenant, path = m.group(1), m.group(2)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        return tenant, path, query

    def do_GET(self):
        tenant, path, query = self.route()
        if path == "/attachment.php":
            self.attachment(query.get("id", ""))
        elif path == "/autoupdate/feed.json":
            self.feed()
        elif path.startswith("/autoupdate/"):
            self.installer(urllib.parse.unquote(path[len("/autoupdate/"):]))
        else:
            self.not_found()

    def do_POST(self):
        tenant, path, query = self.route()
        body = self.read_body()
        if path == "/cs.php":
            self.cs(body)
        elif path == "/ajax/k4/upload.ajax.php":
            self.upload(tenant, query, body)
        elif path == "/putback.php":
            self.putback(query.get("id", ""), body)
        else:
            self.not_found()

    def cs(self, body):
        form = {k: v[0] for k, v in urllib.parse.parse_qs(body.decode("utf-8")).items()}
        command = form.get("command")
        if command != "get-config":
            self.note("unknown command %r" % command)
            self.answer_json({"success": False, "message": "Unknown command"})
            return
        data = {}
        for key, value in (("wsPort", ARGS.ws_port), ("wssPort", ARGS.wss_port),
                           ("k2oWSPort", ARGS.k2o_ws_port), ("k2oWSSPort", ARGS.k2o_wss_port)):
            if value is not None:
                data[key] = value
        self.note("get-config %s" % json.dumps(data))
        self.answer_json({"success": True, "message": None, "data": data})

    def upload(self, tenant, query, body):
        fields, files = parse_multipart(self.headers.get("Content-Type"), body)
        if not files:
            self.note("no file part, fields %s" % json.dumps(fields))
            self.answer_json({"success": False, "message": "No file"})
            return
        _, filename, data = files[0]
        rel_folder = os.path.join("uploads", tenant or "_")
        folder = os.path.join(ARGS.data, rel_folder)
        with LOCK:
            os.makedirs(folder, exist_ok=True)
            stored = "%d-%s" % (next_number(folder), os.path.basename(filename) or "file")
            with open(os.path.join(folder, stored), "wb") as f:
                f.write(data)
        with open(os.path.join(folder, stored + ".fields.json"), "w") as f:
            json.dump({"query": query, "fields": fields}, f, indent=1)
        server_path = rel_folder + "/" + stored
        self.note("stored %s (%d bytes), query %s, fields %s"
                  % (server_path, len(data), json.dumps(query), json.dumps(fields)))
        self.answer_json({"success": True, "path": server_path,
                          "data": {"uploadId": fields.get("upload_id"), "size": len(data)}})

    def attachment(self, name):
        file = os.path.join(ARGS.data, "attachments", name)
        if not name or os.path.basename(name) != name or not os.path.isfile(file):
            message = "Attachment %s not found" % name
            self.note(message)
            self.answer(200, b"", "application/octet-stream",
                        [("pridarix-errormessage", json.dumps(message))])
            return
        with open(file, "rb") as f:
            data = f.read()
        putback = "http://127.0.0.1:%d/putback.php?id=%s" % (ARGS.port, urllib.parse.quote(name, safe=""))
        self.note("sent attachments/%s (%d bytes)" % (name, len(data)))
        self.answer(200, data, "application/octet-stream", [
            ("pridarix-version", "1.1"),
            ("PRIDARIX-name", name),
            ("PRIDARIX-ref", os.path.splitext(name)[0]),
            ("PRIDARIX-document", name),
            ("PRIDARIX-putbackurl", putback)])

    def putback(self, name, body):
        sent = {k: v for k, v in self.headers.items() if k.upper().startswith("PRIDARIX-")}
        _, files = parse_multipart(self.headers.get("Content-Type"), body)
        if not name or os.path.basename(name) != name or not files:
            self.note("no id or no file part, headers %s" % json.dumps(sent))
            self.answer(200, "no id or no file", "text/plain")
            return
        data = files[0][2]
        if ARGS.refuse_putback:
            self.note("refused %s (%d bytes), headers %s" % (name, len(data), json.dumps(sent)))
            self.answer(200, "refused", "text/plain")
            return
        folder = os.path.join(ARGS.data, "putback")
        with LOCK:
            os.makedirs(folder, exist_ok=True)
            stored = "%s.%d" % (name, next_number(folder, name + "."))
            with open(os.path.join(folder, stored), "wb") as f:
                f.write(data)
        self.note("stored putback/%s (%d bytes), headers %s" % (stored, len(data), json.dumps(sent)))
        self.answer(200, "stored %s (%d bytes) *SUCCESS*" % (name, len(data)), "text/plain")

    def feed(self):
        entries = []
        folder = os.path.join(ARGS.data, "autoupdate")
        for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
            if name.endswith(".msi") and "-" in name:
                entries.append({"fileName": name, "version": name[:-len(".msi")].rsplit("-", 1)[1]})
        self.note("feed %s" % json.dumps(entries))
        self.answer_json(entries)

    def installer(self, name):
        file = os.path.join(ARGS.data, "autoupdate", name)
        if not name or os.path.basename(name) != name or not os.path.isfile(file):
            self.not_found()
            return
        with open(file, "rb") as f:
            data = f.read()
        self.note("sent autoupdate/%s (%d bytes)" % (name, len(data)))
        self.answer(200, data, "application/octet-stream")


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="DMS web server stand-in for pridarix (127.0.0.1 only)")
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    parser.add_argument("--ws-port", type=int)
    parser.add_argument("--wss-port", type=int)
    parser.add_argument("--k2o-ws-port", type=int)
    parser.add_argument("--k2o-wss-port", type=int)
    parser.add_argument("--refuse-putback", action="store_true",
                        help="answer put-backs without *SUCCESS*")
    ARGS = parser.parse_args()
    for sub in ("attachments", "autoupdate", "uploads", "putback"):
        os.makedirs(os.path.join(ARGS.data, sub), exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print("DMS server stand-in on http://127.0.0.1:%d/ data %s" % (ARGS.port, os.path.abspath(ARGS.data)),
          flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
