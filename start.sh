#!/bin/sh
# Builds the launcher and starts it against the stand-ins in stubs/: the game's web server on
# 127.0.0.1:8765 (offering VERSION, 2.5 when not given), launcher.ini beside the exe, and the
# browser stand-in first on PATH. Needs a display (DISPLAY set). Extra arguments go to the launcher.
set -e
cd "$(dirname "$0")"
VERSION=${VERSION:-2.5}
dotnet build src -c Release -nologo -v:q
OUT=src/bin/Release/net48
cp stubs/launcher.ini $OUT/
python3 stubs/server.py 8765 "$VERSION" $OUT/LanroNorLauncher.exe &
SERVER=$!
trap 'kill $SERVER' EXIT
PATH="$PWD/stubs:$PATH" mono $OUT/LanroNorLauncher.exe "$@"
