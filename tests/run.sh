#!/usr/bin/env bash
# Builds the setup, then runs the built exe as a user would, under Xvfb, with fresh temporary HOME and working
# folders, and checks what it leaves behind. The fresh install's npm install needs the npm registry.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release || exit 1
exe=$PWD/bin/Release/net48/MelvoDex-Setup.exe
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0

# Runs the setup exe $2 with HOME and the working folder set to $1; true when it closes by itself with exit code 0.
run_setup() {
  mkdir -p "$1" && (cd "$1" && env -u XDG_DATA_HOME HOME="$1" timeout 60 xvfb-run -a mono "$2")
}

# Runs the setup like run_setup; true when it shows an error box (a window with an OK button) instead of closing, and
# its registrar (copied in first) has not run.
shows_error() {
  local install=$1/.local/share/MelvoDex-Studio
  mkdir -p "$install" && cp stubs/Cai-Dat-App-Desktop.exe "$install" && (cd "$1" && env -u XDG_DATA_HOME HOME="$1" \
    timeout 60 xvfb-run -a bash -c 'mono "$0" & until xwininfo -root -tree | grep -q "\"OK\""; do
      kill -0 $! 2> /dev/null || exit 1; sleep 0.2; done; kill $!' "$2") && [ ! -e "$install/registered.txt" ]
}

test_fresh_install() {
  local install=$tmp/install/.local/share/MelvoDex-Studio f
  mkdir -p "$install" && cp -r stubs/. "$install" || return 1
  run_setup "$tmp/install" "$exe" || return 1
  [ -d "$install/uploads" ] && [ -d "$install/videos" ] || return 1
  for f in $(cd payload && find . -type f); do cmp "payload/$f" "$install/$f" || return 1; done
  grep -qx "registered $install" "$install/registered.txt" && [ -f "$install/node_modules/playwright-core/package.json" ] ||
    return 1
  # When npm install fails (its registry refuses), the setup says so and starts nothing.
  install=$tmp/npm-fails/.local/share/MelvoDex-Studio
  mkdir -p "$install" && cp -r stubs/nodejs "$install" &&
    npm_config_registry=http://127.0.0.1:9/ npm_config_fetch_retries=0 shows_error "$tmp/npm-fails" "$exe"
}

test_in_place() {
  local dir=$tmp/in-place
  mkdir -p "$dir/node_modules/playwright-core" && cp "$exe" "$dir" && cp -r stubs/. "$dir" || return 1
  run_setup "$tmp/in-place-home" "$dir/MelvoDex-Setup.exe" || return 1
  [ ! -e "$tmp/in-place-home/.local/share/MelvoDex-Studio" ] && grep -qx "registered $dir" "$dir/registered.txt"
}

# Without Node.js in the install folder the setup downloads it: from the stand-in server, which only the setup's own
# mount namespace sees as nodejs.org, with a throwaway CA that Mono trusts for the test's HOME alone.
test_node_download() {
  local home=$tmp/download srv=$tmp/srv pkg=node-v20.18.3-win-x64 install pid ok
  install=$home/.local/share/MelvoDex-Studio
  mkdir -p "$srv/dist/v20.18.3" "$tmp/zip/$pkg" "$home" && cp stubs/nodejs/node.exe "$tmp/zip/$pkg" || return 1
  head -c 10100000 /dev/urandom > "$tmp/zip/$pkg/filler" &&
    (cd "$tmp/zip" && python3 -m zipfile -c "$srv/dist/v20.18.3/$pkg.zip" "$pkg") || return 1
  openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=test-ca -keyout "$tmp/ca.key" -out "$tmp/ca.pem" 2> /dev/null &&
    openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=nodejs.org -addext subjectAltName=DNS:nodejs.org \
      -CA "$tmp/ca.pem" -CAkey "$tmp/ca.key" -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2> /dev/null &&
    HOME=$home cert-sync --user "$tmp/ca.pem" > /dev/null && HOME=$tmp/cut-short cert-sync --user "$tmp/ca.pem" > /dev/null &&
    echo "127.0.0.1 nodejs.org" > "$tmp/hosts" || return 1
  python3 stubs/nodejs-dist-server.py "$srv" "$tmp/cert.pem" "$tmp/key.pem" 2> "$tmp/server.log" & pid=$!
  for i in $(seq 50); do ss -ltn | grep -q 127.0.0.1:443 && break; sleep 0.1; done
  export -f run_setup shows_error
  unshare -m bash -c 'mount --bind "$0" /etc/hosts && run_setup "$1" "$2"' "$tmp/hosts" "$home" "$exe"; ok=$?
  # A zip cut short can't be extracted: the setup says that Node.js could not be had, and starts nothing.
  truncate -s 10050000 "$srv/dist/v20.18.3/$pkg.zip" &&
    unshare -m bash -c 'mount --bind "$0" /etc/hosts && shows_error "$1" "$2"' "$tmp/hosts" "$tmp/cut-short" "$exe" || ok=1
  kill $pid
  [ $ok -eq 0 ] && grep -q "GET /dist/v20.18.3/$pkg.zip HTTP/1.1\" 200" "$tmp/server.log" &&
    cmp stubs/nodejs/node.exe "$install/nodejs/node.exe" && [ ! -e "$install/node_portable.zip" ] && [ ! -e "$install/$pkg" ]
}

for t in test_fresh_install test_in_place test_node_download; do
  if $t; then passed=$((passed + 1)); echo "ok: $t"; else failed=$((failed + 1)); echo "FAILED: $t"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
