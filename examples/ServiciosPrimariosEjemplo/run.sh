#!/usr/bin/env bash
# Corre el ejemplo de ServiciosPrimarios: inicia el sustituto de SQL Server (esquema y semilla),
# instala Azurite (npm) y lo inicia en 127.0.0.1:10000 con datos temporales, inicia el sustituto de
# los sitios de registro (stubs/RegistrosWeb: portal ADRES y página RUI) en 127.0.0.1:5300, deja que
# Playwright encuentre el Chromium de Debian (lo instala si falta), ejecuta el ejemplo y detiene
# Azurite y el sustituto al salir.
set -euo pipefail
cd "$(dirname "$0")"
bash ../../stubs/SqlServer/start.sh
command -v chromium >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null; }
[ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund --loglevel=error
datos=$(mktemp -d)
dotnet build -nologo -v q >"$datos/build.log" 2>&1 && dotnet build ../../stubs/RegistrosWeb -nologo -v q >>"$datos/build.log" 2>&1 \
  || { cat "$datos/build.log"; exit 1; }
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$datos" \
  --skipApiVersionCheck --silent >"$datos/azurite.log" 2>&1 &
azurite=$!
dotnet ../../stubs/RegistrosWeb/bin/Debug/net10.0/RegistrosWeb.dll --urls http://127.0.0.1:5300 >"$datos/registros.log" 2>&1 &
registros=$!
trap 'kill $azurite $registros 2>/dev/null || true; wait $azurite $registros 2>/dev/null || true; rm -rf "$datos"' EXIT
for puerto in 10000 5300; do
  for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$puerto) 2>/dev/null && break
    kill -0 $azurite $registros 2>/dev/null || { cat "$datos"/*.log; exit 1; }
    sleep 0.2
  done
done
# El lanzamiento de AbrirPaginaRUIAsync (headless, sin ruta) busca el chrome-headless-shell de la
# revisión que trae Microsoft.Playwright bajo PLAYWRIGHT_BROWSERS_PATH: allí queda el de Debian.
revision=$(node -p "require('./bin/Debug/net10.0/.playwright/package/browsers.json').browsers.find(b => b.name == 'chromium-headless-shell').revision")
case "$(uname -m)" in aarch64|arm64) plataforma=linux-arm64 ;; *) plataforma=linux64 ;; esac
export PLAYWRIGHT_BROWSERS_PATH="$datos/navegadores"
mkdir -p "$PLAYWRIGHT_BROWSERS_PATH/chromium_headless_shell-$revision/chrome-headless-shell-$plataforma"
ln -s "$(command -v chromium)" "$PLAYWRIGHT_BROWSERS_PATH/chromium_headless_shell-$revision/chrome-headless-shell-$plataforma/chrome-headless-shell"
dotnet run --no-build
