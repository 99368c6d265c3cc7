#!/bin/bash
# Stand-in device: receives one file by XMODEM (lrzsz's rx, CRC-16) on a pty that socat links
# at LINK, and writes it to FILE. rx refuses absolute paths, so it runs in FILE's folder with the
# bare name. Ends after the transfer, or when it is killed; the link goes with it.
LINK=$1
FILE=$2

cd "$(dirname "$FILE")" || exit 1
exec socat PTY,link="$LINK",raw,echo=0 EXEC:"rx -c $(basename "$FILE")"
