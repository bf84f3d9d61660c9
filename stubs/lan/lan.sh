#!/bin/sh
# The project's own LAN, for sharing printers between PCs and the network scan: none of their
# broadcasts, sweeps or mDNS may leave this machine, so they run between network namespaces on a
# bridge of their own (fennera0) that reaches nothing else. Runs the command it is given while the
# LAN is up, then takes it down (run as root, with a display):
#   fennera-a  192.168.77.1 (and 203.0.113.1)  a copy of MelraTia.exe, the PC that shares
#   fennera-b  192.168.77.2                    a copy of MelraTia.exe, the other PC (slow names)
#   fennera-c  192.168.77.3 (and 203.0.113.5)  a raw printer: a listener on 9100
#   fennera-d  192.168.77.4                    a sheet printer: a listener on 631, named over mDNS
# Each copy runs on the runtime named MelraTia with a settings folder of its own, bound over
# /usr/share/FenneRa in a mount namespace of its own. The command sees FENNERA_LAN, the folder
# holding each host's files (a/, b/, c/; a copy's settings under X/share/PrintUtility).
# Usage: stubs/lan/lan.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
lan=/tmp/fennera-lan
exe="$here/../../src/bin/Debug/net48/MelraTia.exe"

down() {
  for pid in $(cat "$lan"/*/pid 2>/dev/null); do kill "$pid" 2>/dev/null || true; done
  for h in a b c d; do ip netns del fennera-$h 2>/dev/null || true; done
  ip link del fennera0 2>/dev/null || true
  rm -rf /etc/netns/fennera-b
}
down
rm -rf "$lan"
trap down EXIT

ip link add fennera0 type bridge mcast_snooping 0
ip link set fennera0 up
n=1
for h in a b c d; do
  ip netns add fennera-$h
  ip link add fennera-$h type veth peer name eth0 netns fennera-$h
  ip link set fennera-$h master fennera0 up
  ip -n fennera-$h addr add 192.168.77.$n/24 dev eth0
  ip -n fennera-$h link set eth0 up
  ip -n fennera-$h link set lo up
  mkdir -p "$lan/$h"
  n=$((n + 1))
done
ip -n fennera-a addr add 203.0.113.1/24 dev eth0
ip -n fennera-c addr add 203.0.113.5/24 dev eth0

# b asks a name server that no host holds (192.168.77.9), so a name that is not in /etc/hosts
# resolves slowly, as on a LAN whose PCs' names lead nowhere
mkdir -p /etc/netns/fennera-b
echo 'nameserver 192.168.77.9' > /etc/netns/fennera-b/resolv.conf

mkdir -p /usr/share/FenneRa
for h in a b; do
  mkdir -p "$lan/$h/share/PrintUtility"
  printf '{ "AutoStart": false, "AutoUpdate": false }\n' > "$lan/$h/share/PrintUtility/settings.json"
  cp "$exe" "$lan/$h/MelraTia.exe"
  ip netns exec fennera-$h unshare -m sh -c 'mount --bind "$0/share" /usr/share/FenneRa && cd "$0" && exec /usr/local/lib/fennera/MelraTia ./MelraTia.exe --portable' "$lan/$h" > "$lan/$h/out.txt" 2>&1 &
  echo $! > "$lan/$h/pid"
done
ip netns exec fennera-c socat -u TCP-LISTEN:9100,fork,reuseaddr OPEN:"$lan/c/9100.bin",creat,append &
echo $! > "$lan/c/pid"
ip netns exec fennera-d socat TCP-LISTEN:631,fork,reuseaddr /dev/null &
echo $! > "$lan/d/pid"
ip netns exec fennera-d python3 "$here/mdns.py" "Office Laser" 192.168.77.4 &
echo $! >> "$lan/d/pid"

for h in a b; do
  tries=0
  until ip netns exec fennera-$h curl -sf http://127.0.0.1:9164/ping >/dev/null; do
    tries=$((tries + 1)); [ $tries -lt 150 ] || { cat "$lan/$h/out.txt"; exit 1; }; sleep 0.2
  done
done
FENNERA_LAN=$lan "$@"
