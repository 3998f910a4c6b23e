#!/usr/bin/env bash
# Stand-in for the mail server's certificate authority: makes, once, in DIR (default /tmp/game-mail-cert) a CA and a
# certificate for 127.0.0.1/localhost signed by it. A program trusts it for a run with SSL_CERT_FILE=DIR/ca.pem.
set -euo pipefail
dir=${1:-/tmp/game-mail-cert}
[ -s "$dir/mail.pem" ] && exit 0
mkdir -p "$dir"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Game test mail CA" -keyout ca.key -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout mail.key -out mail.csr 2>/dev/null
printf 'subjectAltName=IP:127.0.0.1,DNS:localhost\nextendedKeyUsage=serverAuth\n' > mail.ext
openssl x509 -req -in mail.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 365 -extfile mail.ext -out mail.pem.tmp 2>/dev/null
mv mail.pem.tmp mail.pem
