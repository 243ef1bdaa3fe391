#!/bin/sh
# Stand-in for the web browser at sign-in, for --sign-in-with: opens the address the launcher gives
# and follows the website's redirect back to the launcher's loopback callback, as a browser would
# once the player has signed in.
exec curl -sS -L -o /dev/null "$1"
