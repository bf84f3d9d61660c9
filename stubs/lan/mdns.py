#!/usr/bin/env python3
"""Stand-in for a network printer that announces itself over mDNS (UDP 5353): answers a question
for _ipp._tcp.local with a PTR naming the printer and an SRV for its IPP port, both written with
DNS name compression, to whoever asked. Usage: mdns.py NAME ADDRESS (run by stubs/lan/lan.sh)."""
import socket, struct, sys

name, address = sys.argv[1], sys.argv[2]


def labels(dotted):
    return b"".join(bytes([len(p)]) + p.encode() for p in dotted.split(".")) + b"\0"


def questions(packet):
    """The names asked about, read label by label (questions carry no compression here)."""
    count, i, names = struct.unpack(">H", packet[4:6])[0], 12, []
    for _ in range(count):
        parts = []
        while packet[i]:
            parts.append(packet[i + 1:i + 1 + packet[i]].decode(errors="replace"))
            i += 1 + packet[i]
        names.append(".".join(parts).lower())
        i += 5
    return names


service = labels("_ipp._tcp.local")
# PTR: _ipp._tcp.local -> NAME + a pointer back to the service name at offset 12.
ptr_data = bytes([len(name)]) + name.encode() + b"\xc0\x0c"
ptr = service + struct.pack(">HHIH", 12, 1, 120, len(ptr_data)) + ptr_data
# SRV: its owner is a pointer to the instance name inside the PTR's data.
instance_at = 12 + len(service) + 10
srv_data = struct.pack(">HHH", 0, 0, 631) + labels("printer.local")
srv = struct.pack(">H", 0xC000 | instance_at) + struct.pack(">HHIH", 33, 0x8001, 120, len(srv_data)) + srv_data

s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
s.bind(("0.0.0.0", 5353))
s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("224.0.0.251") + socket.inet_aton(address))
while True:
    packet, sender = s.recvfrom(9000)
    try:
        if packet[2] & 0x80 or "_ipp._tcp.local" not in questions(packet):
            continue
    except (IndexError, struct.error):
        continue
    s.sendto(packet[:2] + struct.pack(">HHHHH", 0x8400, 0, 2, 0, 0) + ptr + srv, sender)
