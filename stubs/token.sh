#!/usr/bin/env bash
# Stand-in for the PKCS#11 token: prepares a SoftHSM2 token in STATE_DIR and a folder of links,
# named after each PKCS#11 library the program knows, to SoftHSM2's library.
# Usage: stubs/token.sh STATE_DIR LABEL USER_PIN
# Then: SOFTHSM2_CONF=STATE_DIR/softhsm2.conf and STATE_DIR/pkcs11 on LD_LIBRARY_PATH.
set -euo pipefail
state=$1 label=$2 pin=$3
mkdir -p "$state/tokens" "$state/pkcs11"
export SOFTHSM2_CONF="$state/softhsm2.conf"
[ -f "$SOFTHSM2_CONF" ] || printf 'directories.tokendir = %s\nobjectstore.backend = file\n' "$state/tokens" > "$SOFTHSM2_CONF"
if ! softhsm2-util --show-slots | grep -q 'Initialized: *yes'; then
    softhsm2-util --init-token --free --label "$label" --pin "$pin" --so-pin "$pin$pin" >/dev/null
fi
for dll in acospkcs11.dll gclib.dll eTPKCS11.dll acos5evopkcs11.dll eps2003csp11.dll; do
    ln -sf /usr/lib/softhsm/libsofthsm2.so "$state/pkcs11/$dll"
done
