#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds them, makes the game folder run/game (with the
# launcher's desktop apphost in it), starts the web services stand-in (HTTPS + CONNECT proxy) and
# the game server status stand-in (on the host and port of the game folder's serverlist.ini), then
# runs the launcher from the game folder with HTTPS_PROXY and SSL_CERT_FILE set, on $DISPLAY or
# under xvfb-run when there is none. The stand-ins (and xvfb-run's display) are ended when no
# launcher from the game folder runs any more: the launcher restarts itself (e.g. after a language
# change), and the new one is not the process this script started.
# SOLTALOR_GAME_VERSION=<version> makes the game folder at that version (default: update-inf's).
# Logs and uploads: run/ (git-ignored).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$root/run"
game="$run/game"
mkdir -p "$run"

dotnet build "$root/stubs/WebServices/WebServices.csproj" -o "$run/bin/web" -nologo -v q
dotnet build "$root/stubs/GameServerStatus/GameServerStatus.csproj" -o "$run/bin/status" -nologo -v q
"$root/stubs/GameFolder/make-game-folder.sh" "$game"

pids=()
cleanup() {
  for pid in "${pids[@]}"; do
    kill "$pid" 2>/dev/null || true
  done
  wait 2>/dev/null || true
}
trap cleanup EXIT INT TERM

ca="$run/stand-in-ca.pem"
rm -f "$ca"
dotnet "$run/bin/web/SoltaLor.WebServices.dll" --data "$root/stubs/WebServices/data" \
  --uploads "$run/uploads" --ca "$ca" > "$run/web-services.log" 2>&1 &
pids+=($!)

# The status stand-in listens where the game folder's server list points.
serverlist="$root/stubs/GameFolder/update-inf/serverlist.ini"
status_host="$(sed -n 's/^IP *= *//p' "$serverlist" | head -n1 | tr -d '\r')"
status_port="$(sed -n 's/^Port *= *//p' "$serverlist" | head -n1 | tr -d '\r')"
"$run/bin/status/SoltaLor.GameServerStatus" "$status_host" "$status_port" > "$run/game-server-status.log" 2>&1 &
pids+=($!)

proxy=""
for _ in $(seq 1 150); do
  proxy="$(sed -n 's/.*ready: HTTPS_PROXY=//p' "$run/web-services.log" | head -n1)"
  [[ -n "$proxy" ]] && break
  kill -0 "${pids[0]}" 2>/dev/null || break
  sleep 0.2
done
if [[ -z "$proxy" ]]; then
  echo "start: the web services stand-in did not start; see $run/web-services.log" >&2
  exit 1
fi
if ! kill -0 "${pids[1]}" 2>/dev/null; then
  echo "start: the game server status stand-in did not start (is $status_host:$status_port in use?); see $run/game-server-status.log" >&2
  exit 1
fi
echo "Stand-ins up: HTTPS_PROXY=$proxy, CA $ca, game server status on $status_host:$status_port"

export HTTPS_PROXY="$proxy" SSL_CERT_FILE="$ca"
unset NO_PROXY no_proxy https_proxy
cd "$game"
# Runs the launcher, then waits while any process runs the game folder's launcher executable.
run_launchers() {
  local status=0 exe running
  ./SoltaLor.Desktop "$@" || status=$?
  while :; do
    running=""
    for exe in /proc/[0-9]*/exe; do
      [[ "$(readlink "$exe" 2>/dev/null)" == "$launcher_exe" ]] && { running=1; break; }
    done
    [[ -n "$running" ]] || break
    sleep 1
  done
  return "$status"
}
launcher_exe="$(readlink -f ./SoltaLor.Desktop)"
export launcher_exe
status=0
if [[ -n "${DISPLAY:-}" ]]; then
  run_launchers "$@" || status=$?
else
  command -v xvfb-run >/dev/null || { echo "start: no DISPLAY and no xvfb-run (apt-get install xvfb)" >&2; exit 1; }
  xvfb-run -a bash -c "$(declare -f run_launchers); "'run_launchers "$@"' run_launchers "$@" || status=$?
fi
echo "Launcher exited with $status; stand-in logs and uploads are in $run"
exit "$status"
