#!/usr/bin/env bash
# Builds the launcher and the stand-ins, and lays out a release folder for the website stand-in:
# Mineza Launcher.exe, BlackbeardGuardian.exe (guardian stand-in) and Game/Mineza.exe (game stand-in).
set -euo pipefail
out=${1:?usage: stubs/make-release.sh RELEASE_FOLDER}
top=$(cd "$(dirname "$0")/.." && pwd)
for project in src/Mineza.Launcher.csproj stubs/Site/Site.csproj stubs/Guardian/Guardian.csproj; do
  dotnet build "$top/$project" -v q -nologo
done
mkdir -p "$out/Game"
cp "$top/src/bin/Debug/net48/Mineza Launcher.exe" "$out/"
cp "$top/stubs/Guardian/bin/Debug/net48/BlackbeardGuardian.exe" "$out/"
cc -O2 -o "$out/Game/Mineza.exe" "$top/stubs/Game/mineza.c"
echo "release laid out in $out"
