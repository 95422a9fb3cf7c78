#!/usr/bin/env bash
# Builds and starts PeldaRel on Linux, under Xvfb when no display is set.
set -euo pipefail
cd "$(dirname "$0")"

packages=(libfontconfig1 libgl1-mesa-dri libgl1 libegl1 libx11-6 libice6 libsm6 libxrandr2 libxi6 libxcursor1 libxext6)
[ -n "${DISPLAY:-}" ] || packages+=(xvfb)
missing=()
for p in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}"
fi

# The app data folder must exist, or .NET reports no local application data folder.
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"

dotnet build src/PeldaRel.csproj -c Release -v q -nologo
# The stand-in VPN cores, into the app's Core folder.
stubs/install-cores.sh

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
fi

exec dotnet src/bin/Release/net10.0/PeldaRel.dll "$@"
