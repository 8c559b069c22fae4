#!/usr/bin/env bash
# Stand-in helper for a real site's certificate: makes a certificate for 127.0.0.1 and localhost,
# trusts it on this machine (needs root) and writes the .pfx that the host's --cert takes, so a
# member host reaches a lead host over https.   Usage: stubs/certs.sh [DIR]   (default stubs/certs)
set -euo pipefail
dir=${1:-$(dirname "$0")/certs}
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$dir/host.key" -out "$dir/host.crt" 2>/dev/null
openssl pkcs12 -export -in "$dir/host.crt" -inkey "$dir/host.key" -out "$dir/host.pfx" -passout pass:
cp "$dir/host.crt" /usr/local/share/ca-certificates/norrero-host.crt
update-ca-certificates >/dev/null 2>&1
echo "$dir/host.pfx"
