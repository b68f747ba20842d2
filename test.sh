#!/usr/bin/env bash
# Instala lo necesario (paquetes de Debian), compila y corre todas las pruebas.
# Imprime al final una línea "N passed, N failed" y sale con error si alguna falla.
set -eo pipefail
cd "$(dirname "$0")"
source scripts/entorno.sh

preparar_entorno
base_pruebas="/tmp/mapaslotes-pruebas-$$.db"
iniciar_sqlserver "$base_pruebas"
trap '[ -n "$SQLSERVER_PID" ] && kill "$SQLSERVER_PID"; rm -f "$base_pruebas"' EXIT

dotnet build -nologo -v q src/MapasLotes.csproj
set +e
dotnet test tests/MapasLotes.Tests -nologo 2>&1 | tee /tmp/mapaslotes-test.log
codigo=$?
set -e
resumen=$(grep -E '(Passed|Failed)!' /tmp/mapaslotes-test.log | tail -1)
pasaron=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<< "$resumen")
fallaron=$(sed -nE 's/.*Failed: *([0-9]+).*/\1/p' <<< "$resumen")
omitidas=$(sed -nE 's/.*Skipped: *([0-9]+).*/\1/p' <<< "$resumen")
linea="${pasaron:-0} passed, ${fallaron:-0} failed"
[ "${omitidas:-0}" != "0" ] && linea="$linea, $omitidas skipped"
echo "$linea"
[ "$codigo" -eq 0 ] && [ -n "$pasaron" ] && [ "${fallaron:-0}" = "0" ]
