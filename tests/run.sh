#!/usr/bin/env bash
# Builds Valnoro and runs it as a user does: each mode through the built exe under Mono. Every test
# starts and stops what it needs. The last line is "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src/Valnoro.csproj -nologo -v q >/tmp/valnoro-build.log 2>&1 || { cat /tmp/valnoro-build.log; echo "0 passed, 1 failed"; exit 1; }
EXE=$PWD/src/bin/Debug/net48/Valnoro.exe
WORK=$(mktemp -d)
export MONO_IOMAP=all HOME=$WORK/home TMPDIR=$WORK/tmp VALNORO_DATA_DIR=$WORK/data WINSPOOL_DIR=$WORK/spool
mkdir -p "$HOME" "$TMPDIR" "$WINSPOOL_DIR/Etiket"
passed=0 failed=0 pids=()

valnoro() { mono "$EXE" "$@"; }
fail() { echo "  $*"; return 1; }
# Waits up to $1 seconds for the command after it to succeed.
until_ok() { local end=$((SECONDS + $1)); shift; until "$@"; do [ $SECONDS -ge $end ] && return 1; sleep 0.3; done; }
alive() { kill -0 "$1" 2>/dev/null; }
gone() { ! alive "$1"; }
supervisor_pid() { cat "$TMPDIR"/valnoro-Local_DrareRa.*.mutex 2>/dev/null; }
cleanup() {
  valnoro --shutdown; local s; s=$(supervisor_pid); [ -n "$s" ] && until_ok 10 gone "$s"
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done
  rm -rf "$WORK"
}
trap cleanup EXIT
run() { if "$1"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi; }

self_test() {
  local out; out=$(valnoro --self-test) || fail "exit $?" || return 1
  [ "$out" = SELF_TEST_OK ] || fail "$out" || return 1
  local runtime; runtime=$(ls -d "$VALNORO_DATA_DIR"/runtime/*)
  [[ $(basename "$runtime") =~ ^[0-9a-f]{20}$ ]] || fail "folder $runtime" || return 1
  for f in node/node.exe print-worker/index.js wa-worker/index.js config.js manifest.sha256; do [ -f "$runtime/$f" ] || fail "no $f" || return 1; done
  printf x >> "$runtime/config.js"
  out=$(valnoro --self-test 2>&1) && fail "changed file passed" && return 1
  truncate -s -1 "$runtime/config.js"
  [[ $out == *"Paket dosyası değişmiş: config.js"* ]] || fail "$out"
}

supervise_and_shutdown() {
  valnoro --shutdown || fail "shutdown with none running: exit $?" || return 1
  valnoro --supervise & local first=$!; pids+=("$first")
  until_ok 10 supervisor_pid >/dev/null || fail "no supervisor" || return 1
  timeout 10 mono "$EXE" --supervise || fail "second supervisor: exit $?" || return 1
  alive "$first" || fail "first supervisor ended" || return 1
  valnoro --shutdown; until_ok 5 gone "$first" || fail "still running after shutdown"
}

raw_print() {
  head -c 4096 /dev/urandom > "$WORK/label.bin"
  valnoro --raw-print Etiket "$WORK/label.bin" || fail "exit $?" || return 1
  valnoro --raw-print Etiket "$WORK/label.bin" || fail "second: exit $?" || return 1
  [ "$(ls "$WINSPOOL_DIR/Etiket" | wc -l)" = 2 ] || fail "$(ls "$WINSPOOL_DIR/Etiket")" || return 1
  for f in "$WINSPOOL_DIR"/Etiket/*; do cmp -s "$f" "$WORK/label.bin" || fail "$f differs" || return 1; done
  rm -f "$WINSPOOL_DIR"/Etiket/*
}

raw_print_errors() {
  local out
  out=$(valnoro --raw-print Yok "$WORK/label.bin" 2>&1) && fail "missing printer passed" && return 1
  [ "$out" = "Invalid printer name" ] || fail "$out" || return 1
  for args in "Etiket $WORK/none.bin" "Etiket" "Etiket $WORK/label.bin extra"; do
    out=$(valnoro --raw-print $args 2>&1) && fail "$args passed" && return 1
    [ "$out" = "Ham yazdırma parametresi geçersiz." ] || fail "$args: $out" || return 1
  done
}

run self_test
run supervise_and_shutdown
run raw_print
run raw_print_errors
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
