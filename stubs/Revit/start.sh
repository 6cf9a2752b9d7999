#!/usr/bin/env bash
# Local start: builds the add-in and the stand-ins, starts the services stand-in on port 8787
# (PORT to change), points ~/.dortera/settings.json at it (other settings are kept), then runs the
# Revit stand-in with the DorteRa add-in under mono. The services stop when Revit's window closes.
# DEV_KEY, when set, is passed on as --dev-key, for the add-in's devApiKey mode.
#   stubs/Revit/start.sh
set -euo pipefail
cd "$(dirname "$0")/../.."
PORT="${PORT:-8787}"
BASE="http://127.0.0.1:$PORT"

for p in src/DorteRa.Revit.csproj stubs/Services/Services.csproj stubs/Revit/Revit.csproj; do
  dotnet build "$p" -nologo -v quiet -clp:NoSummary
done

DEV_ARGS=()
[ -n "${DEV_KEY:-}" ] && DEV_ARGS=(--dev-key "$DEV_KEY")
mono stubs/Services/bin/Debug/net48/DorteRa.Services.exe --port "$PORT" "${DEV_ARGS[@]}" &
SERVICES=$!
trap 'kill "$SERVICES" 2>/dev/null || true' EXIT
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break
  sleep 0.2
done

mkdir -p "$HOME/.dortera"
python3 - "$HOME/.dortera/settings.json" "$BASE" <<'PY'
import json, os, sys
path, base = sys.argv[1], sys.argv[2]
s = {}
if os.path.exists(path):
    try: s = json.load(open(path))
    except ValueError: pass
s.update(proxyUrl=base + "/v1/chat", renderUrl=base, storageUrl=base + "/storage/v1/object/public")
json.dump(s, open(path, "w"), indent=2)
PY

mono stubs/Revit/bin/Debug/net48/Revit.exe src/bin/Debug/net48/DorteRa.addin
