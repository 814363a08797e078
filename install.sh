#!/usr/bin/env bash
# The install step (what the Windows installer did), for one run folder: creates the databases from
# the schema in EvviRix/sql and writes the registry values the code reads (install folder,
# repository location, the policy server stand-in's URL) into Mono's registry folder. ./fk calls it
# when the run folder is not installed yet.   ./install.sh RUN_FOLDER
set -e
top="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
run="$1"
# FKSQLite.LiteDir: <data folder>/<ShortCompanyName>/<ShortProductName>/FKDB
db="$run/data/EvviRix/FK/FKDB"
mkdir -p "$db" "$run/repository"
for sql in "$top"/EvviRix/sql/FKDB*.sql; do
  file="$db/$(basename "$sql" .sql).fkdb"
  rm -f "$file"
  sqlite3 "$file" <"$sql"
done
# HKLM\SOFTWARE\<Branding RegistryPath>\Parameters, as Mono keeps it under MONO_REGISTRY_PATH.
key="$run/registry/LocalMachine/software/evvirix/fk/parameters"
mkdir -p "$key"
cat >"$key/values.xml" <<XML
<values>
<value name="InstallDir" type="string">$top/bin</value>
<value name="RepositoryDisk" type="string"></value>
<value name="RepositoryDirectory" type="string">$run/repository</value>
<value name="WebServiceURL" type="string">http://localhost:${FK_CENTRAL_PORT:-8731}/FKCentral/FKCentral.asmx</value>
<value name="LicenseURL" type="string">http://localhost:${FK_CENTRAL_PORT:-8731}/FKCentral/FKCentral.asmx</value>
</values>
XML
# HKLM\SOFTWARE\<RegistryPath>\Profiles: the users' profiles (none yet), whose temp folders the cleanup sweeps.
mkdir -p "$run/registry/LocalMachine/software/evvirix/fk/profiles"
touch "$run/installed"
