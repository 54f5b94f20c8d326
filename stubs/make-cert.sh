#!/usr/bin/env bash
# Stand-in for Google's servers: makes the TLS certificate of the stand-in's MCS port for
# localhost into stubs/cert/ (untracked), as PKCS#12 with the old ciphers that Mono reads, and adds
# it to this machine's trusted certificates. Needs root. Each certificate gets a subject of its own:
# Mono finds a trusted certificate by its subject, and a machine may hold others for localhost.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/cert"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/OU=stand-in $(openssl rand -hex 8)" \
    -addext subjectAltName=DNS:localhost -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
  openssl pkcs12 -export -in "$dir/localhost.crt" -inkey "$dir/localhost.key" -out "$dir/localhost.pfx" \
    -passout pass:localhost -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/stand-in-localhost.crt
update-ca-certificates >/dev/null
echo "Trusted $dir/localhost.crt"
