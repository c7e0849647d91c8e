#!/usr/bin/env bash
# AKİS akıllı kartının (PKCS#11) yer tutucusu: Debian'ın softhsm2 belirtecinde, bilinen PIN'li bir
# "kart" kurar; RSA-2048 anahtar ve kendinden imzalı sertifika aynı CKA_ID (01) ile yazılır.
# Anahtarın PEM kopyası klasörde kalır: e-imza uygulaması yer tutucusu onunla imzalar.
# Kullanım: bash stubs/kart_kur.sh [klasör]   (PIN: AHG_KART_PIN, varsayılan 123456)
# Çıktıdaki export satırları uygulamayı/testleri bu karta yönlendirir.
set -euo pipefail
klasor=$(mkdir -p "${1:-$HOME/.ahg-kart}" && cd "${1:-$HOME/.ahg-kart}" && pwd)
pin=${AHG_KART_PIN:-123456}
kutuphane=/usr/lib/softhsm/libsofthsm2.so
export SOFTHSM2_CONF="$klasor/softhsm2.conf"
if [ ! -f "$klasor/sertifika.pem" ]; then
    mkdir -p "$klasor/belirtecler"
    printf 'directories.tokendir = %s/belirtecler\nobjectstore.backend = file\nlog.level = ERROR\n' "$klasor" > "$SOFTHSM2_CONF"
    softhsm2-util --init-token --free --label "AHG Kart" --pin "$pin" --so-pin 87654321 >/dev/null
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -utf8 -keyout "$klasor/anahtar.pem" -out "$klasor/sertifika.pem" \
        -subj "/C=TR/serialNumber=11111111110/CN=AYŞE YILMAZ" 2>/dev/null
    openssl pkcs8 -topk8 -nocrypt -in "$klasor/anahtar.pem" -outform DER -out "$klasor/anahtar.der"
    openssl x509 -in "$klasor/sertifika.pem" -outform DER -out "$klasor/sertifika.der"
    pkcs11-tool --module "$kutuphane" --login --pin "$pin" --write-object "$klasor/anahtar.der" --type privkey --id 01 --label "AHG" >/dev/null
    pkcs11-tool --module "$kutuphane" --login --pin "$pin" --write-object "$klasor/sertifika.der" --type cert --id 01 --label "AHG" >/dev/null
fi
echo "export SOFTHSM2_CONF=$SOFTHSM2_CONF"
echo "export AHG_PKCS11_KUTUPHANESI=$kutuphane"
