"""Stand-in for the store at https://store.example/checkout/, which can't be had here. It is a
licence server's stand-in, so it always refuses: activate.php answers 400 when the JSON body lacks
email or code, else 200 with {"valid": false}; download.php answers 403, since nothing is handed
out without a confirmed purchase; other paths 404. Prints one line per request: the path and the
names of the fields it got.
Usage: python3 server.py CERT KEY"""
import json
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Store(BaseHTTPRequestHandler):
    # HTTP/1.1 answers a client's Expect: 100-continue before it sends the body.
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        if path == "/checkout/activate.php":
            try:
                fields = json.loads(body)
            except ValueError:
                fields = None
            fields = fields if isinstance(fields, dict) else {}
            self.note(path, fields)
            if fields.get("email") and fields.get("code"):
                self.answer(200, {"valid": False})
            else:
                self.answer(400, {"error": "email and code are required"})
        elif path == "/checkout/download.php":
            self.note(path, parse_qs(body))
            self.answer(403, {"error": "purchase not confirmed"})
        else:
            self.note(path, {})
            self.answer(404, {"error": "not found"})

    do_GET = do_POST

    def note(self, path, fields):
        print(self.command, path, " ".join(sorted(fields)) or "-", flush=True)

    def answer(self, status, document):
        data = json.dumps(document).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", 443), Store)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
