#!/usr/bin/env bash
# BelleFen Authenticator: the names of the Zander stand-in's domain servers on 127.0.0.1
# (/etc/hosts), a Samba server on 127.0.0.1 with the NETLOGON share (logon scripts) and a "home"
# share, guest access for every account, and a CUPS server with a printer on the file server.
# The Zander server stand-in itself is started by the tests. Idempotent; run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
need=""
command -v smbd >/dev/null || [ -x /usr/sbin/smbd ] || need="$need samba"
command -v smbclient >/dev/null || need="$need smbclient"
command -v cupsd >/dev/null || [ -x /usr/sbin/cupsd ] || need="$need cups"
command -v lpstat >/dev/null || need="$need cups-client"
command -v ping >/dev/null || need="$need iputils-ping"
# No recommends: avahi-daemon and cups-browsed would announce on the network.
[ -z "$need" ] || apt-get install -y -qq --no-install-recommends $need >/dev/null

grep -q "dc1.bellefen.test" /etc/hosts || echo "127.0.0.1 dc1.bellefen.test dc1 fs1.bellefen.test fs1" >> /etc/hosts

# Samba: NETLOGON and home shares, readable by guests (unknown users map to guest).
mkdir -p /etc/bellefen /srv/bellefen/netlogon /srv/bellefen/home /run/bellefen-samba \
	/var/lib/bellefen-samba/lock /var/lib/bellefen-samba/state /var/lib/bellefen-samba/cache /var/lib/bellefen-samba/private
cat > /etc/bellefen/smb.conf <<'CFG'
[global]
  workgroup = BELLEFEN
  server role = standalone server
  interfaces = lo
  bind interfaces only = yes
  map to guest = Bad User
  guest account = nobody
  pid directory = /run/bellefen-samba
  lock directory = /var/lib/bellefen-samba/lock
  state directory = /var/lib/bellefen-samba/state
  cache directory = /var/lib/bellefen-samba/cache
  private dir = /var/lib/bellefen-samba/private
  log file = /tmp/bellefen-samba.log
  load printers = no
  disable spoolss = yes
[NETLOGON]
  path = /srv/bellefen/netlogon
  guest ok = yes
  read only = yes
[home]
  path = /srv/bellefen/home
  guest ok = yes
  read only = yes
CFG
# A Samba account (not mapped to guest) whose password holds characters that the smb:// form percent-encodes.
id erin >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin erin
printf 'Se@cret:1\nSe@cret:1\n' | smbpasswd -c /etc/bellefen/smb.conf -s -a erin >/dev/null
# One whose password holds characters that end a URL's user part or a double-quoted shell word.
id frank >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin frank
printf '%s\n' 'Fr%nk #"$1?' 'Fr%nk #"$1?' | smbpasswd -c /etc/bellefen/smb.conf -s -a frank >/dev/null
printf '@ECHO OFF\r\nECHO Logon script of the BelleFen test network\r\nNET USE H: \\\\fs1.bellefen.test\\home\r\n' > /srv/bellefen/netlogon/logon.bat
printf '@ECHO OFF\r\nECHO Common logon script\r\n' > /srv/bellefen/netlogon/common.bat
echo "Files of the BelleFen test network" > /srv/bellefen/home/readme.txt
chmod -R a+rX /srv/bellefen
if [ -f /run/bellefen-samba/smbd.pid ] && kill -0 "$(cat /run/bellefen-samba/smbd.pid)" 2>/dev/null; then
	echo "authenticator smbd already runs on 127.0.0.1:445"
else
	/usr/sbin/smbd -D -s /etc/bellefen/smb.conf
	echo "authenticator smbd started on 127.0.0.1:445"
fi

# CUPS: a printer on the file server (socket://fs1.bellefen.test) and one elsewhere.
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
	mkdir -p /run/cups
	/usr/sbin/cupsd
	for i in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.1; done
fi
lpstat -v OfficeLaser >/dev/null 2>&1 || lpadmin -p OfficeLaser -E -v socket://fs1:9100 2>/dev/null
lpstat -v LobbyPrinter >/dev/null 2>&1 || lpadmin -p LobbyPrinter -E -v socket://printer.elsewhere.test:9100 2>/dev/null
echo "authenticator cupsd runs with printers: $(lpstat -v | cut -d' ' -f3 | tr -d ':' | tr '\n' ' ')"
