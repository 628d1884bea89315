#!/bin/sh
# Stand-in for the game client Kernel/Pal.exe, for running EvdaLin.exe off Windows.
# It writes the arguments and working directory it was started with to
# pal-started.txt in that directory, stays up a few seconds, and exits 0.
{
  echo "args: $*"
  echo "cwd: $(pwd)"
} > pal-started.txt
sleep 3
exit 0
