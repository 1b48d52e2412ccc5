#!/usr/bin/env bash
# Installs the real @playwright/mcp (pinned in package.json) beside the stand-in launcher cli.js, and links
# the launcher to where BrowserTool runs it: node_modules/@playwright/mcp/cli.js under AppInfo.LocalData/browser,
# that is ${XDG_DATA_HOME:-~/.local/share}/ZenrilioAI/browser under Mono. A folder given as $1 is used instead.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
home="${1:-${XDG_DATA_HOME:-$HOME/.local/share}/ZenrilioAI/browser}"

(cd "$here" && npm install --no-audit --no-fund --silent)
mkdir -p "$home/node_modules/@playwright/mcp"
ln -sfn "$here/cli.js" "$home/node_modules/@playwright/mcp/cli.js"
echo "browser launcher: $home/node_modules/@playwright/mcp/cli.js -> $here/cli.js"
