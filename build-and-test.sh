#!/bin/sh
# Builds every part and stand-in into install/ and runs all tests (WinForms under Xvfb).
set -e
cd "$(dirname "$0")"
dotnet build ZaldeVio.slnx
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
LD_LIBRARY_PATH="$PWD/install" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Tests.dll
