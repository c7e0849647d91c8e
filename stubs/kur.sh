#!/usr/bin/env bash
# Testlerin ve yer tutucuların (stand-in) ihtiyaç duyduğu Debian paketlerini kurar.
set -euo pipefail
paketler=(python3 openssl fonts-liberation softhsm2 opensc)
eksik=()
for p in "${paketler[@]}"; do
    dpkg -s "$p" >/dev/null 2>&1 || eksik+=("$p")
done
if [ ${#eksik[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${eksik[@]}"
fi
# Pkcs11Interop "libdl" adını açar; Debian 12 yalnızca libdl.so.2 taşır.
libdl=$(ls /usr/lib/*-linux-gnu/libdl.so.2 | head -n 1)
[ -e "${libdl%.2}" ] || ln -s "$libdl" "${libdl%.2}"
