#!/usr/bin/env bash
# Brings up what the example and the tests need; these are stand-ins, not part of the library:
# PostgreSQL with the example's role, database and schema (example/schema.sql), the SQL Server
# stand-in stubs/tds_server.py on localhost port TDS_PORT (1433), and Debian's aiosmtpd on
# 127.0.0.1:25, storing the mail it receives in the maildir MAILDIR. Running it twice is harmless.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
TDS_PORT=${TDS_PORT:-1433}
MAILDIR=${MAILDIR:-/tmp/xmlengine-mail}
export PGOPTIONS=--client-min-messages=warning

port_open() { (exec 3<>"/dev/tcp/localhost/$1") 2>/dev/null; }
as_postgres() { (cd / && runuser -u postgres -- "$@"); }

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version *main .*online" || pg_ctlcluster "$version" main start
as_postgres psql -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'xmlengine'" | grep -q 1 ||
  as_postgres psql -qc "CREATE ROLE xmlengine LOGIN PASSWORD 'xmlengine'"
as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'xmlengine'" | grep -q 1 ||
  as_postgres createdb -O xmlengine xmlengine
PGPASSWORD=xmlengine psql -q -h localhost -U xmlengine -d xmlengine -v ON_ERROR_STOP=1 -f "$here/../example/schema.sql"

if ! port_open "$TDS_PORT"; then
  nohup /usr/bin/python3 "$here/tds_server.py" "$TDS_PORT" < /dev/null > /tmp/tds_server.log 2>&1 &
fi
if ! port_open 25; then
  mkdir -p "$MAILDIR/tmp" "$MAILDIR/new" "$MAILDIR/cur"
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$MAILDIR" < /dev/null > /tmp/smtpd.log 2>&1 &
fi
for i in $(seq 100); do
  port_open "$TDS_PORT" && port_open 25 && exit 0
  sleep 0.2
done
echo "start.sh: the stand-in or the SMTP server did not come up (see /tmp/tds_server.log, /tmp/smtpd.log)" >&2
exit 1
