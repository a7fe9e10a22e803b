#!/usr/bin/env bash
# BelleFen libraries: the discovery test runs Discovery inside a network namespace of its own
# (unshare, ip), so that its broadcast never leaves the machine. Idempotent; run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
command -v ip >/dev/null && command -v unshare >/dev/null ||
	apt-get install -y -qq --no-install-recommends iproute2 util-linux >/dev/null
