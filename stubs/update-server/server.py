#!/usr/bin/env python3
"""Stand-in for the program's update server, which cannot be had here.

Started by hand with the version it offers, its release notes and the package file:

    python3 stubs/update-server/server.py --version 2.0.0 --notes "Co je nového" --package setup.exe

It listens on 127.0.0.1 (port 8765 unless --port says otherwise). GET /sw/quicklaunch/update.php
answers the manifest {"version", "releaseNotes", "downloadUrl"} built from those, with downloadUrl
pointing back at this server, and GET /download/<the package's file name> answers the package's bytes.
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--version", required=True)
    parser.add_argument("--notes", default="")
    parser.add_argument("--package", required=True)
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    name = os.path.basename(args.package)
    base = f"http://127.0.0.1:{args.port}"

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/sw/quicklaunch/update.php":
                manifest = {"version": args.version, "releaseNotes": args.notes,
                            "downloadUrl": f"{base}/download/{name}"}
                self.answer(json.dumps(manifest).encode("utf-8"), "application/json; charset=utf-8")
            elif self.path == f"/download/{name}":
                with open(args.package, "rb") as package:
                    self.answer(package.read(), "application/octet-stream")
            else:
                self.send_error(404)

        def answer(self, body, content_type):
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    print(f"update server on {base}/sw/quicklaunch/update.php", flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
