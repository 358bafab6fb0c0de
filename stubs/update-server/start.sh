#!/usr/bin/env bash
# Starts the update-server stand-in on https://updates.example:8990/Update/, serving <folder>
# (version, Updater.exe, one *.zip package). It sets this machine up for it, as root: a hosts entry
# that points updates.example at 127.0.0.1, and a local CA signing the server's certificate, trusted
# by the system (update-ca-certificates) and by Mono (cert-sync). Usage: start.sh <folder>
set -euo pipefail
folder=$(cd "${1:?usage: start.sh <folder>}" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
state=/var/lib/update-server-stand-in
mkdir -p "$state"
cd "$state"
if [ ! -f server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Update server stand-in CA" -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:updates.example\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.pem 2>/dev/null
  cp ca.pem /usr/local/share/ca-certificates/update-server-stand-in.crt
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
grep -q ' updates.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
exec python3 "$here/update_server.py" "$folder" server.pem server.key 8990
