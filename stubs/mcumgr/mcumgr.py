#!/usr/bin/env python3
"""Replacement for mcumgr.exe (the Apache Mynewt / Zephyr command-line tool), which no registry here serves.

Written from TcpUpdate's calls only, it speaks the small datagram protocol of stubs/meter/meter.py, not SMP:

    mcumgr [-t SECONDS] --conntype udp --connstring=ADDRESS:PORT image list | image upload FILE | image confirm HASH | reset

It sends the command to ADDRESS:PORT over UDP, waits at most -t seconds for each answer, prints what the device
answers and exits 0 on success, 1 when the device refuses, 2 when it does not answer, 3 when FILE cannot be read.
The tests put it at Ressourcen/mcumgr/mcumgr.exe under their working directory, where TcpUpdate starts it.
"""
import argparse
import base64
import json
import socket
import sys

CHUNK = 1024


def request(sock, message, timeout):
    sock.settimeout(timeout)
    sock.send(json.dumps(message).encode())
    reply = json.loads(sock.recv(65535))
    print(json.dumps(reply))
    if reply.get("rc") != 0:
        print("Error: %d" % reply.get("rc"), file=sys.stderr)
        sys.exit(1)
    return reply


def main():
    parser = argparse.ArgumentParser(prog="mcumgr")
    parser.add_argument("-t", type=float, default=10)
    parser.add_argument("--conntype", choices=["udp"], required=True)
    parser.add_argument("--connstring", required=True)
    parser.add_argument("command", nargs="+")
    args = parser.parse_args()

    host, port = args.connstring.rsplit(":", 1)
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.connect((host, int(port)))
    command = args.command
    try:
        if command == ["image", "list"]:
            request(sock, {"op": "list"}, args.t)
        elif command[:2] == ["image", "upload"] and len(command) == 3:
            try:
                with open(command[2], "rb") as image:
                    data = image.read()
            except OSError as error:
                print("Error: %s" % error, file=sys.stderr)
                sys.exit(3)
            for off in range(0, len(data), CHUNK):
                request(sock, {"op": "upload", "off": off, "len": len(data),
                               "data": base64.b64encode(data[off:off + CHUNK]).decode()}, args.t)
            print("Done")
        elif command[:2] == ["image", "confirm"] and len(command) == 3:
            request(sock, {"op": "confirm", "hash": command[2]}, args.t)
        elif command == ["reset"]:
            request(sock, {"op": "reset"}, args.t)
        else:
            parser.error("unknown command: " + " ".join(command))
    except (socket.timeout, ConnectionError) as error:
        print("Error: no answer from %s (%s)" % (args.connstring, error), file=sys.stderr)
        sys.exit(2)


if __name__ == "__main__":
    main()
