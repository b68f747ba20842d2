# Funciones comunes de test.sh y start.sh (se incluye con source).

instalar_dependencias()
{
    local paquetes="mono-complete xvfb"
    if ! dpkg -s $paquetes > /dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $paquetes > /dev/null
    fi
}

# WinForms bajo Mono necesita una pantalla; sin DISPLAY se usa un Xvfb propio en :99.
iniciar_xvfb()
{
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:99
        if [ ! -e /tmp/.X11-unix/X99 ]; then
            Xvfb :99 -screen 0 1280x800x24 > /dev/null 2>&1 &
            sleep 1
        fi
    fi
}
