#!/usr/bin/env bash
# Runs DTUScaling.exe under mono against stubs/AzureStandIn (Azure SQL Database, Azure AD sign-in
# and Resource Manager) with OpDb at the tier given, in a fresh folder with the settings of
# stubs/DTUScaling.exe.config, under faketime when a date is given; then prints the program's
# output, the stand-in's log and the drafts saved.
# Usage: stubs/start.sh S3|S4 ['YYYY-MM-DD HH:MM:SS']
# AAD_PASSWORD gives the stand-in's sign-in another password than the program's.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
exe=$top/src/DTUScaling/bin/Debug/net48
standin=$top/stubs/AzureStandIn/bin/Debug/net10.0/AzureStandIn.dll
[ -f "$exe/DTUScaling.exe" ] && [ -f "$standin" ] || dotnet build "$top/DTUScaling.slnx" >&2 || exit 1
run=$(mktemp -d)
pid=
trap 'kill $pid 2>/dev/null; rm -rf "$run"' EXIT
export TZ=${TZ:-UTC} FAKETIME_DONT_FAKE_MONOTONIC=1 XDG_CONFIG_HOME=$run customTrustedHost=localhost:44300
fake=()
[ -n "${2:-}" ] && fake=(faketime "$2")
# Valid from a day before the (faked) date; mono trusts it through the run's own store.
faketime "${2:-now} 1 day ago" openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -days 3 -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
cert-sync --user --quiet "$run/cert.pem"
dotnet "$standin" --Server opserver --Database OpDb --Tier "$1" --SqlLogin dbadmin@opserver --SqlPassword '<password>' \
  --AadUser scaling.user@tenant.example --AadPassword "${AAD_PASSWORD-<password>}" \
  --SqlPort 14330 --HttpsPort 44300 --Cert "$run/cert.pem" --Key "$run/key.pem" > "$run/standin.log" 2>&1 &
pid=$!
for _ in $(seq 100); do grep -qs '^ready' "$run/standin.log" && break; sleep 0.2; done
grep -qs '^ready' "$run/standin.log" || { cat "$run/standin.log"; exit 1; }
cp "$exe"/* "$run/" && cp "$top/stubs/DTUScaling.exe.config" "$run/"
echo "== DTUScaling =="
(cd "$run" && "${fake[@]}" mono DTUScaling.exe 2>&1)
kill $pid; wait $pid
echo "== stand-in =="
cat "$run/standin.log"
echo "== Drafts =="
for f in "$run"/Drafts/*; do [ -f "$f" ] && cat "$f" && echo; done
