#!/usr/bin/env bash
# Starts (start, the default) or stops (stop) the stand-ins for the hosts that this Linux machine lacks:
# - Windows: its state is kept under $WINDOWS_HOST_DIR, which a new folder first gets the sample PC's
#   device records (stubs/devices) in; the WindowsHost library and the msiexec and winget programs in
#   stubs/bin read and write it;
# - the TALLAVO runtime: stubs/runtime.py on 127.0.0.1:8553, one for the machine, as its port is fixed;
# - the update server: Python's http.server on 127.0.0.1:$TALLAVO_SERVER_PORT (8554), serving what
#   stubs/build_packages.py builds.
# Their files are kept under $STANDINS_DIR (.standins in the checkout).
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(realpath -m "${STANDINS_DIR:-$stubs/../.standins}")
export WINDOWS_HOST_DIR=$(realpath -m "${WINDOWS_HOST_DIR:-$root/windows}")
port=${TALLAVO_SERVER_PORT:-8554}
runtime=/tmp/tallavo-runtime

alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
stop() { if alive "$1"; then kill "$(cat "$1")"; while kill -0 "$(cat "$1")" 2>/dev/null; do sleep 0.1; done; fi; rm -f "$1"; }
wait_port() {
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.1; done
  echo "the stand-in on port $1 did not start" >&2; exit 1
}

case "${1:-start}" in
  start)
    mkdir -p "$root"
    if [ ! -d "$WINDOWS_HOST_DIR" ]; then
      mkdir -p "$WINDOWS_HOST_DIR/devices" && cp "$stubs"/devices/*.json "$WINDOWS_HOST_DIR/devices/"
    fi
    if ! alive "$root/server.pid"; then
      [ -f "$root/server/Manifest.json" ] || python3 "$stubs/build_packages.py" "$root/server" "http://127.0.0.1:$port/"
      python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root/server" </dev/null >"$root/server.log" 2>&1 &
      echo $! >"$root/server.pid"
      wait_port "$port"
    fi
    if ! alive "$runtime.pid" || [ "$(cat "$runtime.host")" != "$WINDOWS_HOST_DIR" ]; then
      stop "$runtime.pid"
      python3 "$stubs/runtime.py" </dev/null >"$root/runtime.log" 2>&1 &
      echo $! >"$runtime.pid" && echo "$WINDOWS_HOST_DIR" >"$runtime.host"
      wait_port 8553
    fi ;;
  stop)
    stop "$root/server.pid"
    stop "$runtime.pid" ;;
  *) echo "usage: standins.sh [start|stop]" >&2; exit 2 ;;
esac
