#!/usr/bin/env python3
"""Stand-in for the mod portal's update check (POST /check_update_mods), for trying the game's
mod update check on this machine. It answers from a JSON file of latest versions:

    {"<postId>": {"newVersion": "1.3.0", "updateInfo": "What changed"}, ...}

Usage: python3 stubs/update_portal.py [--port 8765] [--latest stubs/latest_versions.json]
Request body: {"filter": "release"|"all", "mods": {"<postId>": "<installed version>", ...}}.
The answer echoes the filter and lists the posted ids the file knows; "release" skips
pre-release versions (those with a "-").
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--latest", default="stubs/latest_versions.json")
    args = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            try:
                request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
                with open(args.latest, encoding="utf-8") as f:
                    latest = json.load(f)
                mods = {key: latest[key] for key in request["mods"] if key in latest
                        and (request["filter"] == "all" or "-" not in latest[key]["newVersion"])}
                body, status = json.dumps({"filter": request["filter"], "mods": mods}).encode(), 200
            except (ValueError, KeyError, TypeError, OSError) as error:
                body, status = json.dumps({"error": str(error)}).encode(), 400
            self.send_response(status if self.path == "/check_update_mods" else 404)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"update portal stub on http://127.0.0.1:{server.server_port}/check_update_mods", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
