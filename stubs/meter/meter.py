#!/usr/bin/env python3
"""Stand-in for EMU Prof2 TCP/IP energy meters: a device that is not here, played on loopback addresses.

    python3 stubs/meter/meter.py ADDRESS,HARDWARE_INDEX,FIRMWARE,PASSWORD,UPDATE [...]

One argument a meter: a loopback address 127.0.0.N, its hardware index, its firmware version, its password
("-" for none) and whether updating is switched on ("on" or "off"). Each meter answers
- HTTP on ADDRESS:80 (as Utilities/TcpIpMeter.cs defines it): GET / is its page; GET /info.xml its information
  as XML, or 401 when it has a password that the request's HTTP Basic authorization (user admin) does not carry;
- UDP on ADDRESS:1337, the update side spoken by stubs/mcumgr/mcumgr.py: one JSON object a datagram, answered
  with {"rc": 0, ...} on success. "list" names the running image (version, SHA-256), "upload" takes the image in
  pieces (refused while updating is off), "confirm" accepts only the SHA-256 of the uploaded image, "reset" then
  runs the confirmed image, whose first line is its version.
Prints "ready" once every meter listens, then runs until it is killed.
"""
import base64
import hashlib
import http.server
import json
import socket
import sys
import threading

USER = "admin"


class Meter:
    def __init__(self, spec):
        self.address, self.hardware_index, version, password, update = spec.split(",")
        self.password = None if password == "-" else password
        self.update_active = update == "on"
        self.image = (version + "\n").encode()
        self.upload = b""
        self.confirmed = None
        self.lock = threading.Lock()

    @property
    def version(self):
        return self.image.split(b"\n", 1)[0].decode()

    def info_xml(self):
        with self.lock:
            return ("<meter><firmwareVersion>%s</firmwareVersion><hardwareIndex>%s</hardwareIndex>"
                    "<updateActive>%s</updateActive><passwordProtected>%s</passwordProtected></meter>"
                    % (self.version, self.hardware_index, str(self.update_active).lower(),
                       str(self.password is not None).lower()))

    def authorized(self, header):
        if self.password is None:
            return True
        expected = base64.b64encode(("%s:%s" % (USER, self.password)).encode()).decode()
        return header == "Basic " + expected

    def handle_smp(self, request):
        with self.lock:
            op = request.get("op")
            if op == "list":
                images = [{"slot": 0, "version": self.version, "hash": hashlib.sha256(self.image).hexdigest(), "active": True}]
                if self.upload:
                    images.append({"slot": 1, "version": self.upload.split(b"\n", 1)[0].decode("ascii", "replace"),
                                   "hash": hashlib.sha256(self.upload).hexdigest(), "confirmed": self.confirmed is not None})
                return {"rc": 0, "images": images}
            if op == "upload":
                if not self.update_active:
                    return {"rc": 8}
                if request["off"] == 0:
                    self.upload, self.confirmed = b"", None
                if request["off"] != len(self.upload):
                    return {"rc": 3, "off": len(self.upload)}
                self.upload += base64.b64decode(request["data"])
                return {"rc": 0, "off": len(self.upload)}
            if op == "confirm":
                if not self.upload or hashlib.sha256(self.upload).hexdigest() != request.get("hash", "").lower():
                    return {"rc": 3}
                self.confirmed = self.upload
                return {"rc": 0}
            if op == "reset":
                if self.confirmed is not None:
                    self.image, self.upload, self.confirmed = self.confirmed, b"", None
                return {"rc": 0}
            return {"rc": 2}


class HttpHandler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        meter = self.server.meter
        if self.path == "/":
            self.answer(200, "text/html", "<html><body>EMU Prof2 TCP/IP %s</body></html>" % meter.address)
        elif self.path == "/info.xml":
            if meter.authorized(self.headers.get("Authorization")):
                self.answer(200, "application/xml", meter.info_xml())
            else:
                self.answer(401, "text/plain", "password required", {"WWW-Authenticate": 'Basic realm="Prof2"'})
        else:
            self.answer(404, "text/plain", "not found")

    def answer(self, status, content_type, text, headers={}):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def serve_udp(meter, sock):
    while True:
        data, peer = sock.recvfrom(65535)
        try:
            reply = meter.handle_smp(json.loads(data))
        except (ValueError, KeyError, TypeError):
            reply = {"rc": 3}
        sock.sendto(json.dumps(reply).encode(), peer)


def main():
    for spec in sys.argv[1:]:
        meter = Meter(spec)
        server = http.server.ThreadingHTTPServer((meter.address, 80), HttpHandler)
        server.meter = meter
        threading.Thread(target=server.serve_forever, daemon=True).start()
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        sock.bind((meter.address, 1337))
        threading.Thread(target=serve_udp, args=(meter, sock), daemon=True).start()
    print("ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
