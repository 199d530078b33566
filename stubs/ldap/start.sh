#!/usr/bin/env bash
# Starts the test directory server on 127.0.0.1:${LDAP_PORT:-389} and loads seed.ldif.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${LDAP_DIR:-/tmp/security-ldap}
port=${LDAP_PORT:-389}
"$here/stop.sh" || true
rm -rf "$dir"; mkdir -p "$dir/data"
sed "s#@DIR@#$dir#g" "$here/slapd.conf.in" > "$dir/slapd.conf"
slaptest -Q -u -f "$dir/slapd.conf"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for _ in $(seq 50); do
  ldapsearch -x -H "ldap://127.0.0.1:$port" -s base -b "" >/dev/null 2>&1 && break
  sleep 0.2
done
ldapadd -x -H "ldap://127.0.0.1:$port" -D "cn=admin,dc=example,dc=com" -w secret -e relax -f "$here/seed.ldif" >/dev/null
echo "directory server on ldap://127.0.0.1:$port, base dc=example,dc=com"
