#!/bin/sh
# Stand-in for the kiosk launcher (KioskLauncher), which lies outside this project:
# UpdateProcess starts it at the end of an upgrade; it notes that it was started in a file beside itself.
echo "[$(date '+%Y/%m/%d %H:%M:%S')] KioskLauncher started" >> "$(dirname "$0")/KioskLauncher.log"
