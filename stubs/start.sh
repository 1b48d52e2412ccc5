#!/usr/bin/env bash
# Starts the program here, under Mono, with the stand-ins in stubs/: the command-line tools and Windows
# programs on PATH (stubs/bin), the vendors' web services on this machine (stubs/services, reached
# through ZENRILIOAI_SERVICES; it accepts the key "stand-in-key"), the browser tool's launcher
# (stubs/browser) and FileSquirrel (stubs/filesquirrel). Without a display it runs under Xvfb.
set -euo pipefail
repo="$(cd "$(dirname "$0")/.." && pwd)"
cd "$repo"

dotnet build IxteVia.sln -v q -nologo
bash stubs/browser/install.sh > /dev/null
[ -f stubs/filesquirrel/install.sh ] && bash stubs/filesquirrel/install.sh > /dev/null

node stubs/services/server.js --port "${SERVICES_PORT:-8787}" --keys stand-in-key &
services=$!
trap 'kill $services 2> /dev/null' EXIT

export PATH="$repo/stubs/bin:$PATH"
export ZENRILIOAI_SERVICES="http://127.0.0.1:${SERVICES_PORT:-8787}"
export GEMINI_API_KEY="${GEMINI_API_KEY:-stand-in-key}"
program="$repo/001_IxteVia/bin/Debug/net48/QuaveRio.exe"
if [ -n "${DISPLAY:-}" ]; then mono "$program"; else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$program"; fi
