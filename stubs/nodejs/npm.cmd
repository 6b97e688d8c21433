#!/bin/sh
# Stand-in for the portable Node.js's npm.cmd that the setup downloads on Windows: hands on to this machine's npm.
exec npm "$@"
