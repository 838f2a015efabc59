#!/usr/bin/env python3
# Stand-in for a UPnP Internet gateway (a router: a device, not in the tree), for RenvoTix's
# upnpClient: answers the unicast SSDP M-SEARCH on udp <addr>:1900 with the LOCATION of its
# description, serves that description (one WANIPConnection:1 service) and keeps the port
# mappings that the SOAP AddPortMapping / DeletePortMapping calls make (Fault 714 for a mapping
# that is not there). Usage: upnp_standin.py [addr] [http port]   (defaults 127.0.0.1 15000)
import re, socket, sys, threading
from http.server import BaseHTTPRequestHandler, HTTPServer

ADDR = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
HPORT = int(sys.argv[2]) if len(sys.argv) > 2 else 15000
ST = "urn:schemas-upnp-org:service:WANIPConnection:1"
mappings = {}   # (external port, protocol) -> internal client

DESC = ("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>"
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><serviceList><service>"
        "<serviceType>" + ST + "</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>"
        "<controlURL>/ctl/IPConn</controlURL><SCPDURL>/scpd.xml</SCPDURL></service></serviceList></device></root>")

def envelope(body):
    return ("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + body + "</s:Body></s:Envelope>")

def tag(xml, name):
    m = re.search("<" + name + ">([^<]*)</" + name + ">", xml)
    return m.group(1) if m else ""

class Http(BaseHTTPRequestHandler):
    def reply(self, code, text):
        b = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/xml; charset=\"utf-8\"")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        self.reply(200, DESC) if self.path == "/desc.xml" else self.reply(404, "")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        action = self.headers.get("SOAPAction", "").strip('"').split("#")[-1]
        key = (tag(body, "NewExternalPort"), tag(body, "NewProtocol"))
        if action == "AddPortMapping":
            mappings[key] = tag(body, "NewInternalClient")
            self.reply(200, envelope("<u:AddPortMappingResponse xmlns:u=\"" + ST + "\"/>"))
        elif action == "DeletePortMapping" and key in mappings:
            del mappings[key]
            self.reply(200, envelope("<u:DeletePortMappingResponse xmlns:u=\"" + ST + "\"/>"))
        else:
            code = "714" if action == "DeletePortMapping" else "401"
            self.reply(500, envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
                                     "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + code + "</errorCode>"
                                     "<errorDescription>" + ("NoSuchEntryInArray" if code == "714" else "Invalid Action")
                                     + "</errorDescription></UPnPError></detail></s:Fault>"))
        print(action, key, "mappings:", sorted(mappings), flush=True)

def ssdp():
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind((ADDR, 1900))
    while True:
        data, peer = s.recvfrom(2048)
        if data.startswith(b"M-SEARCH"):
            s.sendto(("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: upnp:rootdevice\r\nUSN: uuid:standin::upnp:rootdevice\r\n"
                      "LOCATION: http://" + ADDR + ":" + str(HPORT) + "/desc.xml\r\n\r\n").encode(), peer)

threading.Thread(target=ssdp, daemon=True).start()
srv = HTTPServer((ADDR, HPORT), Http)
print("upnp stand-in on " + ADDR + ":1900, http " + str(HPORT), flush=True)
srv.serve_forever()
