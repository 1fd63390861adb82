# Sourced by start.sh and test.sh: puts the stand-ins of stubs/ beside the exe in OUT_DIR and
# points the environment at them. Usage: . stubs/setup.sh OUT_DIR STATE_DIR
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
out=$1 state=$2
gcc -shared -fPIC -O2 -o "$out/libwinapi.so" "$stubs/winapi.c"
cp "$stubs/RequestGenerator.exe.config" "$stubs/Pkcs11Interop.dll.config" "$out/"
# The registry stand-in: the providers installed on this "machine".
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$state/registry}
mkdir -p "$MONO_REGISTRY_PATH"
cp -rn "$stubs/registry/." "$MONO_REGISTRY_PATH/"
"$stubs/token.sh" "$state" "${RG_TOKEN_LABEL:-TestToken}" "${RG_TOKEN_PIN:-1234}"
export SOFTHSM2_CONF="$state/softhsm2.conf"
export LD_LIBRARY_PATH="$state/pkcs11:$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
