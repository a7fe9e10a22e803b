#!/usr/bin/env bash
# Mortis: its tests open a MonoGame DesktopGL window. Installs Xvfb and the X11/OpenGL libraries that
# MonoGame's bundled SDL2 loads at run time, and starts Xvfb on display :95 (the tests use it when
# DISPLAY is unset, with ALSOFT_DRIVERS=null for OpenAL). Idempotent. libxtst6: XTest, with which a
# test presses the mouse button.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get install -y -q xvfb xauth libgl1 libgl1-mesa-dri libegl1 libx11-6 libxext6 libxrandr2 \
	libxcursor1 libxi6 libxinerama1 libxss1 libxxf86vm1 libxtst6 >/dev/null
# A socket left by an Xvfb that has ended doesn't count: the lock file's process must live.
if ! kill -0 "$(tr -d ' ' 2>/dev/null < /tmp/.X95-lock)" 2>/dev/null; then
	rm -f /tmp/.X11-unix/X95
	setsid nohup Xvfb :95 -screen 0 1280x720x24 -nolisten tcp >/tmp/mortis-xvfb.log 2>&1 < /dev/null &
	for _ in $(seq 100); do
		[ -e /tmp/.X11-unix/X95 ] && break
		sleep 0.1
	done
fi
[ -e /tmp/.X11-unix/X95 ] || { echo "Xvfb :95 did not start" >&2; cat /tmp/mortis-xvfb.log >&2; exit 1; }
