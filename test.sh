#!/usr/bin/env bash
# The one test command: installs what the tests need, then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

# The program keeps its settings, log and downloaded updates under LocalApplicationData;
# on Linux that follows XDG_DATA_HOME, so the tests never touch the user's own files.
export XDG_DATA_HOME="$PWD/.test-run/data"
mkdir -p "$XDG_DATA_HOME"

# PowerShell is the host that the program runs commands in: the .NET tool, kept in the checkout.
if [ ! -x .tools/pwsh ]; then
    dotnet tool install --tool-path .tools PowerShell --version 7.6.10
fi
export PATH="$PWD/.tools:$PATH"

dotnet build tests/GalmeLia.Tests
dotnet test tests/GalmeLia.Tests --no-build
