#!/usr/bin/env bash
# End-to-end run of EdgeExtension mode under Wine, with the programs installed as on Windows
# (run-wine.sh): the Edge stand-in frames messages into CalbeRio.exe -> GalneRen.exe ->
# GaltalixBrowser.exe -> the web-app stand-in. Checks the framed replies and the programs' own logs,
# prints "N passed, N failed", and cleans up every process it started and its hosts entry.
set -u
top=$(cd "$(dirname "$0")/../.." && pwd)
if [ "$(uname -m)" != x86_64 ]; then
  echo "Skipped the Wine end-to-end run: Debian's wine64 runs x86_64 Windows programs only"
  exit 0
fi
export WINEPREFIX="$top/.wine" WINEDEBUG=-all
logs="$top/install/logs"
work=$(mktemp -d)
user=$(python3 -c 'import uuid; print(uuid.uuid4())')
pids=()
passed=0 failed=0

cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null; done
  command -v wineserver >/dev/null && wineserver -k 2>/dev/null
  grep -v ' api\.galtalix\.test$' /etc/hosts > "$work/hosts"; cat "$work/hosts" > /etc/hosts
  rm -f /usr/local/share/ca-certificates/galtalix-webapp.crt; update-ca-certificates >/dev/null 2>&1
  rm -rf "$work"
}
trap cleanup EXIT
check() { if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi; }
wait_for() { for _ in $(seq "$1"); do eval "$2" && return 0; sleep 1; done; return 1; }
reply() { python3 -c 'import json, sys; print(json.loads(sys.stdin.readlines()[int(sys.argv[1])])[sys.argv[2]] or "")' "$1" "$2" < "$work/replies"; }

# The web-app stand-in, also answering https://api.galtalix.test/ (the usage metrics), trusted by Wine.
python3 "$top/stubs/webapp/server.py" --port 8443 --api-port 443 --host api.galtalix.test > "$work/webapp.log" 2>&1 &
pids+=($!)
wait_for 20 'grep -q "^certificate: " "$work/webapp.log"' || { echo "The web-app stand-in did not start"; cat "$work/webapp.log"; exit 1; }
cp "$(sed -n 's/^certificate: //p' "$work/webapp.log")" /usr/local/share/ca-certificates/galtalix-webapp.crt
update-ca-certificates >/dev/null 2>&1
echo "127.0.0.1 api.galtalix.test" >> /etc/hosts
command -v wineserver >/dev/null && wineserver -k 2>/dev/null

rm -rf "$logs"
"$top/run-wine.sh" GalneRen:CommunicationMode=EdgeExtension GaltalixBrowser:ConsoleLogging=true SumoLogger:Enable=true SumoLogger:LogInterval=30 > "$work/galneren.out" 2>&1 &
pids+=($!)
wait_for 600 'grep -qs "Waiting for new client connection" "$logs/GalneRen.log"' || { echo "GalneRen did not start"; tail -20 "$work/galneren.out"; exit 1; }

jwt=$(python3 -c 'import base64, json, sys; p = json.dumps({"userId": sys.argv[1], "userName": "e2e", "orgId": "e2e-org", "exp": 1900000000}); print("eyJhbGciOiJub25lIn0." + base64.urlsafe_b64encode(p.encode()).decode().rstrip("=") + ".sig")' "$user")
body="\"userId\":\"$user\""
timeout 180 python3 "$top/stubs/edge/edge.py" "$top/install" \
  "{\"type\":\"galtalixId\",\"body\":{$body}}" "{\"type\":\"galtalixId\",\"body\":{$body}}" "{\"type\":\"version\",\"body\":{}}" \
  "{\"type\":\"login\",\"body\":{$body,\"jwt\":\"$jwt\",\"environment\":\"galtalix.test\",\"domain\":\"localhost:8443\"}}" \
  "{\"type\":\"ping\",\"body\":{$body}}" "{\"type\":\"logout\",\"body\":{$body}}" > "$work/replies" 2> "$work/edge.err"
cat "$work/replies"

id=$(python3 -c 'import json, sys; print(json.loads(sys.stdin.readline())["body"]["galtalixId"])' < "$work/replies")
check "galtalixId is a GUID, the same twice" '[[ "$id" =~ ^[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12}$ ]] && grep -c "\"$id\"" "$work/replies" | grep -qx 2'
check "version is version.txt's text" '[ "$(python3 -c "import json, sys; print(json.loads(sys.stdin.readlines()[2])[\"body\"][\"version\"], end=\"\")" < "$work/replies")" = "$(cat "$top/install/version.txt")" ]'
check "login succeeds" '[ "$(reply 3 status)" = success ]'
check "GaltalixBrowser starts for the user" 'grep -q "Started process" "$logs/GalneRen.log" && grep -q "Received AUTH message from server for userId: $user" "$logs/GaltalixBrowser.log"'
check "ping succeeds" '[ "$(reply 4 status)" = success ]'
check "logout succeeds" '[ "$(reply 5 status)" = success ]'
check "the page's screens binding listed the displays" 'grep -qs "Screens: \[{\"deviceName\"" "$logs/GaltalixBrowser-$user-console.log"'
check "the usage metrics reached the stand-in once" 'wait_for 10 "grep -q \"POST /api/v2/diagnostics/newrelic/insights/backgroundassistant {\" \"$work/webapp.log\"" && [ "$(grep -c "^POST /api/v2/diagnostics/newrelic/insights/backgroundassistant {\"actions\"" "$work/webapp.log")" = 1 ]'
check "GaltalixBrowser exits after logout" 'wait_for 30 "grep -q \"Stopping GaltalixBrowser process for user\" \"$logs/GaltalixBrowser.log\" && ! pgrep -f GaltalixBrowser.exe >/dev/null"'
check "CalbeRio exits after its logout reply" 'grep -q "exited with code 0" "$work/edge.err" && grep -q "Shutting down gracefully" "$logs/CalbeRio.log" && ! grep -q "Extension closed" "$logs/CalbeRio.log"'
check "GalneRen logs the start facts" 'grep -q "CPU = " "$logs/GalneRen.log" && grep -q "Starting GALTALIX $(cat "$top/install/version.txt") (x64) from " "$logs/GalneRen.log"'
check "GalneRen checks the Edge-extension registry" 'grep -q "EdgeExtensionRegistryValidationService" "$logs/GalneRen.log"'
check "each program's would-be uploads name the user" 'wait_for 40 "grep -qs $user \"$logs/sumo-GalneRen.log\"" && grep -q "users=$user@galtalix.test" "$logs/sumo-GaltalixBrowser.log" && grep -q "users=$user@galtalix.test" "$logs/sumo-CalbeRio.log"'
check "no upload carries the token" '! grep -qs "$jwt" "$logs"/sumo-*.log'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
