#!/usr/bin/env bash
# Builds the program and runs all its tests: bash stubs/run-tests.sh [dotnet test arguments].
# The tracker tests drive HeadTracker against a device stand-in on a pseudo-terminal. For that
# the script builds ptyshim.c (lets SerialPort open a pty) and runs the tests as root in a private
# mount namespace with an empty tmpfs over /sys/class/tty, where the stand-in lists its port.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
shim="$root/stubs/obj/ptyshim.so"
mkdir -p "$root/stubs/obj"
gcc -shared -fPIC -O2 -o "$shim" "$root/stubs/ptyshim.c" -ldl
exec unshare -m bash -c 'mount -t tmpfs tmpfs /sys/class/tty && LD_PRELOAD="$0" exec dotnet test "$1/tests/PiHeadTracker.Tests" "${@:2}"' "$shim" "$root" "$@"
