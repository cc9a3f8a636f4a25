#!/usr/bin/env bash
# Makes the gateway's certificates with openssl in DIR (default: run/certificates), unless present:
# the organization's (NAME.pfx, CN=NAME, OU=ORGANIZATION_ID, empty password; already expired when the
# fourth argument is "expired") and the endpoint's (endpoint.pfx with its key for the identity
# server stand-in, endpoint.cer for the gateway).
set -euo pipefail
dir=${1:-run/certificates}
name=${2:-SampleOrganization}
organization_id=${3:-6f1c2a8e-3b4d-4e5f-9a01-2b3c4d5e6f70}
validity=${4:-valid}
mkdir -p "$dir"
cd "$dir"
pkcs12() { openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: "$@"; }
if [ ! -f endpoint.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=Gateway Endpoint" -keyout endpoint.key -out endpoint.pem 2>/dev/null
  pkcs12 -inkey endpoint.key -in endpoint.pem -out endpoint.pfx
  openssl x509 -in endpoint.pem -outform der -out endpoint.cer
  rm -f endpoint.key endpoint.pem
fi
if [ ! -f "$name.pfx" ]; then
  if [ "$validity" = expired ]; then
    ca=$(mktemp -d)
    touch "$ca/index.txt"; echo 01 > "$ca/serial"
    printf '[ca]\ndefault_ca=x\n[x]\ndatabase=%s/index.txt\nnew_certs_dir=%s\nserial=%s/serial\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\norganizationalUnitName=optional\n' "$ca" "$ca" "$ca" > "$ca/ca.cnf"
    openssl req -new -newkey rsa:2048 -nodes -subj "/CN=$name/OU=$organization_id" -keyout "$name.key" -out "$ca/request.csr" 2>/dev/null
    openssl ca -selfsign -keyfile "$name.key" -in "$ca/request.csr" -startdate 20200101000000Z -enddate 20200201000000Z -batch -config "$ca/ca.cnf" -out "$name.pem" 2>/dev/null
    rm -rf "$ca"
  else
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=$name/OU=$organization_id" -keyout "$name.key" -out "$name.pem" 2>/dev/null
  fi
  pkcs12 -inkey "$name.key" -in "$name.pem" -out "$name.pfx"
  rm -f "$name.key" "$name.pem"
fi
