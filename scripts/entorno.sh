# Funciones comunes de test.sh y start.sh (se incluye con source).

instalar_dependencias()
{
    local paquetes="mono-complete xvfb unixodbc tdsodbc gcc"
    if ! dpkg -s $paquetes > /dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $paquetes > /dev/null
    fi
    # El paquete tdsodbc registra el driver "FreeTDS"; si no quedó registrado, se registra aquí.
    odbcinst -q -d -n FreeTDS > /dev/null 2>&1 || odbcinst -i -d -f /usr/share/tdsodbc/odbcinst.ini > /dev/null
}

# Stand-in del soporte de DSN de archivo: biblioteca que Mono usa en lugar de libodbc.so.2.
preparar_odbc()
{
    local raiz="$PWD/stubs/odbc"
    gcc -shared -fPIC -O2 -o "$raiz/libfiledsn.so" "$raiz/filedsn.c" -Wl,--no-as-needed -l:libodbc.so.2 -ldl
    sed 's|</configuration>|\t<dllmap dll="libodbc.so.2" target="'"$raiz"'/libfiledsn.so"/>\n&|' \
        /etc/mono/config > "$raiz/mono.config"
    export MONO_CONFIG="$raiz/mono.config"
}

# Arranca el stand-in de SQL Server en el puerto de src/CONEXION.DSN, salvo que ya escuche
# alguien ahí. Deja en SQLSERVER_PID el proceso que arrancó (vacío si no arrancó ninguno).
iniciar_sqlserver()
{
    local base="$1"
    local puerto
    puerto=$(sed -n 's/^PORT=//p' src/CONEXION.DSN | tr -d '\r')
    SQLSERVER_PID=""
    if (exec 3<> "/dev/tcp/127.0.0.1/$puerto") 2> /dev/null; then
        return 0
    fi
    dotnet build -nologo -v q stubs/SqlServer/SqlServer.csproj > /dev/null
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$puerto" db/schema.sql "$base" > /tmp/mapaslotes-sqlserver.log 2>&1 &
    SQLSERVER_PID=$!
    for _ in $(seq 50); do
        (exec 3<> "/dev/tcp/127.0.0.1/$puerto") 2> /dev/null && return 0
        sleep 0.2
    done
    echo "El stand-in de SQL Server no arrancó:" >&2
    cat /tmp/mapaslotes-sqlserver.log >&2
    return 1
}

# WinForms bajo Mono necesita una pantalla; sin DISPLAY se usa un Xvfb propio en :99 (se arranca
# salvo que ya corra, según su archivo de bloqueo).
iniciar_xvfb()
{
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:99
        if ! kill -0 $(cat /tmp/.X99-lock 2> /dev/null) 2> /dev/null; then
            Xvfb :99 -screen 0 1280x800x24 > /dev/null 2>&1 &
            sleep 1
        fi
    fi
}

# Lo que necesitan tanto las pruebas como el programa: paquetes, pantalla y ODBC.
preparar_entorno()
{
    instalar_dependencias
    iniciar_xvfb
    preparar_odbc
}
