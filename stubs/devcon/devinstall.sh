#!/usr/bin/env bash
# Starts devinstall here, under Mono, with the stand-in for devcon.exe (this folder) on PATH and
# OemVista.inf in its working folder. The registry is Mono's file-backed one in $MONO_REGISTRY_PATH
# (default ~/.mono/registry); the network adapter class key, which every Windows machine has, is
# created there when it is missing. Usage: devinstall.sh install|remove [id]
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin/run"
dotnet build -nologo -v q "$here/devcon.csproj" -o "$out" >/dev/null
dotnet build -nologo -v q "$here/../../devinstall/devinstall.csproj" -o "$out" >/dev/null
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.mono/registry}"
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/class/{4d36e972-e325-11ce-bfc1-08002be10318}"
cd "$out"
PATH="$out:$PATH" exec mono devinstall.exe "$@"
