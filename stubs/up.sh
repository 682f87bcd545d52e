#!/usr/bin/env bash
# Brings up the stand-ins on this machine (run as root): the club site over HTTPS as
# www.drivers-club.example and drivers-club.example on 127.0.0.1, with a certificate from a local
# CA that the system and Mono trust; the Content Manager stand-in zipped under /files/; and
# Discord's RPC pipe. Ctrl+C stops them.
set -euo pipefail
cd "$(dirname "$0")"
run=.run
mkdir -p $run/files/CM
if [ ! -f $run/site.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=WELSAVEX stand-in CA" -keyout $run/ca.key -out $run/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=www.drivers-club.example" -keyout $run/site.key -out $run/site.csr 2>/dev/null
  echo "subjectAltName=DNS:www.drivers-club.example,DNS:drivers-club.example" > $run/san.ext
  openssl x509 -req -in $run/site.csr -CA $run/ca.crt -CAkey $run/ca.key -CAcreateserial -days 3650 -extfile $run/san.ext -out $run/site.crt 2>/dev/null
fi
cp $run/ca.crt /usr/local/share/ca-certificates/welsavex-stand-in-ca.crt
update-ca-certificates >/dev/null 2>&1   # its Mono hook copies the CA into Mono's store too
grep -q " www.drivers-club.example" /etc/hosts || echo "127.0.0.1 www.drivers-club.example drivers-club.example" >> /etc/hosts

mcs -nologo -out:"$run/files/CM/Content Manager.exe" ContentManager.cs
(cd $run/files && rm -f content-manager.zip && python3 -m zipfile -c content-manager.zip CM)

trap 'kill 0' EXIT
python3 site.py &
python3 discord.py &
wait
