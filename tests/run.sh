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

test_fresh_install() {
  local install=$tmp/install/.local/share/MelvoDex-Studio f
  mkdir -p "$install" && cp -r stubs/. "$install" || return 1
  run_setup "$tmp/install" "$exe" || return 1
  [ -d "$install/uploads" ] && [ -d "$install/videos" ] || return 1
  for f in $(cd payload && find . -type f); do cmp "payload/$f" "$install/$f" || return 1; done
  grep -qx "registered $install" "$install/registered.txt" || return 1
  for i in $(seq 300); do [ -f "$install/node_modules/playwright-core/package.json" ] && return 0; sleep 1; done
  return 1
}

test_in_place() {
  local dir=$tmp/in-place
  mkdir -p "$dir/node_modules/playwright-core" && cp "$exe" "$dir" && cp -r stubs/. "$dir" || return 1
  run_setup "$tmp/in-place-home" "$dir/MelvoDex-Setup.exe" || return 1
  [ ! -e "$tmp/in-place-home/.local/share/MelvoDex-Studio" ] && grep -qx "registered $dir" "$dir/registered.txt"
}

for t in test_fresh_install test_in_place; do
  if $t; then passed=$((passed + 1)); echo "ok: $t"; else failed=$((failed + 1)); echo "FAILED: $t"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
