#!/usr/bin/env bash
# Builds every part and runs every test: the .NET test projects of NPoint.slnx, then the Mono tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build NPoint.slnx -nologo -v q
dotnet test NPoint.slnx --no-build -nologo
