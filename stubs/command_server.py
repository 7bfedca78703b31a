#!/usr/bin/env python3
"""Plain stand-in for the host that tcpCommandPanel commands; the real host can't be had here.

Listens on 127.0.0.1 at the port given as its one argument (default 5025), prints each line
it receives and answers it with "OK <line>", until it is stopped.
"""
import socketserver
import sys


class LineHandler(socketserver.StreamRequestHandler):
    def handle(self):
        for raw in self.rfile:
            line = raw.decode("ascii", "replace").rstrip("\r\n")
            print(line, flush=True)
            self.wfile.write(("OK " + line + "\r\n").encode("ascii", "replace"))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5025
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", port), LineHandler) as server:
        print("command_server listening on 127.0.0.1:%d" % port, flush=True)
        server.serve_forever()
