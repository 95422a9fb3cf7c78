#!/bin/sh
# Stand-in installer: builds the stand-in VPN core program (stubs/Cores) and installs it into a
# Core folder under every core's file name, so PeldaRel starts it as sing-box, xray, naive, olcrtc,
# awgproxy, tt_config and trusttunnel_client.
# Usage: stubs/install-cores.sh [core folder]   (default: ${XDG_DATA_HOME:-~/.local/share}/FenteTo/Core)
set -e
here=$(cd "$(dirname "$0")" && pwd)
dest=${1:-${XDG_DATA_HOME:-$HOME/.local/share}/FenteTo/Core}
build=$(mktemp -d)
trap 'rm -rf "$build"' EXIT
dotnet build "$here/Cores/Cores.csproj" -c Release -o "$build" -nologo -v q >/dev/null
mkdir -p "$dest"
cp "$build"/Cores.dll "$build"/Cores.runtimeconfig.json "$build"/Cores.deps.json "$dest"/
# Each name is a copy of the program's launcher, which loads Cores.dll beside it; the program
# reads the name it was started under.
for name in sing-box xray naive olcrtc awgproxy tt_config trusttunnel_client; do
    # Removed first, so a copy still running from an earlier session does not block the copy.
    rm -f "$dest/$name.exe"
    cp "$build/Cores" "$dest/$name.exe"
    chmod +x "$dest/$name.exe"
done
echo "Stand-in cores installed in $dest"
