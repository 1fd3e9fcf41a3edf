#!/usr/bin/env bash
# Builds the client and the stand-ins, starts the stand-in account server (two lines, the first on
# port 18443, two notices, ip-api.com routed to itself), then the client pointed at it. The
# stand-in ends when the client exits. Arguments go on to the client, e.g. ./start.sh --selftest
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TalteVik.slnx -nologo -v q >&2
mono bin/stub-server.exe --port 18080 --line hk,香港,18443 --line jp,东京,18444 \
  --notice "欢迎使用 · Welcome" --notice "邀请好友，双方各得 15 天 · Invite a friend and you both get 15 days" \
  --route ip-api.com=127.0.0.1:18080 >/dev/null &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; do sleep 0.2; done
TALTEVIK_SERVER=http://127.0.0.1:18080 mono bin/TalteVik.exe "$@"
