#!/bin/bash
# Stand-in device: a modem with echo on, on a pty that socat links at LINK (default /dev/ttyUSB0),
# where the program's port list finds it. Each line it receives is echoed, then answered with
# "OK" when it starts with AT (any case) and "ERROR" when it is anything else; blank lines get
# nothing. Runs until it is killed; the link goes with it.
LINK=${1:-/dev/ttyUSB0}

answer() {
    while IFS= read -r line; do
        line=${line//$'\r'/}
        [ -z "$line" ] && continue
        printf '%s\r\n' "$line"
        if [[ ${line^^} == AT* ]]; then printf 'OK\r\n'; else printf 'ERROR\r\n'; fi
    done
}
export -f answer

exec socat PTY,link="$LINK",raw,echo=0 EXEC:"bash -c answer"
