#!/usr/bin/env bash
# Testlerin ve yer tutucuların (stand-in) ihtiyaç duyduğu Debian paketlerini kurar.
set -euo pipefail
paketler=(python3 openssl fonts-liberation)
eksik=()
for p in "${paketler[@]}"; do
    dpkg -s "$p" >/dev/null 2>&1 || eksik+=("$p")
done
if [ ${#eksik[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${eksik[@]}"
fi
