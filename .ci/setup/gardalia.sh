#!/bin/sh
# Gardalia: a test certificate authority and the TLS certificate of the server stand-in
# (stubs/GardaliaServer). The client accepts a server whose chain verifies, so the authority is
# added to the system's trusted certificates. Idempotent.
set -e
DIR=/etc/gardalia-server
command -v openssl >/dev/null 2>&1 && [ -d /usr/local/share/ca-certificates ] || apt-get install -y openssl ca-certificates
mkdir -p "$DIR" /usr/local/share/ca-certificates
if [ ! -f "$DIR/server.pfx" ]; then
	cd "$DIR"
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Gardalia Test CA" \
		-addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
		-keyout ca.key -out ca.crt
	openssl req -newkey rsa:2048 -nodes -subj "/CN=Gardalia Internet Limited" -keyout server.key -out server.csr
	printf 'basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:localhost,IP:127.0.0.1\n' > server.ext
	openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt
	openssl pkcs12 -export -inkey server.key -in server.crt -out server.pfx -passout pass:
fi
if [ ! -f /usr/local/share/ca-certificates/gardalia-test-ca.crt ]; then
	cp "$DIR/ca.crt" /usr/local/share/ca-certificates/gardalia-test-ca.crt
	update-ca-certificates
fi
