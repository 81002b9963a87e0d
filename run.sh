#!/usr/bin/env bash
# Builds Teste2 with its stand-ins and runs it under Mono here.
#   ./run.sh GAME_FOLDER   starts the program on the current display, with GAME_FOLDER as GamePath
#   ./run.sh --test        builds everything and runs the tests under Xvfb
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
if [ "${1:-}" = --test ]; then
  dotnet build tests/Teste2.Tests.csproj
  out=tests/bin/Debug/net48
  runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
  LD_PRELOAD="$PWD/$out/libkernel32.so" xvfb-run -a mono "$runner" "$out/Teste2.Tests.dll" -noshadow -parallel none
else
  game=$(realpath "${1:?usage: ./run.sh GAME_FOLDER | ./run.sh --test}")
  dotnet build src/Teste2.csproj
  cd src/bin/Debug/net48
  printf '[Paths]\nGamePath=%s\n' "$game" > _Config/config.ini
  LD_PRELOAD="$PWD/libkernel32.so" exec mono Teste2.exe
fi
