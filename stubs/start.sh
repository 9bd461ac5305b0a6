#!/usr/bin/env bash
# Starts the launcher on this machine with stand-ins for the game (stubs/Game.cs) and its servers
# (stubs/master_server.py serving stubs/content). Arguments are handed to the launcher.
# The game folder run/game and run/appdata are kept from one start to the next (rm -rf run starts
# over). RUN_DIR: the run folder (default run/ in the repository); LAUNCHER_VERSION: the launcher version
# that launcher.txt announces (default 0.9.6, the launcher's own, so no update is offered).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-$top/run}

dotnet build "$top/src" -c Release -o "$run/build" >/dev/null
rm -rf "$run/content"
mkdir -p "$run/game" "$run/appdata"
cp -r "$top/stubs/content" "$run/content"
mcs -out:"$run/game/mb_warband.exe" "$top/stubs/Game.cs" >/dev/null
beta=$(cat "$run/content/wse2/crpg_beta_version.txt")
mkdir -p "$run/content/module/WSE" "$run/content/wse2/$beta"
cp "$run/game/mb_warband.exe" "$run/content/module/WSE/WSELoader.exe"
cp "$run/game/mb_warband.exe" "$run/content/wse2/$beta/crpg_beta.exe"
cp "$run/build/cRPGLauncher.exe" "$run/content/cRPGLauncher.exe"
echo "${LAUNCHER_VERSION:-0.9.6}" > "$run/content/launcher.txt"
cp "$run/build/"*.dll "$run/build/cRPGLauncher.exe" "$run/game/"

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$top/stubs/master_server.py" "$port" "$run/content" > "$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until python3 -c "import socket; socket.create_connection(('127.0.0.1', $port))" 2>/dev/null; do sleep 0.2; done

export LAUNCHER_MASTER_SERVER="http://127.0.0.1:$port/" LAUNCHER_WEB_SERVER="http://127.0.0.1:$port/"
export APPDATA="$run/appdata" MONO_IOMAP=all
cd "$run/game"
launch() {
	mono cRPGLauncher.exe "$@" || true
	# the self-update hands over to new processes (--action update, then cleanup): wait for them
	while pgrep -f -- '^[^ ]*mono[^ ]* .*--action (update|cleanup)' > /dev/null; do sleep 1; done
}
if [ -n "${DISPLAY:-}" ]; then
	launch "$@"
else
	export -f launch
	xvfb-run -a bash -c 'launch "$@"' launch "$@"
fi
