# Stand-in for the licence server, which is not rebuilt: it answers every request, proxied or not,
# with "Unknown command", so it refuses every serial. Run: python3 license_server.py [PORT]
import http.server
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"Unknown command"
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
http.server.HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
