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

# The update server's stand-in (stubs/update-server) answers for callator.pl on this machine, with a
# self-signed certificate that only this run trusts. The tests write its files into GALMELIA_UPDATE_ROOT.
run="$PWD/.test-run"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=callator.pl \
    -addext subjectAltName=DNS:callator.pl -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
grep -qE '^127\.0\.0\.1[[:space:]](.*[[:space:]])?callator\.pl([[:space:]]|$)' /etc/hosts || echo '127.0.0.1 callator.pl' >> /etc/hosts
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export GALMELIA_UPDATE_ROOT="$run/update-server"
mkdir -p "$GALMELIA_UPDATE_ROOT"
python3 stubs/update-server/server.py "$GALMELIA_UPDATE_ROOT" "$port" "$run/cert.pem" "$run/key.pem" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export GALMELIA_UPDATE_MANIFEST="https://callator.pl:$port/update.json"
export SSL_CERT_FILE="$run/cert.pem"

dotnet test tests/GalmeLia.Tests --no-build
