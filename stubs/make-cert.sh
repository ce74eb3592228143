#!/usr/bin/env bash
# Stand-in for the user's certificate token: makes a test CA and a user certificate with openssl
# and imports the user certificate with its key into Mono's CurrentUser\My store (certmgr).
# Nothing is committed: the keys live in a temporary folder that is removed afterwards.
# Usage: bash stubs/make-cert.sh [MST] [SERIAL_HEX]
#   Defaults: MST 0101234567, serial 5E11E7A0000001 (the serial that stubs/signgate.json registers).
# A certificate already in the store with that serial is kept.
set -euo pipefail
mst=${1:-0101234567}
serial=${2:-5E11E7A0000001}
# certmgr lists the serial's bytes in reverse order.
listed=$(echo "$serial" | sed 's/../& /g' | tr ' ' '\n' | tac | tr -d '\n')
if grep -qi "Serial Number: *$listed\$" <<<"$(certmgr -list -c My 2>/dev/null)"; then
  exit 0
fi
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 \
  -subj "/C=VN/O=Selletia Test CA Org/CN=Selletia Test CA" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout user.key -out user.csr \
  -subj "/C=VN/L=Ha Noi/UID=MST:$mst/CN=Cong ty Thu nghiem $mst" 2>/dev/null
openssl x509 -req -in user.csr -CA ca.crt -CAkey ca.key -set_serial "0x$serial" -days 365 -out user.crt 2>/dev/null
# Mono reads only the older PKCS#12 algorithms.
openssl pkcs12 -export -inkey user.key -in user.crt -out user.pfx -passout pass:test \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p test My user.pfx >/dev/null
