# Sourced by run.sh and test.sh: sets up the machine (stubs/setup.sh), starts the backend/relay
# replacement when it isn't answering, and a virtual display with a window manager when none is set.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
bash "$root/stubs/setup.sh"
export LD_LIBRARY_PATH="$root/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
export STUB_DATA_DIR="${STUB_DATA_DIR:-$root/.state/backend}" STUB_CERT="$root/.state/server.pfx"
if ! curl -sf -o /dev/null https://app-backend.example/api/isp; then
  setsid -f dotnet "$root/.state/server/StubServer.dll" >> "$root/.state/server.log" 2>&1 < /dev/null
  for _ in $(seq 50); do curl -sf -o /dev/null https://app-backend.example/api/isp && break; sleep 0.2; done
fi
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  if ! xdpyinfo -display :77 >/dev/null 2>&1; then
    rm -f /tmp/.X11-unix/X77 /tmp/.X77-lock
    setsid -f Xvfb :77 -screen 0 1280x1024x24 >/dev/null 2>&1 < /dev/null
    sleep 1
    # A window manager, as a desktop has, so that minimize and restore take effect.
    setsid -f openbox >/dev/null 2>&1 < /dev/null
  fi
fi
