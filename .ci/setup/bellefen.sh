#!/usr/bin/env bash
# BelleFen libraries: the discovery test runs Discovery inside a network namespace of its own
# (unshare, ip, sysctl), so that its broadcast never leaves the machine. Idempotent; run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
command -v ip >/dev/null && command -v sysctl >/dev/null && command -v unshare >/dev/null ||
	apt-get install -y -qq --no-install-recommends iproute2 procps util-linux >/dev/null
