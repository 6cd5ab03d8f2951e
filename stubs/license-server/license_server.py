#!/usr/bin/env python3
"""Stand-in for the CALSAVO license server, for tries and tests on this machine.

It answers POST /api/v1/activate, /api/v1/refresh and /api/v1/deactivate the way the
real server answers a request it refuses: an HTTP error status with the JSON body
{"error": "<code>", "message": "<text>"} that LicenseService.PostAsync reads
(CALSAVO.Licensing/src/TokenResponse.cs, ErrorResponse). It holds no license keys
and no signing key, so every key is unknown to it and it NEVER issues a token.

Start:  python3 stubs/license-server/license_server.py [--port 5089]
Use:    CALSAVO_LICENSE_SERVER=http://127.0.0.1:5089 calsavo license activate <key>
It listens on 127.0.0.1 only.
"""
import argparse
import json
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# LicenseKey.Normalize: CALSAVO-XXXXX-XXXXX-XXXXX-XXXXX without I, O, 0 and 1
KEY_FORMAT = re.compile(r"^CALSAVO(-[A-HJ-NP-Z2-9]{5}){4}$")
ROUTES = ("activate", "refresh", "deactivate")


def refusal(route, body):
    """(status, error code, message) for one request; there is no answer that succeeds."""
    if route not in ROUTES:
        return 404, "not_found", f"Unknown license route '{route}'."
    key = body.get("key") if isinstance(body, dict) else None
    machine = body.get("machineId") if isinstance(body, dict) else None
    if not key or not machine:
        return 400, "bad_request", "The request needs a license key and a machine id."
    if not KEY_FORMAT.match(key):
        return 400, "invalid_key", "This is not a CALSAVO license key."
    if route == "deactivate":
        return 404, "not_activated", "This key is not activated on this computer."
    return 403, "invalid_key", "This license key is not known to the license server."


class Handler(BaseHTTPRequestHandler):
    def _answer(self, status, code, message):
        data = json.dumps({"error": code, "message": message}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _read_body(self):
        # HttpClient's JSON content is sent chunked, without Content-Length
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return raw
                raw += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def do_POST(self):
        raw = self._read_body()
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            body = None
        path = self.path.split("?")[0]
        route = path[len("/api/v1/"):] if path.startswith("/api/v1/") else path
        self._answer(*refusal(route, body))

    def do_GET(self):
        self._answer(405, "bad_request", "Use POST.")


def main():
    parser = argparse.ArgumentParser(description="CALSAVO license server stand-in (refuses every request)")
    parser.add_argument("--port", type=int, default=5089)
    port = parser.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"license server stand-in on http://127.0.0.1:{server.server_port} (refuses every request)", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
