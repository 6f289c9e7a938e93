#!/usr/bin/env bash
# Runs the launcher on this machine against stand-ins for the community's web API, the Minecraft
# server and the Discord client: builds them and the launcher, starts the stand-ins in the
# background, points the launcher's settings at them, runs it and stops them when it exits.
#
# Usage: bash stubs/start.sh [--launcher-version V] [--modpack-version V] [--required] [--api-down]
#   --launcher-version V  launcher version the API's versioncheck reports (default 1.1.1 = no update)
#   --modpack-version V   modpack version of versioncheck and manifest (default 1.0.1)
#   --required            versioncheck says the launcher update is required
#   --api-down            the API stand-in is not started (server unreachable)
# Env: LORVORIA_LAUNCHER_VERSION, LORVORIA_MODPACK_VERSION, LORVORIA_REQUIRED=1, LORVORIA_API_DOWN=1
#      (same as the flags), LORVORIA_API_PORT (8443), LORVORIA_MC_PORT (25599),
#      LORVORIA_GAME_DIR (/tmp/lorvoria/game), XDG_CONFIG_HOME (/tmp/lorvoria/config),
#      XDG_RUNTIME_DIR (/tmp/lorvoria/run). Anything else, e.g. OBL_LAUNCHER_VERSION_OVERRIDE or
#      DISPLAY, passes through to the launcher. Stand-in log: /tmp/lorvoria/standins.log.
set -euo pipefail

root=$(cd "$(dirname "$0")/.." && pwd)
base=/tmp/lorvoria
launcher_version=${LORVORIA_LAUNCHER_VERSION:-1.1.1}
modpack_version=${LORVORIA_MODPACK_VERSION:-1.0.1}
required=${LORVORIA_REQUIRED:-0}
api_down=${LORVORIA_API_DOWN:-0}
api_port=${LORVORIA_API_PORT:-8443}
mc_port=${LORVORIA_MC_PORT:-25599}
game_dir=${LORVORIA_GAME_DIR:-$base/game}

while [ $# -gt 0 ]; do
    case "$1" in
        --launcher-version) launcher_version=$2; shift 2 ;;
        --modpack-version) modpack_version=$2; shift 2 ;;
        --required) required=1; shift ;;
        --api-down) api_down=1; shift ;;
        *) echo "unknown option: $1" >&2; exit 2 ;;
    esac
done

export XDG_CONFIG_HOME=${XDG_CONFIG_HOME:-$base/config}
export XDG_RUNTIME_DIR=${XDG_RUNTIME_DIR:-$base/run}
mkdir -p "$base" "$XDG_CONFIG_HOME" "$game_dir"
mkdir -p -m 700 "$XDG_RUNTIME_DIR"

dotnet build "$root/stubs/StandIns/StandIns.csproj" -nologo -v q
dotnet build "$root/src/LorvoRia/LorvoRia.csproj" -nologo -v q

if [ -f "$root/stubs/minecraft/install.sh" ]; then
    bash "$root/stubs/minecraft/install.sh" "$game_dir"
fi

pem=$base/standin-cert.pem
log=$base/standins.log
api_url=https://127.0.0.1:$api_port/
rm -f "$pem"
args=(--mc-port "$mc_port" --modpack "$root/stubs/modpack" --discord-socket "$XDG_RUNTIME_DIR/discord-ipc-0")
if [ "$api_down" = 1 ]; then
    args+=(--no-api)
else
    args+=(--api-port "$api_port" --cert-pem "$pem" --launcher-version "$launcher_version" --modpack-version "$modpack_version")
    if [ "$required" = 1 ]; then args+=(--required); fi
fi

dotnet "$root/stubs/StandIns/bin/Debug/net10.0/StandIns.dll" "${args[@]}" >"$log" 2>&1 &
standins_pid=$!
trap 'kill "$standins_pid" 2>/dev/null; wait "$standins_pid" 2>/dev/null || true' EXIT

for _ in $(seq 150); do
    grep -q '^\[standins\] ready' "$log" && break
    kill -0 "$standins_pid" 2>/dev/null || { cat "$log" >&2; exit 1; }
    sleep 0.2
done
grep -q '^\[standins\] ready' "$log" || { echo "stand-ins did not start, see $log" >&2; exit 1; }
cat "$log"

python3 - "$XDG_CONFIG_HOME/QuameTro/settings.json" "$api_url" "$mc_port" "$game_dir" <<'EOF'
import json, os, sys
path, api, mc_port, game_dir = sys.argv[1], sys.argv[2], int(sys.argv[3]), sys.argv[4]
settings = {}
if os.path.exists(path):
    with open(path, encoding="utf-8-sig") as f:
        settings = json.load(f)
settings.update(ApiBaseUrl=api, DownloadBaseUrl=api + "files/", ManifestUrl=api + "manifest.json",
                MinecraftServerIp="127.0.0.1", MinecraftServerPort=mc_port, GameDirectory=game_dir)
os.makedirs(os.path.dirname(path), exist_ok=True)
with open(path, "w", encoding="utf-8") as f:
    json.dump(settings, f, indent=2, ensure_ascii=False)
EOF

echo "Launcher: settings $XDG_CONFIG_HOME/QuameTro/settings.json, game $game_dir, stand-in log $log"
if [ -f "$pem" ]; then export SSL_CERT_FILE=$pem; fi
status=0
dotnet "$root/src/LorvoRia/bin/Debug/net10.0/LorvoRia.dll" || status=$?
exit "$status"
