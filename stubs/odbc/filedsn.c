/*
 * STAND-IN: soporte de DSN de archivo (FILEDSN=) para Mono + unixODBC.
 *
 * El System.Data.Odbc de Mono siempre llama a SQLDriverConnectW, y unixODBC 2.3.11 ignora ahí
 * "FILEDSN=" (solo su entrada ANSI lee DSN de archivo). El administrador de drivers de Windows sí
 * lo lee. Esta biblioteca exporta solo SQLDriverConnectW: lee la sección [ODBC] del archivo
 * nombrado, pone sus claves en lugar de "FILEDSN=..." y llama al SQLDriverConnectW real de
 * libodbc.so.2. Las demás funciones ODBC se resuelven en libodbc, de la que depende.
 * Mono la usa por un <dllmap> en la configuración que arman test.sh y start.sh (MONO_CONFIG).
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Tipos de la API ODBC de unixODBC (64 bits, SQLWCHAR de 2 bytes), sin requerir unixodbc-dev. */
typedef short SQLRETURN;
typedef short SQLSMALLINT;
typedef unsigned short SQLUSMALLINT;
typedef unsigned short SQLWCHAR;
typedef void *SQLHDBC;
typedef void *SQLHWND;
#define SQL_API
#define SQL_ERROR (-1)
#define SQL_NTS (-3)

typedef SQLRETURN (*DriverConnectW)(SQLHDBC, SQLHWND, SQLWCHAR *, SQLSMALLINT, SQLWCHAR *,
                                    SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);

/* Las claves y valores de un DSN son ASCII: basta con copiar carácter por carácter. */
static char *a_texto(const SQLWCHAR *w, int largo)
{
    char *s = malloc(largo + 1);
    for (int i = 0; i < largo; i++)
        s[i] = (char)w[i];
    s[largo] = '\0';
    return s;
}

static SQLWCHAR *a_ancho(const char *s)
{
    size_t largo = strlen(s);
    SQLWCHAR *w = malloc((largo + 1) * sizeof(SQLWCHAR));
    for (size_t i = 0; i <= largo; i++)
        w[i] = (unsigned char)s[i];
    return w;
}

static char *recortar(char *s)
{
    while (*s == ' ' || *s == '\t')
        s++;
    char *fin = s + strlen(s);
    while (fin > s && (fin[-1] == ' ' || fin[-1] == '\t' || fin[-1] == '\r' || fin[-1] == '\n'))
        *--fin = '\0';
    return s;
}

/* Agrega a "destino" las líneas clave=valor de la sección [ODBC] del archivo, separadas por ';'. */
static int leer_dsn(const char *ruta, char *destino, size_t tamano)
{
    FILE *f = fopen(ruta, "r");
    if (!f)
        return 0;
    char linea[1024];
    int en_odbc = 0;
    while (fgets(linea, sizeof linea, f))
    {
        char *l = recortar(linea);
        if (*l == '[')
            en_odbc = strncasecmp(l, "[ODBC]", 6) == 0;
        else if (en_odbc && strchr(l, '=') && strlen(destino) + strlen(l) + 2 < tamano)
        {
            strcat(destino, l);
            strcat(destino, ";");
        }
    }
    fclose(f);
    return 1;
}

SQLRETURN SQL_API SQLDriverConnectW(SQLHDBC hdbc, SQLHWND hwnd, SQLWCHAR *entrada, SQLSMALLINT largo_entrada,
                                    SQLWCHAR *salida, SQLSMALLINT largo_salida, SQLSMALLINT *largo_total,
                                    SQLUSMALLINT completar)
{
    static DriverConnectW real;
    if (!real)
    {
        void *odbc = dlopen("libodbc.so.2", RTLD_NOW | RTLD_GLOBAL);
        real = odbc ? (DriverConnectW)dlsym(odbc, "SQLDriverConnectW") : NULL;
        if (!real)
            return SQL_ERROR;
    }

    int largo = 0;
    if (entrada)
        while (largo_entrada == SQL_NTS ? entrada[largo] != 0 : largo < largo_entrada)
            largo++;
    char *cadena = a_texto(entrada, largo);

    /* Cada "clave=valor;" pasa igual, salvo FILEDSN, que se reemplaza por el contenido del archivo. */
    char nueva[4096] = "";
    int hubo_dsn = 0;
    for (char *par = strtok(cadena, ";"); par; par = strtok(NULL, ";"))
    {
        char *p = recortar(par);
        if (strncasecmp(p, "FILEDSN=", 8) == 0)
            hubo_dsn = leer_dsn(recortar(p + 8), nueva, sizeof nueva);
        else if (*p && strlen(nueva) + strlen(p) + 2 < sizeof nueva)
        {
            strcat(nueva, p);
            strcat(nueva, ";");
        }
    }
    free(cadena);

    if (!hubo_dsn)
        return real(hdbc, hwnd, entrada, largo_entrada, salida, largo_salida, largo_total, completar);

    SQLWCHAR *ancha = a_ancho(nueva);
    SQLRETURN r = real(hdbc, hwnd, ancha, SQL_NTS, salida, largo_salida, largo_total, completar);
    free(ancha);
    return r;
}
