#!/usr/bin/env bash
# Switches the SQL Server stand-in on for a copy of a program that is about to run:
#   use-stand-in.sh PROGRAM_BIN_DIR CONFIG_FILE
# copies the stand-in and Npgsql beside the program and, in that copy's configuration, replaces
# EF's SQL Server provider with the stand-in under the same invariant name, System.Data.SqlClient;
# StandInConfiguration also gives EF the stand-in's connection factory under that name.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bin=$1 config=$2
cp "$here"/bin/Debug/net48/*.dll "$bin"/
sed -i -e 's#System.Data.Entity.SqlServer.SqlProviderServices, EntityFramework.SqlServer#SqlServerStandIn.PostgresProviderServices, SqlServerStandIn#' \
  -e 's#<entityFramework>#<entityFramework codeConfigurationType="SqlServerStandIn.StandInConfiguration, SqlServerStandIn">#' "$config"
