#!/bin/sh
# Stand-in for the ELR runner program, which can't be had here: prints one line with the time.
echo "ELR runner ran at $(date)"
