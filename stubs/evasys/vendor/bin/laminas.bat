#!/bin/sh
# Stand-in for evasys's Laminas command line (evasys itself is not here):
# it only reports the command it was given.
echo "laminas $*"
