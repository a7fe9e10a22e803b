#!/usr/bin/env bash
# WarCrawlers (001/002): the game opens a MonoGame DesktopGL window, so the tests need an X server.
# SDL2 and OpenAL come inside the MonoGame NuGet packages; Mesa gives OpenGL, Xvfb the display.
# The tests use display :91 (WARCRAWLERS_DISPLAY overrides it) and set ALSOFT_DRIVERS=null themselves.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get install -y -qq xvfb xauth libgl1-mesa-dri libglx-mesa0 libegl1 >/dev/null
DISPLAY_NUM="${WARCRAWLERS_DISPLAY:-:91}"
# A socket left by an Xvfb that has ended doesn't count: the lock file's process must live.
if ! kill -0 "$(tr -d ' ' 2>/dev/null < "/tmp/.X${DISPLAY_NUM#:}-lock")" 2>/dev/null; then
	rm -f "/tmp/.X11-unix/X${DISPLAY_NUM#:}"
	setsid nohup Xvfb "$DISPLAY_NUM" -screen 0 1280x720x24 -nolisten tcp >/tmp/warcrawlers-xvfb.log 2>&1 < /dev/null &
	for i in $(seq 1 50); do [ -e "/tmp/.X11-unix/X${DISPLAY_NUM#:}" ] && break; sleep 0.1; done
fi
echo "Xvfb on $DISPLAY_NUM"
