#!/usr/bin/env bash
# Corre el ejemplo de las librerías de seguridad heredadas: instala el driver ODBC de PostgreSQL si falta,
# inicia el sustituto de SQL Server (recarga esquema y semilla) y ejecuta el ejemplo.
set -euo pipefail
cd "$(dirname "$0")/../.."
if ! odbcinst -q -d -n "PostgreSQL Unicode" >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq odbc-postgresql unixodbc >/dev/null
fi
bash stubs/SqlServer/start.sh
dotnet run --project examples/SeguridadEjemplo
