#!/usr/bin/env bash
# Stops the test directory server started by start.sh.
dir=${LDAP_DIR:-/tmp/security-ldap}
[ -f "$dir/slapd.pid" ] || exit 0
pid=$(cat "$dir/slapd.pid")
kill "$pid" 2>/dev/null || exit 0
for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
