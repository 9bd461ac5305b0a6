#!/usr/bin/env python3
"""Stand-in for the launcher's master server and its mirror (standard library only).

Usage: master_server.py PORT CONTENT_FOLDER

Serves CONTENT_FOLDER on 127.0.0.1:PORT. A file that the folder holds is served as it is;
otherwise the answer is computed:
  files.txt            "<md5> <path>" for each file under module/, paths with backslashes
  mirrors.txt          this server's own address + "module/"
  X.gz                 the gzip of X
  wse2/<version>.zip   the zip of the folder wse2/<version>/
"""
import gzip, hashlib, io, os, sys, urllib.parse, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def content(root, name, address):
    path = os.path.normpath(os.path.join(root, name))
    if not path.startswith(os.path.normpath(root) + os.sep):
        return None
    if os.path.isfile(path):
        with open(path, "rb") as f:
            return f.read()
    if name == "files.txt":
        module = os.path.join(root, "module")
        lines = []
        for folder, _, files in sorted(os.walk(module)):
            for file in sorted(files):
                full = os.path.join(folder, file)
                with open(full, "rb") as f:
                    md5 = hashlib.md5(f.read()).hexdigest()
                lines.append(md5 + " " + os.path.relpath(full, module).replace(os.sep, "\\"))
        return "".join(line + "\n" for line in lines).encode()
    if name == "mirrors.txt":
        return (address + "module/\n").encode()
    if name.endswith(".gz"):
        data = content(root, name[:-3], address)
        return None if data is None else gzip.compress(data)
    source = path[:-4]
    if name.startswith("wse2/") and name.endswith(".zip") and os.path.isdir(source):
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
            for folder, _, files in os.walk(source):
                if folder != source:
                    archive.write(folder, os.path.relpath(folder, source))
                for file in files:
                    full = os.path.join(folder, file)
                    archive.write(full, os.path.relpath(full, source))
        return buffer.getvalue()
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        name = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        address = "http://%s:%d/" % self.server.server_address[:2]
        data = content(self.server.root, name, address)
        if data is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.root = os.path.abspath(sys.argv[2])
    print("serving %s on http://127.0.0.1:%d/" % (server.root, server.server_address[1]), flush=True)
    server.serve_forever()
