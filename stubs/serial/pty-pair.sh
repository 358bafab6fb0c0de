#!/usr/bin/env bash
# Makes a linked pseudo-terminal pair in the current folder: COM<n>, the port the plug-in opens
# (Mono opens a PortName relative to the working folder), and DEV<n>, the device stand-in's end.
# Runs until stopped. Usage: pty-pair.sh <n>
set -eu
n=${1:?usage: pty-pair.sh <n>}
exec socat "pty,rawer,link=COM$n" "pty,rawer,link=DEV$n"
