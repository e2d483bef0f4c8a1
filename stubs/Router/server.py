#!/usr/bin/env python3
# Stand-in for the router's UPnP Internet Gateway Device, which can't be had here: answers SSDP
# discovery (M-SEARCH on 239.255.255.250:1900), serves a device description with one
# WANIPConnection service, and keeps the port mappings it is given (GetExternalIPAddress,
# AddPortMapping, GetGenericPortMappingEntry, GetSpecificPortMappingEntry, DeletePortMapping).
# It changes no firewall or network setting. Usage: server.py HTTP_PORT [EXTERNAL_IP]
import re
import socket
import struct
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"
DEVICE = "urn:schemas-upnp-org:device:InternetGatewayDevice:1"
UUID = "uuid:5c7a1e2e-0000-4000-8000-0000000018a2"
HTTP_PORT = int(sys.argv[1])
EXTERNAL_IP = sys.argv[2] if len(sys.argv) > 2 else "203.0.113.10"

DESCRIPTION = f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0">
<specVersion><major>1</major><minor>0</minor></specVersion>
<device><deviceType>{DEVICE}</deviceType><friendlyName>Router stand-in</friendlyName>
<manufacturer>stubs/Router</manufacturer><modelName>IGD stand-in</modelName><UDN>{UUID}</UDN>
<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><UDN>{UUID}-wan</UDN>
<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><UDN>{UUID}-conn</UDN>
<serviceList><service><serviceType>{SERVICE}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
<controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>
</device></deviceList></device></deviceList></device></root>
"""

mappings = []  # dicts with the AddPortMapping arguments, in the order they were added
lock = threading.Lock()


class UpnpError(Exception):
    def __init__(self, code, text):
        self.code, self.text = code, text


FIELDS = ("NewRemoteHost", "NewExternalPort", "NewProtocol", "NewInternalPort", "NewInternalClient",
          "NewEnabled", "NewPortMappingDescription", "NewLeaseDuration")


def entry_arguments(m):
    return {k: m.get(k, "") for k in FIELDS}


def find(args):
    key = (args.get("NewExternalPort"), args.get("NewProtocol", "").upper())
    return next((m for m in mappings if (m["NewExternalPort"], m["NewProtocol"]) == key), None)


def run_action(action, args):
    with lock:
        if action == "GetExternalIPAddress":
            return {"NewExternalIPAddress": EXTERNAL_IP}
        if action == "AddPortMapping":
            args["NewProtocol"] = args.get("NewProtocol", "").upper()
            if args["NewProtocol"] not in ("TCP", "UDP") or not args.get("NewExternalPort", "").isdigit():
                raise UpnpError(402, "Invalid Args")
            existing = find(args)
            if existing and existing["NewInternalClient"] != args.get("NewInternalClient"):
                raise UpnpError(718, "ConflictInMappingEntry")
            if existing:
                mappings.remove(existing)
            args = entry_arguments(args)
            mappings.append(args)
            print("mapped %s %s -> %s:%s (%s)" % (args["NewProtocol"], args["NewExternalPort"],
                  args["NewInternalClient"], args["NewInternalPort"], args["NewPortMappingDescription"]), flush=True)
            return {}
        if action == "GetGenericPortMappingEntry":
            index = int(args.get("NewPortMappingIndex", "-1"))
            if not 0 <= index < len(mappings):
                raise UpnpError(713, "SpecifiedArrayIndexInvalid")
            return entry_arguments(mappings[index])
        if action == "GetSpecificPortMappingEntry":
            m = find(args)
            if not m:
                raise UpnpError(714, "NoSuchEntryInArray")
            return {k: v for k, v in entry_arguments(m).items() if k not in ("NewRemoteHost", "NewExternalPort", "NewProtocol")}
        if action == "DeletePortMapping":
            m = find(args)
            if not m:
                raise UpnpError(714, "NoSuchEntryInArray")
            mappings.remove(m)
            print("removed %s %s" % (m["NewProtocol"], m["NewExternalPort"]), flush=True)
            return {}
        raise UpnpError(401, "Invalid Action")


def envelope(inner):
    return ('<?xml version="1.0"?>\n<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" '
            's:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>%s</s:Body></s:Envelope>' % inner)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, content_type="text/xml; charset=\"utf-8\""):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/rootDesc.xml":
            self.reply(200, DESCRIPTION)
        else:
            self.reply(404, "")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8", "replace")
        action = (self.headers.get("SOAPAction") or "").strip('"').split("#")[-1]
        inner = re.search(r"<(?:\w+:)?%s\b[^>]*>(.*)</(?:\w+:)?%s>" % (action, action), body, re.S)
        args = dict(re.findall(r"<(?:\w+:)?(\w+)[^>]*>([^<]*)</", inner.group(1))) if inner else {}
        try:
            out = run_action(action, args)
            values = "".join("<%s>%s</%s>" % (k, escape(str(v)), k) for k, v in out.items())
            self.reply(200, envelope('<u:%sResponse xmlns:u="%s">%s</u:%sResponse>' % (action, SERVICE, values, action)))
        except UpnpError as e:
            self.reply(500, envelope(
                '<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>'
                '<UPnPError xmlns="urn:schemas-upnp-org:control-1-0"><errorCode>%d</errorCode>'
                '<errorDescription>%s</errorDescription></UPnPError></detail></s:Fault>' % (e.code, e.text)))

    def log_message(self, *args):
        pass


def ssdp():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("", 1900))
    for address in ("0.0.0.0", "127.0.0.1"):
        try:
            sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP,
                            struct.pack("4s4s", socket.inet_aton("239.255.255.250"), socket.inet_aton(address)))
        except OSError:
            pass
    while True:
        data, sender = sock.recvfrom(2048)
        text = data.decode("utf-8", "replace")
        if not text.startswith("M-SEARCH"):
            continue
        st = (re.search(r"^ST:\s*(.+?)\s*$", text, re.M | re.I) or [None, "ssdp:all"])[1]
        if st not in ("ssdp:all", "upnp:rootdevice", DEVICE, SERVICE):
            continue
        # The description is served on the address the search was sent from, as a router on that
        # network would be reached.
        local = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        local.connect(sender)
        host = local.getsockname()[0]
        local.close()
        # A search for all answers once for each type this device has, as a real device does.
        for answer in ((DEVICE, SERVICE) if st == "ssdp:all" else (st,)):
            reply = ("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nST: %s\r\nUSN: %s::%s\r\n"
                     "LOCATION: http://%s:%d/rootDesc.xml\r\nSERVER: Linux UPnP/1.1 stubs-Router/1.0\r\n\r\n"
                     % (answer, UUID, answer, host, HTTP_PORT))
            sock.sendto(reply.encode(), sender)
        print("answered M-SEARCH from %s:%d for %s" % (sender[0], sender[1], st), flush=True)


if __name__ == "__main__":
    threading.Thread(target=ssdp, daemon=True).start()
    ThreadingHTTPServer(("", HTTP_PORT), Handler).serve_forever()
