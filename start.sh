#!/usr/bin/env bash
# Builds and starts the agent on this machine with the stand-ins of stubs/ (see README.md):
# the SignGate gateway on 127.0.0.1:18080, the update and file host on 127.0.0.1:18081, the
# installer's registry value and the test certificate. Stops the stand-ins when the agent ends.
set -euo pipefail
cd "$(dirname "$0")"
gateway_port=18080
host_port=18081
out=selletia.ESign.Application/bin/Release/net48

dotnet build selletia.ESign.Application/selletia.ESign.Application.csproj -c Release -v q -nologo
bash stubs/make-cert.sh
mcs -nologo -out:stubs/host/Setups/ToolUpdate/selletia.ESign.Update.exe stubs/updater.cs
bash stubs/install.sh "$out"

# Point the exe's settings at the stand-ins.
config="$out/selletia.ESign.Application.exe.config"
setting() { sed -i "s#<add key=\"$1\" value=\"[^\"]*\"#<add key=\"$1\" value=\"$2\"#" "$config"; }
setting AddressMasterServerAPIsBase "http://127.0.0.1:$gateway_port/"
setting HOST_ADDRESS_VERSION_INFO "http://127.0.0.1:$host_port/Setups/XML/version-info.xml"
setting HOST_ADDRESS "http://127.0.0.1:$host_port/Setups/"
setting HOST_ADDRESS_INTERNET "127.0.0.1"

python3 stubs/signgate.py "$gateway_port" &
gateway=$!
python3 -m http.server "$host_port" --bind 127.0.0.1 --directory stubs/host >/dev/null 2>&1 &
host=$!
errors=$(mktemp)
trap 'kill $gateway $host 2>/dev/null; rm -f "$errors"' EXIT

export MONO_IOMAP=all
# Mono's X input method support crashes now and then under Xvfb.
export MONO_WINFORMS_XIM_STYLE=disabled
agent() {
  if [ -n "${DISPLAY:-}" ]; then
    mono "$out/selletia.ESign.Application.exe"
  else
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/selletia.ESign.Application.exe"
  fi
}
# Mono's self-host now and then fails to open the service (BeginAcceptChannel); a new start works.
for try in 1 2 3 4 5 6 7 8 9 10; do
  status=0
  { agent 2>&1 >&3 3>&- | tee "$errors" >&2 3>&-; } 3>&1 || status=$?
  [ "$status" -eq 1 ] && grep -q 'HttpSelfHostServer.BeginAcceptChannel' "$errors" || exit "$status"
done
exit 1
