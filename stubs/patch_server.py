#!/usr/bin/env python3
# Stand-in for the patch server (not the real one): serves a folder on 127.0.0.1
# in the form the updater reads. manifest.txt is built anew from the folder's files
# on each request; files/<md5> sends the file with that md5.
# Use: patch_server.py FOLDER PORT [--exe NAME] [--only-exist REL ...]
import argparse, hashlib, http.server, os

ap = argparse.ArgumentParser()
ap.add_argument("folder")
ap.add_argument("port", type=int)
ap.add_argument("--exe", help="game exe named in the manifest's X line")
ap.add_argument("--only-exist", nargs="*", default=[], help="paths listed as N (must only exist)")
args = ap.parse_args()


def scan():
    files = {}
    for root, _, names in os.walk(args.folder):
        for name in sorted(names):
            full = os.path.join(root, name)
            with open(full, "rb") as f:
                files[os.path.relpath(full, args.folder).replace(os.sep, "/")] = (hashlib.md5(f.read()).hexdigest(), full)
    return files


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        files = scan()
        if path == "/manifest.txt":
            lines = ["UY2PATCH 1"] + (["X\t" + args.exe] if args.exe else [])
            for rel, (md5, full) in sorted(files.items()):
                kind = "N" if rel in args.only_exist else "F"
                lines.append("%s\t%s\t%d\t%s" % (kind, md5, os.path.getsize(full), rel))
            return self.send(("\r\n".join(lines) + "\r\n").encode("utf-8"))
        for md5, full in files.values():
            if path == "/files/" + md5:
                with open(full, "rb") as f:
                    return self.send(f.read())
        self.send_error(404)

    def send(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
