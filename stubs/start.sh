#!/usr/bin/env bash
# Installs and starts the services the tests and the example need; each is started only when it
# does not already answer, and the script returns once each answers.
#   Redis: Debian's redis-server on 127.0.0.1:6379.
#   Cloudflare R2: the stand-in in stubs/r2 (s3rver) on https://127.0.0.1:4568, keys S3RVER / S3RVER,
#   with a self-signed certificate for 127.0.0.1 that is added to the machine's trusted roots. Its
#   process id goes to /run/obsavik-r2.pid, outside the checkout, so that a stand-in started from
#   any checkout, whose certificate is no longer trusted, is ended by that id and started anew.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
pidfile=/run/obsavik-r2.pid
mkdir -p "$run"

wait_for() { # name, command
  for _ in $(seq 1 100); do
    if eval "$2" >/dev/null 2>&1; then echo "$1 is up"; return 0; fi
    sleep 0.2
  done
  echo "$1 did not start" >&2
  return 1
}

# --- Redis ---
if ! command -v redis-server >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null
fi
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' --appendonly no \
    --dir "$run" --logfile "$run/redis.log"
fi
wait_for Redis "redis-cli -h 127.0.0.1 -p 6379 ping | grep -q PONG"

# --- Cloudflare R2 stand-in ---
if [ ! -f "$run/r2-cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
    -keyout "$run/r2-key.pem" -out "$run/r2-cert.pem" 2>/dev/null
fi
if ! cmp -s "$run/r2-cert.pem" /usr/local/share/ca-certificates/obsavik-r2.crt; then
  cp "$run/r2-cert.pem" /usr/local/share/ca-certificates/obsavik-r2.crt
  update-ca-certificates >/dev/null 2>&1
fi
if [ ! -d "$here/r2/node_modules" ]; then
  (cd "$here/r2" && npm ci --no-audit --no-fund --loglevel=error)
fi
if ! curl -s -o /dev/null https://127.0.0.1:4568/; then
  # one left running with another checkout's certificate: end it by the id its start recorded
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null && sleep 1
  nohup node --openssl-legacy-provider "$here/r2/server.js" 4568 "$run/r2" "$run/r2-key.pem" "$run/r2-cert.pem" >"$run/r2.log" 2>&1 &
  echo $! >"$pidfile"
fi
wait_for "R2 stand-in" "curl -s -o /dev/null https://127.0.0.1:4568/"
