#!/usr/bin/env bash
# Tunnelizer: a real OpenSSH server on 127.0.0.1:2222 as the SSH proxy server of the reverse
# tunnels, with the test account tunneltest/tunnelpass (the Mobilizer service stand-in is started
# by the tests themselves). Idempotent; run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
command -v sshd >/dev/null || [ -x /usr/sbin/sshd ] || apt-get install -y -qq openssh-server >/dev/null
id tunneltest >/dev/null 2>&1 || useradd -m -s /bin/bash tunneltest
echo tunneltest:tunnelpass | chpasswd
mkdir -p /run/sshd /etc/tunnelizer
ls /etc/ssh/ssh_host_*_key >/dev/null 2>&1 || ssh-keygen -A
cat > /etc/tunnelizer/sshd_config <<'CFG'
Port 2222
ListenAddress 127.0.0.1
HostKey /etc/ssh/ssh_host_ed25519_key
HostKey /etc/ssh/ssh_host_rsa_key
HostKey /etc/ssh/ssh_host_ecdsa_key
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowTcpForwarding yes
GatewayPorts no
AllowUsers tunneltest
PidFile /run/tunnelizer-sshd.pid
CFG
if [ -f /run/tunnelizer-sshd.pid ] && kill -0 "$(cat /run/tunnelizer-sshd.pid)" 2>/dev/null; then
	echo "tunnelizer sshd already runs on 127.0.0.1:2222"
else
	/usr/sbin/sshd -f /etc/tunnelizer/sshd_config -E /tmp/tunnelizer-sshd.log
	echo "tunnelizer sshd started on 127.0.0.1:2222"
fi
