#!/usr/bin/env bash
# Builds Valnoro and runs it as a user does: each mode through the built exe under Mono, the setup
# dialog under Xvfb through xdotool, the workers against the Valnoro stand-in. The script starts and
# stops all of these itself. The last line is "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src/Valnoro.csproj -nologo -v q >/tmp/valnoro-build.log 2>&1 || { cat /tmp/valnoro-build.log; echo "0 passed, 1 failed"; exit 1; }
EXE=$PWD/src/bin/Debug/net48/Valnoro.exe
WORK=$(mktemp -d)
export MONO_IOMAP=all HOME=$WORK/home TMPDIR=$WORK/tmp VALNORO_DATA_DIR=$WORK/data WINSPOOL_DIR=$WORK/spool
passed=0 failed=0 pids=()
mkdir -p "$HOME" "$TMPDIR" "$WINSPOOL_DIR/Etiket" "$WORK/bin"
# xdg-open only records the address the program opens.
printf '#!/bin/sh\necho "$@" >> %s/opened\n' "$WORK" > "$WORK/bin/xdg-open"; chmod +x "$WORK/bin/xdg-open"
export PATH=$WORK/bin:$PATH
PORT=$((20000 + RANDOM % 20000)) EPOSTA=ali@ornek.com SIFRE=gizli-1
export VALNORO_SUNUCU=http://127.0.0.1:$PORT
Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$WORK/display" 2>/dev/null & pids+=($!)
node stubs/valnoro-server.js $PORT $EPOSTA $SIFRE >/dev/null & pids+=($!)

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
until_ok 10 test -s "$WORK/display" && export DISPLAY=:$(cat "$WORK/display")
ANAHTAR=$(until_ok 10 curl -sf -X POST "$VALNORO_SUNUCU/api/giris" -d "{\"eposta\":\"$EPOSTA\",\"sifre\":\"$SIFRE\"}" | sed 's/.*"anahtar":"\([0-9a-f]*\)".*/\1/')
api() { curl -s -X "$1" "$VALNORO_SUNUCU$2" -H "Authorization: Bearer $ANAHTAR" ${3:+-d "$3"}; }
# Prints the durum of item $2 of queue $1.
durum() { api GET "/api/$1" | node -e "console.log(JSON.parse(require('fs').readFileSync(0))[$2 - 1].durum)"; }
logs() { cat "$VALNORO_DATA_DIR"/logs/$1.log 2>/dev/null; }
ready_count() { logs "$1" | grep -c "Kuyruk izleniyor"; }
credentials() { md5sum 2>/dev/null < "$VALNORO_DATA_DIR/state/credentials.bin"; }

# Starts the setup dialog, types the e-mail and the password and presses the button.
dialog() {
  mono "$EXE" & dialog_pid=$!; pids+=("$dialog_pid")
  until_ok 20 xdotool search --name "^Valnoro Kurulum$" >/dev/null || return 1
  sleep 1; xdotool type "$1"; xdotool key Tab; [ -z "${2:-}" ] || xdotool type "$2"; xdotool key Return
}
# Waits up to $1 seconds for the dialog's answer, closes it and prints "ok" or "hata".
answer() {
  local end=$((SECONDS + $1)) result=none
  while [ $SECONDS -lt $end ] && [ $result = none ]; do
    if xdotool search --name "^Kurulum tamamlanamad" >/dev/null; then result=hata
    elif [ "$(xdotool search --name "^Valnoro Kurulum$" | wc -l)" -ge 2 ]; then result=ok
    else sleep 0.3; fi
  done
  xdotool key Return; echo $result
}
end_dialog() { kill "$dialog_pid" 2>/dev/null; wait "$dialog_pid" 2>/dev/null; }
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

dialog_rejects_bad_input() {
  for input in "ali-ornek.com x" "$EPOSTA"; do
    dialog $input; local got; got=$(answer 20); end_dialog
    [ "$got" = hata ] || fail "$input: $got" || return 1
  done
  [ -z "$(credentials)" ] || fail "a login was saved" || return 1
  [ -z "$(supervisor_pid)" ] || fail "a supervisor started"
}

# LANG=C: the workers' UTF-8 output must still be read as UTF-8, or the failure is only a timeout.
wrong_password_without_login() {
  LANG=C LC_ALL=C dialog $EPOSTA yanlis; local got; got=$(answer 30); end_dialog
  [ "$got" = hata ] || fail "answer: $got" || return 1
  [ -z "$(credentials)" ] || fail "the wrong login stayed saved"
}

# Runs the setup dialog with the good login through to its success box and closes that.
setup_ok() { dialog $EPOSTA $SIFRE && [ "$(answer 60)" = ok ] && until_ok 10 gone "$dialog_pid"; }

good_login() {
  setup_ok || fail "no success box" || return 1
  wait "$dialog_pid" || fail "dialog exit $?" || return 1
  [ "$(ready_count print-worker)" = 1 ] && [ "$(ready_count wa-worker)" = 1 ] || fail "logs: $(logs '*')" || return 1
  grep -qx "https://valnoro.example" "$WORK/opened" || fail "opened: $(cat "$WORK/opened")" || return 1
  alive "$(supervisor_pid)" || fail "no supervisor"
}

whatsapp_waits_for_qr() {
  api POST /api/whatsapp '{"telefon":"905551112233","metin":"Siparişiniz hazır"}' >/dev/null
  until_ok 10 eval 'api GET /api/whatsapp/qr | grep -q "\"qr\":\"2@"' || fail "no QR: $(api GET /api/whatsapp/qr)" || return 1
  sleep 3
  [ "$(durum whatsapp 1)" = bekliyor ] || fail "message: $(api GET /api/whatsapp)" || return 1
  [ ! -e "$VALNORO_DATA_DIR/state/wa-oturum" ] || fail "a session folder without a link"
}

print_jobs() {
  printf '^XA^FDEtiket\0\377^XZ' > "$WORK/label.zpl"
  local veri; veri=$(base64 -w0 "$WORK/label.zpl")
  api POST /api/yazdirma "{\"yazici\":\"Etiket\",\"veri\":\"$veri\"}" >/dev/null
  api POST /api/yazdirma "{\"yazici\":\"Yok\",\"veri\":\"$veri\"}" >/dev/null
  until_ok 20 eval '[ "$(durum yazdirma 2)" != bekliyor ]'
  [ "$(durum yazdirma 1)" = yazdirildi ] || fail "job 1: $(api GET /api/yazdirma)" || return 1
  cmp -s "$WORK/label.zpl" "$WINSPOOL_DIR/Etiket/1.prn" || fail "printed bytes differ" || return 1
  api GET /api/yazdirma | grep -q '"id":2,"durum":"hata","hata":"Invalid printer name"' || fail "job 2: $(api GET /api/yazdirma)"
}

workers_restart() {
  local worker; worker=$(pgrep -P "$(supervisor_pid)" -f print-worker) || fail "no print worker" || return 1
  kill "$worker"
  until_ok 20 eval '[ "$(ready_count print-worker)$(ready_count wa-worker)" = 22 ]' || fail "logs: $(logs '*')"
}

wrong_password_keeps_login() {
  local before; before=$(credentials)
  LANG=C LC_ALL=C dialog $EPOSTA yanlis; local got; got=$(answer 30); end_dialog
  [ "$got" = hata ] || fail "answer: $got" || return 1
  [ "$(credentials)" = "$before" ] || fail "the saved login changed" || return 1
  until_ok 20 eval 'logs print-worker | sed "0,/Giriş yapılamadı/d" | grep -q "Kuyruk izleniyor" && logs wa-worker | sed "0,/Giriş yapılamadı/d" | grep -q "Kuyruk izleniyor"' || fail "workers did not come back: $(logs '*')"
}

shutdown_stops_workers() {
  local supervisor workers; supervisor=$(supervisor_pid); workers=$(pgrep -P "$supervisor")
  valnoro --shutdown
  until_ok 10 gone "$supervisor" || fail "supervisor still running" || return 1
  for w in $workers; do until_ok 5 gone "$w" || fail "worker $w still running" || return 1; done
}

# The phone scans the QR: the link opens and the waiting message goes out.
whatsapp_link_and_send() {
  WHATSAPP_TELEFON=905551112233 setup_ok || fail "no success box" || return 1
  until_ok 15 eval '[ "$(durum whatsapp 1)" = gonderildi ]' || fail "message: $(api GET /api/whatsapp)" || return 1
  grep -qx '{"jid":"905551112233@s.whatsapp.net","text":"Siparişiniz hazır"}' "$VALNORO_DATA_DIR/state/wa-oturum/giden.jsonl" || fail "sent: $(cat "$VALNORO_DATA_DIR/state/wa-oturum/giden.jsonl")"
}

whatsapp_session_reused() {
  local qr; qr=$(api GET /api/whatsapp/qr)
  valnoro --shutdown; until_ok 10 eval '! supervisor_pid >/dev/null'
  setup_ok || fail "no success box" || return 1
  api POST /api/whatsapp '{"telefon":"905551112233","metin":"Kargoya verildi"}' >/dev/null
  until_ok 15 eval '[ "$(durum whatsapp 2)" = gonderildi ]' || fail "message: $(api GET /api/whatsapp)" || return 1
  [ "$(api GET /api/whatsapp/qr)" = "$qr" ] || fail "a new QR was shown"
}

html_job_without_browser() {
  api POST /api/yazdirma '{"yazici":"Etiket","html":"<h1>Sipariş 42</h1>"}' >/dev/null
  api POST /api/yazdirma "{\"yazici\":\"Etiket\",\"veri\":\"$(base64 -w0 "$WORK/label.zpl")\"}" >/dev/null
  until_ok 20 eval '[ "$(durum yazdirma 4)" = yazdirildi ]' || fail "the worker stopped: $(api GET /api/yazdirma)" || return 1
  api GET /api/yazdirma | grep -q '"id":3,"durum":"hata","hata":"HTML yazdırmak için Chrome, Edge veya Chromium bulunamadı."' || fail "job 3: $(api GET /api/yazdirma)"
}

# Debian's chromium, registered where FindBrowser looks (Mono keeps the registry under ~/.mono).
html_job_with_browser() {
  local key="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/chromium.exe"
  mkdir -p "$key"; printf '<values>\n<value name="" type="string">%s</value>\n</values>\n' "$(command -v chromium)" > "$key/values.xml"
  kill "$(pgrep -P "$(supervisor_pid)" -f print-worker)"
  until_ok 20 eval '[ "$(ready_count print-worker)" = 2 ]' || fail "no restart: $(logs print-worker)" || return 1
  api POST /api/yazdirma '{"yazici":"Etiket","html":"<h1>Sipariş 42</h1>"}' >/dev/null
  until_ok 30 eval '[ "$(durum yazdirma 5)" != bekliyor ]'
  [ "$(durum yazdirma 5)" = yazdirildi ] || fail "job 5: $(api GET /api/yazdirma)" || return 1
  [ "$(head -c 4 "$WINSPOOL_DIR/Etiket/3.prn")" = %PDF ] || fail "printed: $(head -c 20 "$WINSPOOL_DIR/Etiket/3.prn")"
}

run self_test
run supervise_and_shutdown
run raw_print
run raw_print_errors
run dialog_rejects_bad_input
run wrong_password_without_login
run good_login
run whatsapp_waits_for_qr
run print_jobs
run workers_restart
run wrong_password_keeps_login
run shutdown_stops_workers
run whatsapp_link_and_send
run whatsapp_session_reused
run html_job_without_browser
run html_job_with_browser
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
