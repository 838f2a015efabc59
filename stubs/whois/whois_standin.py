#!/usr/bin/env python3
# Stand-in for the whois servers (port 43) that 007 RalleNex queries: a plain whois server on a
# loopback port, answering from a data file of RPSL-like records separated by blank lines.
# A query that is an IPv4 address or range gets the records whose inetnum/NetRange holds it;
# any other query gets the records with an equal domain/handle/netname field.
# Usage: whois_standin.py PORT DATAFILE
import ipaddress, socketserver, sys

def load(path):
    recs, cur = [], []
    for line in open(path, encoding="utf-8"):
        line = line.rstrip("\r\n")
        if line.startswith("#"):
            continue
        if line.strip() == "":
            if cur: recs.append(cur); cur = []
        else:
            cur.append(line)
    if cur: recs.append(cur)
    return recs

def fields(rec):
    out = {}
    for line in rec:
        if ":" in line:
            k, v = line.split(":", 1)
            out.setdefault(k.strip().lower(), v.strip())
    return out

def ip_range(text):
    a, _, b = text.partition("-")
    try:
        return int(ipaddress.IPv4Address(a.strip())), int(ipaddress.IPv4Address((b or a).strip()))
    except ValueError:
        return None

def answer(recs, query):
    q = query.strip()
    rng = ip_range(q)
    hits = []
    for rec in recs:
        f = fields(rec)
        if rng:
            r = ip_range(f.get("inetnum") or f.get("netrange") or "")
            if r and r[0] <= rng[0] and rng[1] <= r[1]:
                hits.append(rec)
        elif q.lower() in (f.get("domain", "").lower(), f.get("nic-hdl", "").lower(), f.get("netname", "").lower()):
            hits.append(rec)
    if not hits:
        return "%% No entries found for \"%s\"\r\n" % q
    return "\r\n".join("\r\n".join(r) + "\r\n" for r in hits)

class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        query = self.rfile.readline().decode("ascii", "replace")
        self.wfile.write(answer(load(self.server.data), query).encode("utf-8"))

if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    srv = socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    srv.data = sys.argv[2]
    print("whois stand-in on 127.0.0.1:%s" % sys.argv[1], flush=True)
    srv.serve_forever()
