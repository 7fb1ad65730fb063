#!/usr/bin/env bash
# Starts the stand-in for the warehouse server (server.py) in the background, unless one already answers.
# On first use it makes a self-signed certificate for sklad.galdalix.example; it has Mono trust it in
# the machine store (which the tests see with their own home too). It adds
# "127.0.0.1 sklad.galdalix.example" to /etc/hosts: that line points the name at this machine.
set -euo pipefail
cd "$(dirname "$0")"
host=sklad.galdalix.example
mkdir -p generated
if [ ! -f generated/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout generated/key.pem -out generated/cert.pem 2>/dev/null
fi
# cert-sync makes Mono's machine store hold exactly the given bundle, so the system's roots go with the
# certificate. A first pass without it drops one of the same name that another checkout made, which the
# second pass would otherwise add and then remove.
bundle=/etc/ssl/certs/ca-certificates.crt
cert-sync --quiet $bundle
cat $bundle generated/cert.pem > generated/trust.pem
cert-sync --quiet generated/trust.pem
grep -q "[[:space:]]$host\([[:space:]]\|$\)" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
answers() { curl -sf --cacert generated/cert.pem -o /dev/null "https://$host/manifest.webmanifest"; }
if ! answers; then
  nohup python3 server.py > generated/server.log 2>&1 &
  for _ in $(seq 50); do answers && exit 0; sleep 0.2; done
  echo "the warehouse stand-in does not answer: see stubs/warehouse/generated/server.log" >&2; exit 1
fi
