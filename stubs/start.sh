#!/usr/bin/env bash
# Starts the program against its stand-ins (README "Start"), and stops what it started when the
# program ends: a PulseAudio server of its own with two null sinks ("speaker", the default sink, and
# "microphone", whose monitor is the default source), the backend stand-in (stubs/Backend) on
# 127.0.0.1, and Xvfb when no DISPLAY is set; stubs/xdg-open comes first on PATH. Installs nothing.
#
#   stubs/start.sh                 builds the backend stand-in and the program, then runs the program
#   stubs/start.sh COMMAND [ARG…]  the same stand-ins, but runs COMMAND instead of the program
#
# Settings (environment): TALDEVAN_STUB_PORT, TALDEVAN_STUB_HTTPS_PORT (backend ports, default: free ones),
# TALDEVAN_STUB_HOME (default ${XDG_DATA_HOME:-$HOME/.local/share}/taldevan-stubs: backend data in
# backend/, unless BACKEND_STUB_DATA names another folder, and the logs of this start in logs/),
# TALDEVAN_NO_BUILD=1 (use the last build), CODEX_BIN / COPILOT_BIN / OPENCODE_BIN (default: the
# coding-agent stand-in, stubs/CodingAgent/codex, copilot, opencode).
set -euo pipefail

repo=$(cd "$(dirname "$0")/.." && pwd)
stub_home=${TALDEVAN_STUB_HOME:-${XDG_DATA_HOME:-$HOME/.local/share}/taldevan-stubs}
logs=$stub_home/logs
export BACKEND_STUB_DATA=${BACKEND_STUB_DATA:-$stub_home/backend}
run=$(mktemp -d "${TMPDIR:-/tmp}/taldevan-start.XXXXXX")
# The program keeps its data under the user data folder, which .NET names only when it exists.
mkdir -p "$logs" "$BACKEND_STUB_DATA" "${XDG_DATA_HOME:-$HOME/.local/share}"
pids=()

# Ends what this start began, last first; what does not end within ten seconds is killed.
stop() {
    for ((i = ${#pids[@]} - 1; i >= 0; i--)); do
        kill "${pids[i]}" 2>/dev/null || continue
        for _ in $(seq 100); do kill -0 "${pids[i]}" 2>/dev/null || break; sleep 0.1; done
        kill -KILL "${pids[i]}" 2>/dev/null || true
        wait "${pids[i]}" 2>/dev/null || true
    done
    rm -rf "$run"
}
trap stop EXIT
trap 'exit 130' INT TERM HUP

fail() {
    echo "start.sh: $1 (see $2)" >&2
    exit 1
}

if [ -z "${TALDEVAN_NO_BUILD:-}" ]; then
    : >"$logs/build.log"
    for project in stubs/Backend/Backend.csproj stubs/CodingAgent/CodingAgent.csproj Taldevan.Desktop/Taldevan.Desktop.csproj; do
        [ $# -gt 0 ] && [ "$project" != stubs/Backend/Backend.csproj ] && continue
        dotnet build "$repo/$project" -nologo >>"$logs/build.log" 2>&1 || fail "the build of $project failed" "$logs/build.log"
    done
fi

# Audio devices: PulseAudio with its own runtime folder and socket.
mkdir -p "$run/pulse"
export PULSE_RUNTIME_PATH=$run/pulse PULSE_STATE_PATH=$run/pulse PULSE_SERVER=unix:$run/pulse/native
pulseaudio --daemonize=no -n --exit-idle-time=-1 --use-pid-file=no --disable-shm=yes \
    --load="module-native-protocol-unix socket=$run/pulse/native auth-anonymous=1" \
    --load="module-null-sink sink_name=speaker sink_properties=device.description=Speaker" \
    --load="module-null-sink sink_name=microphone sink_properties=device.description=Microphone" \
    >"$logs/pulseaudio.log" 2>&1 &
pids+=($!)
for _ in $(seq 100); do pactl info >/dev/null 2>&1 && break; sleep 0.1; done
pactl set-default-sink speaker && pactl set-default-source microphone.monitor \
    || fail "PulseAudio did not start" "$logs/pulseaudio.log"

# The backend stand-in on 127.0.0.1, over http and, for the addresses the program takes over https
# only, https with a certificate of this start that the program trusts through SSL_CERT_FILE.
openssl req -x509 -newkey rsa:2048 -nodes -days 7 -subj /CN=127.0.0.1 \
    -addext subjectAltName=IP:127.0.0.1,DNS:localhost -keyout "$run/stub.key" -out "$run/stub.crt" 2>/dev/null
cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$run/stub.crt" >"$run/ca-bundle.crt" 2>/dev/null \
    || cp "$run/stub.crt" "$run/ca-bundle.crt"
export SSL_CERT_FILE=$run/ca-bundle.crt
dotnet "$repo/stubs/Backend/bin/Debug/net10.0/backend-stub.dll" \
    --urls "http://127.0.0.1:${TALDEVAN_STUB_PORT:-0};https://127.0.0.1:${TALDEVAN_STUB_HTTPS_PORT:-0}" \
    --Kestrel:Certificates:Default:Path="$run/stub.crt" --Kestrel:Certificates:Default:KeyPath="$run/stub.key" \
    --DataDirectory "$BACKEND_STUB_DATA" >"$logs/backend.log" 2>&1 &
pids+=($!)
backend_url=
for _ in $(seq 300); do
    backend_url=$(grep -o 'Now listening on: http://127\.0\.0\.1:[0-9]*' "$logs/backend.log" | head -n 1 | cut -d' ' -f4) || true
    [ -n "$backend_url" ] && break
    kill -0 "${pids[-1]}" 2>/dev/null || fail "the backend stand-in ended" "$logs/backend.log"
    sleep 0.1
done
[ -n "$backend_url" ] || fail "the backend stand-in did not start" "$logs/backend.log"

if [ -z "${DISPLAY:-}" ]; then
    Xvfb -displayfd 3 -screen 0 1600x1000x24 -nolisten tcp 3>"$run/display" >"$logs/xvfb.log" 2>&1 &
    pids+=($!)
    for _ in $(seq 100); do [ -s "$run/display" ] && break; sleep 0.1; done
    [ -s "$run/display" ] || fail "Xvfb did not start" "$logs/xvfb.log"
    export DISPLAY=:$(head -n 1 "$run/display")
fi

export PATH=$repo/stubs/xdg-open:$PATH
export XDG_OPEN_LOG=$logs/xdg-open.log
export DALDALIX_DESKTOP_BACKEND_URL=$backend_url/ DALDALIX_DESKTOP_FRONTEND_URL=$backend_url/
export CODEX_BIN=${CODEX_BIN:-$repo/stubs/CodingAgent/codex}
export COPILOT_BIN=${COPILOT_BIN:-$repo/stubs/CodingAgent/copilot}
export OPENCODE_BIN=${OPENCODE_BIN:-$repo/stubs/CodingAgent/opencode}
echo "start.sh: backend $backend_url and $(grep -o 'https://127\.0\.0\.1:[0-9]*' "$logs/backend.log" | head -n 1), DISPLAY=$DISPLAY, PULSE_SERVER=$PULSE_SERVER, logs in $logs" >&2

status=0
if [ $# -gt 0 ]; then
    "$@" || status=$?
else
    # In the background, so that a signal to this script stops the program too.
    dotnet "$repo/Taldevan.Desktop/bin/Debug/net10.0/daldalix-desktop.dll" &
    pids+=($!)
    wait "${pids[-1]}" || status=$?
fi
exit "$status"
