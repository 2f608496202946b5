#!/usr/bin/env bash
# Starts the stand-in Rhino host with the CoRhino plug-in, in a scratch HOME (default: .home/ in the
# checkout, or $CORHINO_HOME) whose .profile puts stubs/bin (the stand-in agent CLIs) on PATH.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/stubs/RhinoHost" -nologo -v q
export HOME="${CORHINO_HOME:-$root/.home}"
mkdir -p "$HOME"
[ -f "$HOME/.profile" ] || echo "export PATH=\"$root/stubs/bin:\$PATH\"" > "$HOME/.profile"
exec "$root/stubs/RhinoHost/bin/Debug/net10.0/RhinoHost" "$root/src/bin/Debug/net8.0/CoRhino.dll"
