# Stand-in for the game's map editor, which the launcher starts with --no-browser: it serves a small
# page on 127.0.0.1, prints the line with its address that the launcher reads, and serves until killed.
import argparse, http.server

options = argparse.ArgumentParser()
options.add_argument("--port", type=int, default=0)
options.add_argument("--no-browser", action="store_true")
options = options.parse_args()


class Page(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"<!doctype html><title>Map Editor</title><h1>Laser League Map Editor (stand-in)</h1>"
        self.send_response(200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", options.port), Page)
print("Laser League Map Editor: http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
