#!/usr/bin/env bash
# Builds every part and runs every test: the .NET test projects of NPoint.slnx, then the Mono tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build NPoint.slnx -nologo -v q
dotnet test NPoint.slnx --no-build -nologo
# The settings tool (net48) is tested on Mono under Xvfb with xunit's console runner; its test
# project stays out of NPoint.slnx, since dotnet test cannot run net48 tests on Linux.
dotnet build tests/NPointConfigurationManager.Tests/NPointConfigurationManager.Tests.csproj -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/NPointConfigurationManager.Tests/bin/Debug/net48/NPointConfigurationManager.Tests.dll -noshadow
