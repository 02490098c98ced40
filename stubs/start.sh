#!/usr/bin/env bash
# Starts PostgreSQL (Debian's cluster) and the SQL Server stand-in (BackendStub.cs) in the background
# when they are not running yet, then waits until the stand-in answers on 127.0.0.1:$BACKEND_PORT.
set -e
cd "$(dirname "$0")"
port=${BACKEND_PORT:-14330}
read -r version cluster pgport status _ < <(pg_lsclusters -h | awk '{print $1, $2, $3, $4}')
if [ "$status" != online ]; then
  # A machine made from an image can keep the socket's lock file of a server that no longer runs,
  # naming a PID that another process has now; PostgreSQL then refuses to start.
  lock=/var/run/postgresql/.s.PGSQL.$pgport.lock
  pid=$(head -1 "$lock" 2>/dev/null || true)
  [ -z "$pid" ] || [ "$(cat "/proc/$pid/comm" 2>/dev/null)" = postgres ] || rm -f "$lock"
  pg_ctlcluster "$version" "$cluster" start
fi
su postgres -c "psql -qc \"alter user postgres password 'backend'\""
su postgres -c "psql -tAc \"select 1 from pg_database where datname = 'backend'\"" | grep -q 1 || su postgres -c "createdb backend"
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! answers; then
  dotnet build -v q -nologo BackendStub.csproj
  nohup dotnet bin/Debug/net10.0/BackendStub.dll "$port" > stub.log 2>&1 &
  for _ in $(seq 30); do answers && exit 0; sleep 1; done
  echo "the stand-in does not answer on port $port; see stubs/stub.log" >&2
  exit 1
fi
