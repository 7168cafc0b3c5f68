#!/usr/bin/env bash
# Builds everything (the program through its tests' project) and runs all tests: the core's on
# net10.0, the program's on net48 under Mono (with Xvfb for the window test).
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/PocketPanelBridgeCore.Tests
dotnet build tests/PocketPanelBridge.Tests
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452" -name xunit.console.exe)
xvfb-run -a mono "$runner" tests/PocketPanelBridge.Tests/bin/Debug/net48/PocketPanelBridge.Tests.dll -parallel none -noshadow
