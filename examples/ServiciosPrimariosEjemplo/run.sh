#!/usr/bin/env bash
# Corre el ejemplo de ServiciosPrimarios: inicia el sustituto de SQL Server (esquema y semilla),
# instala Azurite (npm) y lo inicia en 127.0.0.1:10000 con datos temporales, ejecuta el ejemplo y
# detiene Azurite al salir.
set -euo pipefail
cd "$(dirname "$0")"
bash ../../stubs/SqlServer/start.sh
[ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund --loglevel=error
datos=$(mktemp -d)
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$datos" \
  --skipApiVersionCheck --silent >"$datos/azurite.log" 2>&1 &
azurite=$!
trap 'kill $azurite 2>/dev/null || true; wait $azurite 2>/dev/null || true; rm -rf "$datos"' EXIT
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break
  kill -0 $azurite 2>/dev/null || { cat "$datos/azurite.log"; exit 1; }
  sleep 0.2
done
dotnet build -nologo -v q >"$datos/build.log" 2>&1 || { cat "$datos/build.log"; exit 1; }
dotnet run --no-build
