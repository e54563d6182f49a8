#!/bin/bash
# Stand-in for the smart card: makes a SoftHSM2 token (a real PKCS#11 token) named EIMZA with user
# PIN 1234, an RSA key and a self-signed certificate whose subject holds a CN and serialNumber =
# TCKN 12345678901, key and certificate under one CKA_ID. Run again, it replaces the card.
set -e
ETIKET=EIMZA
PIN=1234
TCKN=12345678901
MODUL=/usr/lib/softhsm/libsofthsm2.so
GECICI=$(mktemp -d)
trap 'rm -rf "$GECICI"' EXIT

softhsm2-util --delete-token --token $ETIKET >/dev/null 2>&1 || true
softhsm2-util --init-token --free --label $ETIKET --so-pin 5678 --pin $PIN >/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Deneme Kisi/serialNumber=$TCKN/C=TR" \
    -keyout "$GECICI/anahtar.pem" -outform DER -out "$GECICI/sertifika.der" 2>/dev/null
softhsm2-util --import "$GECICI/anahtar.pem" --token $ETIKET --label imza --id 01 --pin $PIN >/dev/null
pkcs11-tool --module $MODUL --token-label $ETIKET --login --pin $PIN \
    --write-object "$GECICI/sertifika.der" --type cert --id 01 --label imza >/dev/null
echo "Kart hazir: $ETIKET, PIN $PIN, TCKN $TCKN"
