#!/usr/bin/env bash
# Stand-in for the host's database server: runs CMD against a throwaway PostgreSQL (unix socket
# only, trust auth), whose connection string it exports as CLEARANDINIT_DB. With CLEARANDINIT_DB
# already set it just runs CMD. Exits with CMD's status.
set -u
if [ -n "${CLEARANDINIT_DB:-}" ]; then
    exec "$@"
fi
bin=$(dirname "$(command -v initdb || ls /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
dir=$(mktemp -d)
as_owner() {
    # PostgreSQL refuses to run as root.
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}
[ "$(id -u)" = 0 ] && chown postgres "$dir"
stop() {
    as_owner "$bin/pg_ctl" -D "$dir/data" -m fast stop >/dev/null 2>&1
    rm -rf "$dir"
}
trap stop EXIT
as_owner "$bin/initdb" -D "$dir/data" -U postgres -A trust >"$dir/initdb.log" 2>&1 || { cat "$dir/initdb.log"; exit 1; }
as_owner "$bin/pg_ctl" -D "$dir/data" -l "$dir/server.log" -w -o "-k $dir -c listen_addresses=''" start >/dev/null || { cat "$dir/server.log"; exit 1; }
export CLEARANDINIT_DB="Host=$dir;Username=postgres;Database=postgres"
"$@"
