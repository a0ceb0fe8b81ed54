#!/usr/bin/env bash
# The test command: builds the solution and the native stubs, then runs the tests inside a fresh
# network namespace whose veth NIC bru0 (198.51.100.1/24) carries the BRU stand-in (shared/DESIGN.md).
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
make -C stubs/faxsend
make -C stubs/winmm
dotnet build HikariDenwaFaxTester.slnx
unshare -n bash -c '
  set -e
  ip link set lo up
  ip link add bru0 type veth peer name bru1
  ip addr add 198.51.100.1/24 dev bru0
  ip link set bru0 up
  ip link set bru1 up
  dotnet test tests --no-build'
