#!/bin/bash
# Builds and runs the tests; installs Mono, dig and iproute2 from Debian's packages when missing.
set -e
cd "$(dirname "$0")"
if ! command -v mono-service >/dev/null || ! command -v dig >/dev/null || ! command -v ip >/dev/null || ! command -v dnssec-signzone >/dev/null || ! command -v tcpdump >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete bind9-dnsutils bind9-utils iproute2 tcpdump >/dev/null
fi
dotnet test tests/Security.Tests
