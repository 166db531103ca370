#!/usr/bin/env bash
# Makes the test certificates once and puts them into Mono's stores of the current user:
#  - "Jan Testowy", self-signed, into My with its private key, and beside it one whose Subject has no CN;
#  - CN=localhost for the gateway stand-in's HttpListener on port $EDEKLARACJE_TEST_PORT (48443);
#  - both into the trusted roots (cert-sync keeps that store equal to the bundle it is given).
# Run again, it leaves the stores as after one run. Prints the thumbprint of "Jan Testowy".
set -euo pipefail
port=${EDEKLARACJE_TEST_PORT:-48443}
dir="$HOME/.config/edeklaracje-test"
mkdir -p "$dir" "$HOME/.config/.mono/httplistener"
cd "$dir"

if [ ! -f c.pfx ] || ! openssl x509 -checkend 86400 -noout -in c.pem >/dev/null; then
    # New certificates replace the earlier ones in My.
    for old in $(certmgr -list -c My 2>/dev/null | awk '/Subject Name:.*(CN=Jan Testowy|O=Bez Nazwy)/ { mine = 1 } /Unique Hash:/ { if (mine) print $3; mine = 0 }'); do
        certmgr -del -c My "$old" >/dev/null
    done
    openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 365 -subj "/CN=Jan Testowy/O=Firma/C=PL" 2>/dev/null
    openssl pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    openssl req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -outform DER -out nocn.cer -days 365 -subj "/O=Bez Nazwy/C=PL" 2>/dev/null
fi
certmgr -add -c My nocn.cer >/dev/null
certmgr -add -c -p test My c.pfx >/dev/null
certmgr -importKey -c -p test My c.pfx >/dev/null

if [ ! -f lc.pem ] || ! openssl x509 -checkend 86400 -noout -in lc.pem >/dev/null; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout lk.pem -out lc.pem -days 365 -subj "/CN=localhost" 2>/dev/null
fi
openssl x509 -in lc.pem -outform DER -out "$HOME/.config/.mono/httplistener/$port.cer"
openssl rsa -in lk.pem -outform PVK -pvk-none -out "$HOME/.config/.mono/httplistener/$port.pvk" 2>/dev/null
cat c.pem lc.pem > trusted.pem
cert-sync --user trusted.pem >/dev/null

echo "Test certificate CN=Jan Testowy: $(openssl x509 -in c.pem -noout -fingerprint -sha1 | sed 's/.*=//; s/://g')"
