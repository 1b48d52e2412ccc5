#!/usr/bin/env node
// Stand-in launcher for the real @playwright/mcp package, placed by install.sh where BrowserTool runs
// `node_modules/@playwright/mcp/cli.js` (under AppInfo.LocalData/browser). It hands every argument on to
// the real cli.js installed beside this file (stubs/browser/node_modules), with Debian's chromium in place
// of Edge (`--browser msedge`), the flags chromium needs here as root, and headless when there is no DISPLAY.
const path = require('path');

const args = [];
for (let i = 2; i < process.argv.length; i++) {
  if (process.argv[i] === '--browser' && process.argv[i + 1] === 'msedge') {
    args.push('--browser', 'chromium', '--executable-path', '/usr/bin/chromium');
    i++;
  } else {
    args.push(process.argv[i]);
  }
}
// No sandbox as root; the other flags (in chromium.json) keep it off the closed network.
args.push('--no-sandbox', '--config', path.join(__dirname, 'chromium.json'));
if (!process.env.DISPLAY)
  args.push('--headless');

const real = path.join(__dirname, 'node_modules', '@playwright', 'mcp', 'cli.js');
process.argv = [process.argv[0], real, ...args];
require(real);
