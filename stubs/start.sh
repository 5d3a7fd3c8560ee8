#!/bin/bash
# The README's start: builds, starts the stand-ins on 127.0.0.1 with stubs/dane.json, runs the program against them
# (arguments go to the program), then shows its log and what the API received.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo
program=src/bin/Debug/net48
cat > $program/lokalne.config <<END
<appSettings>
  <add key="sql" value="Data Source=127.0.0.1,14330;User ID=sa;Password=stand-in" />
  <add key="oauth2" value="http://127.0.0.1:18080/api/oauth2/token" />
  <add key="oauth2_testowy" value="http://127.0.0.1:18080/api/oauth2/token" />
  <add key="api" value="http://127.0.0.1:18080/api/telemetry/SaveTelemetryLog" />
  <add key="api_testowy" value="http://127.0.0.1:18080/api/telemetry/SaveTelemetryLog" />
</appSettings>
END
klient=PROD; [ "$1" = /testowy ] && klient=DEV
mono stubs/Serwery/bin/Debug/net48/Serwery.exe 14330 stubs/dane.json 18080 "<${klient}_CLIENT_ID>" "<${klient}_CLIENT_SECRET>" $program/pakiety.json &
trap "kill $!" EXIT
sleep 2
mono $program/Telemetria.exe "$@"
echo "== $program/telemetria.log"; cat $program/telemetria.log
echo "== $program/konfiguracja.xml (the XPO store)"; cat $program/konfiguracja.xml
echo "== $program/pakiety.json (what the API received)"; cat $program/pakiety.json 2>/dev/null || true
