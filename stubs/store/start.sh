#!/usr/bin/env bash
# Brings up the stand-in store (server.py) for store.example on 127.0.0.1:443. Once a machine, it
# makes a certificate authority and a store.example certificate, kept outside the checkout so that
# every clone shares them. Each time it has Mono trust the authority and makes sure /etc/hosts sends
# store.example to this machine (the code keeps its address). It starts the server in the background
# unless one already answers, and then prints the new server's process id on stdout, so the caller
# can stop what it started.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
tls=${XDG_DATA_HOME:-$HOME/.local/share}/hush-store-stand-in
if [ ! -f "$tls/store.crt" ]; then
  mkdir -p "$tls"
  # cert-sync names Mono's trusted files by subject hash, so a fresh authority needs a subject of
  # its own, or removing an earlier one removes it too.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=HUSH store stand-in CA $(openssl rand -hex 4)" \
    -keyout "$tls/ca.key" -out "$tls/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=store.example" -keyout "$tls/store.key" -out "$tls/store.csr" 2>/dev/null
  openssl x509 -req -in "$tls/store.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial -days 825 \
    -extfile <(echo "subjectAltName=DNS:store.example") -out "$tls/store.crt" 2>/dev/null
fi
cert-sync --quiet --user "$tls/ca.crt" >&2
grep -q '[[:space:]]store\.example\b' /etc/hosts || echo "127.0.0.1 store.example" >> /etc/hosts
answers() { curl -s -o /dev/null --cacert "$tls/ca.crt" https://store.example/; }
answers && exit 0
python3 "$here/server.py" "$tls/store.crt" "$tls/store.key" > "$tls/server.log" 2>&1 &
pid=$!
for _ in $(seq 50); do answers && echo "$pid" && exit 0; sleep 0.1; done
echo "The stand-in store did not start; see $tls/server.log" >&2
exit 1
