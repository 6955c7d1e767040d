#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests or the example in a 32-bit Mono (Debian's
# armhf build under qemu-arm-static).
#   bash run.sh test                    run the tests; exits non-zero when one fails
#   bash run.sh example FILE [FRAGMENT] run the example on an ATML file
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD/.runtime

if ! command -v qemu-arm-static >/dev/null || ! command -v mono >/dev/null || [ ! -e /lib/arm-linux-gnueabihf/libc.so.6 ]; then
	dpkg --print-foreign-architectures | grep -qx armhf || dpkg --add-architecture armhf
	apt-get update
	apt-get install -y mono-devel qemu-user-static libc6:armhf libgssapi-krb5-2:armhf zlib1g:armhf
fi
if [ ! -x "$root/usr/bin/mono-sgen" ]; then
	mkdir -p "$root/debs"
	(cd "$root/debs" && apt-get download mono-runtime-sgen:armhf mono-runtime-common:armhf)
	for deb in "$root"/debs/*.deb; do dpkg -x "$deb" "$root"; done
fi
mono32() { qemu-arm-static -L "$root" "$root/usr/bin/mono-sgen" "$@"; }

case "${1:-}" in
test)
	dotnet build tests/GarvaBex.Tests -c Release
	mono32 "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/GarvaBex.Tests/bin/Release/net48/GarvaBex.Tests.dll
	;;
example)
	shift
	dotnet build examples/GarvaBex.Example -c Release >&2
	mono32 examples/GarvaBex.Example/bin/Release/net48/GarvaBex.Example.exe "$@"
	;;
*)
	echo "usage: bash run.sh test | example FILE [FRAGMENT]" >&2
	exit 2
	;;
esac
