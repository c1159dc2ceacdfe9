#!/usr/bin/env bash
# Starts SolraDor as a user would (arguments such as --tray are passed on), with the stand-ins and
# replacements from stubs/ running. Run it as root: setup edits /etc/hosts and the trusted CAs.
set -euo pipefail
source "$(dirname "$0")/stubs/env.sh"
cd "$root/run"
exec mono "$root/src/bin/Debug/net48/SolraDor.exe" "$@"
