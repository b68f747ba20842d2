#!/usr/bin/env bash
# Compila y arranca MapasLotes bajo Mono con sus seis argumentos:
#   ./start.sh <EmpId> <Modo> <Tipo> <FracId> <ManzId> <LoteId>
set -eo pipefail
cd "$(dirname "$0")"
source scripts/entorno.sh

preparar_entorno
# El stand-in queda corriendo para los siguientes arranques; su base es stubs/SqlServer/mapaslotes.db.
iniciar_sqlserver stubs/SqlServer/mapaslotes.db

dotnet build -nologo -v q src/MapasLotes.csproj >&2
exec mono src/bin/Debug/net48/MapasLotes.exe "$@"
