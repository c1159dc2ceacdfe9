#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-ins and replacements, and runs every test
# under Mono. The tests get a HOME of their own (.state/testhome), so the Mono registry and the
# WinINet stand-in's settings they change are not the user's.
set -euo pipefail
source "$(dirname "$0")/stubs/env.sh"
# Names the proxy tests route to; they resolve to loopback like the servers' names.
for name in tunnel-target.example cdn-target.example; do
  grep -q "[[:space:]]$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
dotnet build -v q -nologo "$root/tests/SolraDor.Tests"
testhome="$root/.state/testhome"
rm -rf "$testhome"
mkdir -p "$testhome/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run" "$testhome/work/drivers/etc"
ln -s drivers/etc/hosts "$testhome/work/drivers\\etc\\hosts"
export SOLRADOR_TEST_WORKDIR="$testhome/work"
DOTNET_CLI_HOME="$HOME" HOME="$testhome" dotnet test --no-build "$root/tests/SolraDor.Tests" "$@"
