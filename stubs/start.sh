#!/usr/bin/env bash
# The start command: runs WelviFen here with the stand-ins of stubs/ until Ctrl+C.
# Usage: stubs/start.sh [FOLDER] [PORT] (defaults: ./service beside stubs/, 11108). It builds WelviFen,
# lays out FOLDER (stubs/layout.sh), starts hosts.py on PORT for the soft-key server and the platforms,
# serving the packages put in FOLDER/Platform/<host name>/ (sk5.platform.example, sk4.platform.example),
# and runs `mono WelviFen.exe` in the foreground. Its log is in FOLDER/Log/.
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
svc=${1:-$repo/service}
port=${2:-11108}

dotnet build "$repo/src/WelviFen.csproj" -nologo -v quiet
bash "$repo/stubs/layout.sh" "$svc" "$port" "$repo/src/bin/Debug/net48"
svc=$(cd "$svc" && pwd)
mkdir -p "$svc/Platform/sk5.platform.example" "$svc/Platform/sk4.platform.example"

python3 "$repo/stubs/hosts.py" "$port" "$svc/Platform" &
hosts=$!
trap 'kill $hosts' EXIT

cd "$svc"
MONO_PATH="$repo/stubs/bin" LD_PRELOAD="$repo/stubs/bin/libkernel32.so" MONO_IOMAP=all \
    MONO_REGISTRY_PATH="$svc/Registry" mono WelviFen.exe
