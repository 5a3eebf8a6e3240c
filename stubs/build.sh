#!/usr/bin/env bash
# STAND-IN build: the CryptoAPI stand-in (libcapistub.so) and the token maker (mktoken), from Debian's libssl-dev.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libcapistub.so capistub.c -lcrypto -ldl
gcc -O2 -Wall -o bin/mktoken mktoken.c -lcrypto
