#!/usr/bin/env bash
# Stand-in for the platform's installer: starts the PostgreSQL cluster that stands in for SQL
# Server, creates the writer role and the log and filter databases with their schema, writes the
# platform's registry values through Mono's registry and creates the folders they name.
# It can run again safely. Settings may be given in the environment.
set -euo pipefail

PORT=${ELM_PG_PORT:-55432}                         # the cluster's port, set only here
HOME_DIR=${ELM_HOME:-/var/lib/eventlogmanager}     # installation folder
DATA=$HOME_DIR/pgdata
FILE_SIZE_MB=${ELM_FILE_SIZE_MB:-100}              # size of the log database's "data file"
SERVER_PORT=${ELM_SERVER_PORT:-8765}               # client interface (EventLogServerPort)
USER_NAME=LogbuchWriter
LOG_DB=BISEventLog
FILTER_DB=BISEventLogFilter
here=$(cd "$(dirname "$0")" && pwd)
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

mkdir -p "$HOME_DIR/Logbook_Referenced_Docs/Document_Copies_Stored" \
         "$HOME_DIR/Logbook_Referenced_Docs/Document_Copies_Restored" \
         "$HOME_DIR/EventlogEntries" "$DATA"
chown postgres: "$DATA"

if [ ! -f "$DATA/PG_VERSION" ]; then
    runuser -u postgres -- "$PGBIN/initdb" -D "$DATA" --auth=trust -U postgres -E UTF8 >/dev/null
fi
if ! "$PGBIN/pg_isready" -q -h 127.0.0.1 -p "$PORT"; then
    # A cluster that was not shut down leaves its lock files behind; their process number may now be another's.
    rm -f "$DATA/postmaster.pid" "/tmp/.s.PGSQL.$PORT.lock"
    runuser -u postgres -- "$PGBIN/pg_ctl" -D "$DATA" -w -l "$DATA/server.log" \
        -o "-p $PORT -k /tmp -c listen_addresses=127.0.0.1" start >/dev/null
fi

export PGOPTIONS="-c client_min_messages=warning"
psql_as() { psql -h 127.0.0.1 -p "$PORT" -v ON_ERROR_STOP=1 -qAt -U "$@"; }
if [ -z "$(psql_as postgres -d postgres -c "select 1 from pg_roles where rolname = '$USER_NAME'")" ]; then
    psql_as postgres -d postgres -c "create role \"$USER_NAME\" login createdb"
fi
psql_as postgres -d postgres -c "alter role \"$USER_NAME\" set search_path = dbo, public"
for db in "$LOG_DB" "$FILTER_DB"; do
    if [ -z "$(psql_as postgres -d postgres -c "select 1 from pg_database where datname = '$db'")" ]; then
        psql_as postgres -d postgres -c "create database \"$db\" owner \"$USER_NAME\""
    fi
done
psql_as postgres -d postgres -c "alter database \"$LOG_DB\" set elm.file_size_mb = $FILE_SIZE_MB"
psql_as "$USER_NAME" -d "$LOG_DB" -f "$here/SqlServer/EventLog.sql"
psql_as "$USER_NAME" -d "$FILTER_DB" -f "$here/SqlServer/EventLogFilter.sql"

# The registry values, written through Mono's registry (HKLM\SOFTWARE\Platform).
tmp=$(mktemp -d)
cat > "$tmp/SetRegistry.cs" <<'CS'
using Microsoft.Win32;
class SetRegistry
{
    static void Main(string[] args)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(args[0]))
            for (int i = 1; i + 1 < args.Length; i += 2)
                key.SetValue(args[i], args[i + 1]);
    }
}
CS
mcs -out:"$tmp/SetRegistry.exe" "$tmp/SetRegistry.cs" >/dev/null
mono "$tmp/SetRegistry.exe" 'SOFTWARE\Platform' \
    SQLServerInstanceName "127.0.0.1,$PORT" \
    LogbookDatabaseName "$LOG_DB" \
    LogbookFilterDatabaseName "$FILTER_DB" \
    InstallationPath "$HOME_DIR/" \
    EventlogEntriesDirectory "$HOME_DIR/EventlogEntries" \
    EventLogServerPort "$SERVER_PORT"
rm -rf "$tmp"
echo "setup done: PostgreSQL on 127.0.0.1,$PORT, installation folder $HOME_DIR/, client interface on port $SERVER_PORT"
