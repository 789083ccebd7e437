#!/bin/bash
# Stand-in for serial hardware: a virtual null-modem line. socat joins two pty ends,
# /tmp/ttyUTLight0 (the host's) and /tmp/ttyUTLight1 (the controller's); ptyioctl.so, built here
# from ptyioctl.c, lets Mono open them. With a command, runs it with LD_PRELOAD set while the line
# is up and then ends the line; without one, keeps the line up until stopped.
set -e
STUBS="$(cd "$(dirname "$0")" && pwd)"
gcc -shared -fPIC -o "$STUBS/ptyioctl.so" "$STUBS/ptyioctl.c" -ldl
rm -f /tmp/ttyUTLight0 /tmp/ttyUTLight1
socat pty,raw,echo=0,link=/tmp/ttyUTLight0 pty,raw,echo=0,link=/tmp/ttyUTLight1 &
SOCAT=$!
trap 'kill $SOCAT' EXIT
while [ ! -e /tmp/ttyUTLight1 ]; do sleep 0.1; done
if [ $# -eq 0 ]; then
    wait $SOCAT
else
    LD_PRELOAD="$STUBS/ptyioctl.so" "$@"
fi
