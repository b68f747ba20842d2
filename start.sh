#!/usr/bin/env bash
# Compila y arranca MapasLotes bajo Mono con sus seis argumentos:
#   ./start.sh <EmpId> <Modo> <Tipo> <FracId> <ManzId> <LoteId>
set -eo pipefail
cd "$(dirname "$0")"
source scripts/entorno.sh

instalar_dependencias
iniciar_xvfb

dotnet build -nologo -v q src/MapasLotes.csproj >&2
exec mono src/bin/Debug/net48/MapasLotes.exe "$@"
