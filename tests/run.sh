#!/bin/bash
# Builds RenreRa and runs its tests under Mono, in a virtual X display, with HOME a temporary
# folder, and the storage emulator running. As root: smtp.mail.example is pointed at this
# machine, where the mail test listens.
set -e
cd "$(dirname "$0")/.."
grep -q " smtp.mail.example" /etc/hosts || echo "127.0.0.1 smtp.mail.example" >> /etc/hosts
dotnet build tests
bash stubs/azurite.sh
HOME=$(mktemp -d) xvfb-run -a dotnet test tests --no-build
