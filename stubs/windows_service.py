#!/usr/bin/env python3
"""Stand-in for the SSO Agent Windows service's REST endpoint, which these machines lack.

Listens on localhost at the WINDOWS_SERVICE_PORT that App.config names (or the config file
given as the first argument) and answers each POSTed {"MethodName": ..., "MethodInput": ...}
with JSON made from it: Result, Message and MethodOutput holding what was asked
(status 400 for a body that is no such call).
"""
import json
import os
import sys
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, HTTPServer


def service_port(config_file):
    for setting in ElementTree.parse(config_file).getroot().iter("add"):
        if setting.get("key") == "WINDOWS_SERVICE_PORT":
            return int(setting.get("value"))
    raise SystemExit("WINDOWS_SERVICE_PORT is not in " + config_file)


class ServiceHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        status = 200
        try:
            call = json.loads(body.decode("utf-8"))
            reply = {"Result": True,
                     "Message": "%s done." % call["MethodName"],
                     "MethodOutput": {"MethodName": call["MethodName"], "MethodInput": call.get("MethodInput")}}
        except (ValueError, KeyError, TypeError) as error:
            status = 400
            reply = {"Result": False, "Message": "Bad call: %s" % error, "MethodOutput": None}
        data = json.dumps(reply).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    default_config = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "App.config")
    port = service_port(sys.argv[1] if len(sys.argv) > 1 else default_config)
    server = HTTPServer(("localhost", port), ServiceHandler)
    print("windows service stand-in port:%d" % port, flush=True)
    server.serve_forever()
