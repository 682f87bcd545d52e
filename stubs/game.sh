#!/bin/sh
# Stand-in for Assetto Corsa while it runs: a process named acs (a copy of sleep) started from the
# given AC folder, so Session.Detect finds the game and its folder. Ctrl+C ends the "game".
set -e
dir="${1:?usage: stubs/game.sh AC_FOLDER}"
mkdir -p "$dir"
cp /bin/sleep "$dir/acs"
exec "$dir/acs" infinity
