#!/usr/bin/env bash
# Installs GalneRen, GaltalixBrowser and CalbeRio as on Windows: published self-contained for win-x64
# into one folder, install/, with their settings and resources, then starts GalneRen.exe there under
# Wine (Debian's wine64, x86_64 only). Each SECTION:KEY=VALUE argument is written into the installed
# appsettings.json first, e.g.  ./run-wine.sh GalneRen:CommunicationMode=EdgeExtension
set -euo pipefail
cd "$(dirname "$0")"
command -v wine >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wine64 >/dev/null; }
for project in GalneRen/GalneRen.csproj GaltalixBrowser/GaltalixBrowser.csproj CalbeRio/CalbeRio.csproj; do
  dotnet publish "$project" -c Release -r win-x64 --self-contained -o install -nologo -v q
done
python3 - "$@" <<'PY'
import json, sys
settings = json.load(open("install/appsettings.json"))
for argument in sys.argv[1:]:
    path, value = argument.split("=", 1)
    *sections, key = path.split(":")
    target = settings
    for section in sections:
        target = target.setdefault(section, {})
    target[key] = json.loads(value) if value in ("true", "false") or value.isdigit() else value
json.dump(settings, open("install/appsettings.json", "w"), indent=2)
PY
export WINEPREFIX="${WINEPREFIX:-$PWD/.wine}" WINEDEBUG=-all
wineboot -i >/dev/null 2>&1
cd install
exec wine GalneRen.exe
