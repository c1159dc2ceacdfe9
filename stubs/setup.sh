#!/usr/bin/env bash
# Prepares this Linux machine to run SolraDor as its users' Windows would (see README.md):
# installs Mono, Xvfb and the tools, builds the Win32 stand-ins, the backend/relay replacement and
# the program, makes a local CA and a certificate for app-backend.example and relay-gateway.example
# and trusts it (update-ca-certificates also syncs Mono's store), maps both names to loopback, and
# lays out what Windows always has: the HKCU Run key and a System folder holding drivers/etc/hosts.
# Idempotent; generated files go to .state/ and run/ (both git-ignored).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
state="$root/.state"
mkdir -p "$state"

need=()
for cmd in mono:mono-complete Xvfb:xvfb openbox:openbox xdpyinfo:x11-utils xdotool:xdotool openssl:openssl gcc:gcc curl:curl; do
  command -v "${cmd%%:*}" >/dev/null || need+=("${cmd#*:}")
done
[ -f /usr/lib/mono/4.5/System.Windows.Forms.dll ] || need+=(mono-complete)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" ca-certificates ca-certificates-mono >/dev/null
fi

"$root/stubs/win32/build.sh"
dotnet build -v q -nologo "$root/stubs/server/StubServer.csproj" -o "$state/server"
dotnet build -v q -nologo "$root/src/SolraDor.csproj"

if [ ! -f "$state/server.pfx" ]; then
  cd "$state"
  # A subject of its own per CA, so that Mono's store (named by subject hash) keeps each one.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SolraDor Local Test CA $(date +%s%N)" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=app-backend.example" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:app-backend.example,DNS:relay-gateway.example\nextendedKeyUsage=serverAuth\n' > san.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey server.key -in server.crt -out server.pfx
fi
cafile=/usr/local/share/ca-certificates/solrador-local-ca-$(echo "$root" | md5sum | cut -c1-8).crt
if ! cmp -s "$state/ca.crt" "$cafile"; then
  cp "$state/ca.crt" "$cafile"
  update-ca-certificates >/dev/null 2>&1
fi

for name in app-backend.example relay-gateway.example; do
  grep -q "[[:space:]]$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done

# Backend data: a working copy of stubs/server/data, so pings and published updates stay out of git.
[ -d "$state/backend" ] || cp -r "$root/stubs/server/data" "$state/backend"

mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
# SpecialFolder.System is "" under Mono, so the hosts fix opens drivers\etc\hosts in the working
# directory; that name links to drivers/etc/hosts there (File.Exists misses the MONO_IOMAP form).
mkdir -p "$root/run/drivers/etc"
touch "$root/run/drivers/etc/hosts"
[ -L "$root/run/drivers\\etc\\hosts" ] || ln -s drivers/etc/hosts "$root/run/drivers\\etc\\hosts"
