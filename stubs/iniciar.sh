#!/usr/bin/env bash
# Arranque de prueba: arma la carpeta del juego (juego/, ignorada por git) con el launcher y el
# Main.exe de stand-in, sirve stubs/servidor en 127.0.0.1 y abre el launcher apuntado ahí.
# El servidor se corta cuando el launcher se cierra.
set -eu
cd "$(dirname "$0")/.."
dotnet build src -o juego
dotnet build stubs/Main -o juego
puerto=${PUERTO:-8406}
python3 -m http.server "$puerto" --bind 127.0.0.1 --directory stubs/servidor > /dev/null 2>&1 &
servidor=$!
trap 'kill $servidor' EXIT
sleep 1
MIRINO_SERVIDOR=http://127.0.0.1:$puerto MIRINO_RESPALDO=http://127.0.0.1:$puerto MONO_IOMAP=all mono juego/LauncherCYVAREL.exe
