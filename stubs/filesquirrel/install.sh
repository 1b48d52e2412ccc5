#!/usr/bin/env bash
# Installs the FileSquirrel stand-in where FileSquirrelLink looks under Mono. Program Files is empty
# there, so the program is FileSquirrel/FileSquirrel.exe relative to the folder QuaveRio starts in
# (given as $1, else the current folder); the database is FileSquirrel/FileSquirrel.db under
# CommonApplicationData, /usr/share under Mono (given as $2 instead). The database is made from
# schema.sql with Debian's sqlite3 command line (apt package `sqlite3`); an existing one is kept.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
start="${1:-$PWD}"
data="${2:-/usr/share}"

mkdir -p "$start/FileSquirrel" "$data/FileSquirrel"
ln -sfn "$here/FileSquirrel.exe" "$start/FileSquirrel/FileSquirrel.exe"
sqlite3 "$data/FileSquirrel/FileSquirrel.db" < "$here/schema.sql"
echo "FileSquirrel stand-in: $start/FileSquirrel/FileSquirrel.exe -> $here/FileSquirrel.exe"
echo "its database: $data/FileSquirrel/FileSquirrel.db"
