#!/bin/bash
# Stand-in for the program's Azure Table storage account: starts the storage emulator azurite
# (npm package azurite 3.35.0) on 127.0.0.1:10002, which UseDevelopmentStorage=true names, and
# creates the tables BralarexSoftwareUser and BralarexSoftware. Given a version, it also writes
# the latest version row: PartitionKey "RenreRa", RowKey "", Versione.
# Usage: bash stubs/azurite.sh [version]
set -e
ACCOUNT=devstoreaccount1
# The emulator's well-known development key.
KEY=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==

if ! (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; then
    nohup azurite-table --tableHost 127.0.0.1 --tablePort 10002 --inMemoryPersistence --disableTelemetry --silent >/dev/null 2>&1 &
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null && break; sleep 0.2; done
fi

# Sends a request signed with SharedKeyLite: $1 method, $2 resource, $3 JSON body.
richiesta() {
    local data firma
    data=$(LC_ALL=C date -u '+%a, %d %b %Y %H:%M:%S GMT')
    firma=$(printf '%s\n/%s/%s/%s' "$data" "$ACCOUNT" "$ACCOUNT" "$2" \
        | openssl dgst -sha256 -mac HMAC -macopt "hexkey:$(echo "$KEY" | base64 -d | od -An -vtx1 | tr -d ' \n')" -binary | base64 -w0)
    curl -s -o /dev/null -w '%{http_code} ' -X "$1" "http://127.0.0.1:10002/$ACCOUNT/$2" \
        -H "x-ms-date: $data" -H "x-ms-version: 2019-02-02" -H "Authorization: SharedKeyLite $ACCOUNT:$firma" \
        -H "Content-Type: application/json" -H "Accept: application/json;odata=nometadata" --data "$3"
}

richiesta POST Tables '{"TableName":"BralarexSoftwareUser"}'
richiesta POST Tables '{"TableName":"BralarexSoftware"}'
if [ -n "$1" ]; then
    richiesta PUT "BralarexSoftware(PartitionKey='RenreRa',RowKey='')" "{\"Versione\":\"$1\"}"
fi
echo
