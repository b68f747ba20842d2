// STAND-IN DE SQL SERVER (no es SQL Server).
// Servidor TDS 7.4 mínimo para desarrollo y pruebas en Linux: escucha en 127.0.0.1, habla la
// parte del protocolo que usa el driver ODBC FreeTDS (prelogin sin cifrado, login, lotes SQL,
// RPC sp_executesql y ATTENTION) y entrega cada sentencia a SQLite (Microsoft.Data.Sqlite).
// Solo reescribe lo que SQLite no tiene: "SELECT TOP n ..." pasa a "SELECT ... LIMIT n".
// Todo lo que devuelve sale de SQLite; las columnas viajan como NVARCHAR.
//
// Uso: dotnet SqlServer.dll <puerto> <schema.sql> <archivo.db>
// Si el archivo de base no existe, lo crea y ejecuta el schema.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Uso: SqlServer <puerto> <schema.sql> <archivo.db>");
                Environment.Exit(2);
            }

            int puerto = int.Parse(args[0], CultureInfo.InvariantCulture);
            string cadena = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(args[2]) }.ToString();

            if (!File.Exists(args[2]))
            {
                using (var conn = new SqliteConnection(cadena))
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();
                    cmd.CommandText = File.ReadAllText(args[1]);
                    cmd.ExecuteNonQuery();
                }
            }

            // This stub binds only to the loopback address, so no other machine can connect,
            // unlike a SQL Server instance listening on its network addresses.
            var listener = new TcpListener(IPAddress.Loopback, puerto);
            listener.Start();
            Console.WriteLine("SQL Server stand-in escuchando en 127.0.0.1:" + puerto);

            while (true)
            {
                TcpClient cliente = listener.AcceptTcpClient();
                var hilo = new Thread(() => new Sesion(cliente, cadena).Atender()) { IsBackground = true };
                hilo.Start();
            }
        }
    }

    /// <summary>
    /// Resultado de una sentencia: columnas y filas (null si no devuelve filas) y la cantidad de
    /// filas afectadas o leídas.
    /// </summary>
    internal class Resultado
    {
        public string[] Columnas;
        public List<string[]> Filas;
        public long Cantidad;
    }

    internal class Sesion
    {
        private const byte PaqueteLote = 0x01, PaqueteRpc = 0x03, PaqueteRespuesta = 0x04;
        private const byte PaqueteAtencion = 0x06, PaqueteLogin = 0x10, PaquetePrelogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        private const int TamanoPaquete = 4096;
        private const int MaxCaracteresNVarChar = 4000;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly object CerrojoBase = new object();
        private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)[\s;]*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly TcpClient _cliente;
        private readonly NetworkStream _red;
        private readonly SqliteConnection _base;
        private readonly Dictionary<int, string> _preparadas = new Dictionary<int, string>();
        private int _ultimoHandle;

        public Sesion(TcpClient cliente, string cadena)
        {
            _cliente = cliente;
            _red = cliente.GetStream();
            _base = new SqliteConnection(cadena);
        }

        public void Atender()
        {
            try
            {
                _base.Open();
                while (LeerMensaje(out byte tipo, out byte[] datos))
                {
                    switch (tipo)
                    {
                        case PaquetePrelogin: ResponderPrelogin(); break;
                        case PaqueteLogin: ResponderLogin(datos); break;
                        case PaqueteLote: ResponderLote(datos); break;
                        case PaqueteRpc: ResponderRpc(datos); break;
                        // ATTENTION is acknowledged at once with a DONE carrying the attention
                        // bit; nothing is cancelled, because each statement has already finished
                        // before the next message is read.
                        case PaqueteAtencion: Enviar(Done(0xFD, DoneAttn, 0)); break;
                        // An unknown packet type ends the whole connection here, rather than
                        // producing a protocol error token.
                        default: throw new InvalidDataException("Tipo de paquete no soportado: " + tipo);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is SocketException)
            {
                Console.Error.WriteLine("Conexión terminada: " + ex.Message);
            }
            finally
            {
                _base.Dispose();
                _cliente.Dispose();
            }
        }

        // ---- Paquetes ----------------------------------------------------------------------

        /// <summary>
        /// Lee un mensaje completo: uno o más paquetes hasta el bit de fin de mensaje.
        /// </summary>
        private bool LeerMensaje(out byte tipo, out byte[] datos)
        {
            var mensaje = new MemoryStream();
            tipo = 0;
            byte estado;
            do
            {
                byte[] cabecera = new byte[8];
                if (!LeerExacto(cabecera))
                {
                    datos = null;
                    return false;
                }
                tipo = cabecera[0];
                estado = cabecera[1];
                int largo = (cabecera[2] << 8) | cabecera[3];
                byte[] cuerpo = new byte[largo - 8];
                if (!LeerExacto(cuerpo))
                {
                    throw new IOException("Paquete incompleto.");
                }
                mensaje.Write(cuerpo, 0, cuerpo.Length);
            }
            while ((estado & 0x01) == 0);

            datos = mensaje.ToArray();
            return true;
        }

        private bool LeerExacto(byte[] buffer)
        {
            int leidos = 0;
            while (leidos < buffer.Length)
            {
                int n = _red.Read(buffer, leidos, buffer.Length - leidos);
                if (n == 0)
                {
                    if (leidos == 0) return false;
                    throw new IOException("Conexión cerrada a mitad de paquete.");
                }
                leidos += n;
            }
            return true;
        }

        /// <summary>
        /// Envía una respuesta partida en paquetes del tamaño negociado.
        /// </summary>
        private void Enviar(byte[] datos)
        {
            int maximo = TamanoPaquete - 8;
            int posicion = 0;
            byte numero = 1;
            do
            {
                int largo = Math.Min(maximo, datos.Length - posicion);
                bool ultimo = posicion + largo >= datos.Length;
                byte[] paquete = new byte[largo + 8];
                paquete[0] = PaqueteRespuesta;
                paquete[1] = (byte)(ultimo ? 0x01 : 0x00);
                paquete[2] = (byte)((largo + 8) >> 8);
                paquete[3] = (byte)(largo + 8);
                paquete[6] = numero++;
                Buffer.BlockCopy(datos, posicion, paquete, 8, largo);
                _red.Write(paquete, 0, paquete.Length);
                posicion += largo;
            }
            while (posicion < datos.Length);
        }

        // ---- Prelogin y login --------------------------------------------------------------

        private void ResponderPrelogin()
        {
            // Opciones: VERSION (6 bytes) y ENCRYPTION = 0x02 (no soportado), luego el terminador.
            var r = new Escritor();
            r.Byte(0x00); r.UShortBE(11); r.UShortBE(6);
            r.Byte(0x01); r.UShortBE(17); r.UShortBE(1);
            r.Byte(0xFF);
            r.Bytes(new byte[] { 16, 0, 0x10, 0x00, 0, 0 });
            r.Byte(0x02);
            Enviar(r.ToArray());
        }

        private void ResponderLogin(byte[] login)
        {
            // LOGIN7: el nombre de la base está en el offset/largo de los bytes 68 y 70.
            int desde = BitConverter.ToUInt16(login, 68);
            // Any login is accepted: user name and password are ignored, and the database name is
            // only echoed back, never checked, whereas SQL Server rejects bad credentials or an
            // unknown database.
            int caracteres = BitConverter.ToUInt16(login, 70);
            string baseDatos = caracteres > 0 ? Encoding.Unicode.GetString(login, desde, caracteres * 2) : "master";

            var r = new Escritor();
            EnvChange(r, 1, Encoding.Unicode.GetBytes(baseDatos), true);
            EnvChange(r, 7, Collation, false);
            // The packet size is always announced as 4096, whatever size the client asked for in
            // LOGIN7, whereas SQL Server answers with a size based on the client's request.
            EnvChange(r, 4, Encoding.Unicode.GetBytes(TamanoPaquete.ToString(CultureInfo.InvariantCulture)), true);

            byte[] programa = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            r.Byte(0xAD);
            r.UShort((ushort)(1 + 4 + 1 + programa.Length + 4));
            r.Byte(1);
            r.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            r.Byte((byte)(programa.Length / 2));
            r.Bytes(programa);
            r.Bytes(new byte[] { 16, 0, 0x10, 0x00 });
            r.Bytes(Done(0xFD, 0, 0));
            Enviar(r.ToArray());
        }

        /// <summary>
        /// ENVCHANGE: valor nuevo y viejo; los de texto llevan su largo en caracteres, los binarios en
        /// bytes.
        /// </summary>
        private static void EnvChange(Escritor r, byte tipo, byte[] nuevo, bool esTexto)
        {
            r.Byte(0xE3);
            r.UShort((ushort)(1 + 1 + nuevo.Length + 1));
            r.Byte(tipo);
            r.Byte((byte)(esTexto ? nuevo.Length / 2 : nuevo.Length));
            r.Bytes(nuevo);
            r.Byte(0);
        }

        // ---- Lotes SQL y RPC ---------------------------------------------------------------

        private void ResponderLote(byte[] datos)
        {
            int inicio = (int)BitConverter.ToUInt32(datos, 0); // ALL_HEADERS
            string sql = Encoding.Unicode.GetString(datos, inicio, datos.Length - inicio);
            Enviar(Ejecutar(sql, new List<string>(), null, false));
        }

        private void ResponderRpc(byte[] datos)
        {
            var l = new Lector(datos);
            l.Posicion = (int)l.UInt();  // ALL_HEADERS
            ushort largoNombre = l.UShort();
            string procedimiento = largoNombre == 0xFFFF
                ? l.UShort().ToString(CultureInfo.InvariantCulture)
                : Encoding.Unicode.GetString(l.Bytes(largoNombre * 2));
            l.UShort(); // OptionFlags

            var valores = new List<string>();
            while (l.Posicion < datos.Length)
            {
                l.Bytes(l.Byte() * 2); // nombre del parámetro
                l.Byte();              // StatusFlags
                valores.Add(l.Valor());
            }

            // Por id o por nombre: 10 = sp_executesql (sentencia, definición de parámetros, valores),
            // 13 = sp_prepexec (handle de salida, definición, sentencia, valores), 12 = sp_execute
            // (handle, valores) y 15 = sp_unprepare (handle).
            switch (procedimiento.ToLowerInvariant())
            {
                case "10":
                case "sp_executesql":
                    Enviar(Ejecutar(valores[0], valores.GetRange(2, valores.Count - 2), null));
                    break;
                case "13":
                case "sp_prepexec":
                    // Handles are counted per connection starting at 1, so a handle from one
                    // session means nothing in another.
                    int handle = ++_ultimoHandle;
                    _preparadas[handle] = valores[2];
                    Enviar(Ejecutar(valores[2], valores.GetRange(3, valores.Count - 3), handle));
                    break;
                case "12":
                case "sp_execute":
                    Enviar(_preparadas.TryGetValue(int.Parse(valores[0], CultureInfo.InvariantCulture), out string sql)
                        ? Ejecutar(sql, valores.GetRange(1, valores.Count - 1), null)
                        : Error("Handle de sentencia preparada inválido: " + valores[0], 0xFE));
                    break;
                case "15":
                case "sp_unprepare":
                    _preparadas.Remove(int.Parse(valores[0], CultureInfo.InvariantCulture));
                    Enviar(FinProcedimiento(null));
                    break;
                default:
                    Enviar(Error("Procedimiento no soportado por el stand-in: " + procedimiento, 0xFE));
                    break;
            }
        }

        /// <summary>
        /// Ejecuta en SQLite y arma la respuesta. En un RPC (esRpc) cada resultado cierra con
        /// DONEINPROC y el procedimiento con RETURNSTATUS, el handle de salida de sp_prepexec si lo
        /// hay, y DONEPROC; en un lote, con DONE.
        /// </summary>
        private byte[] Ejecutar(string sql, List<string> parametros, int? handle, bool esRpc = true)
        {
            List<Resultado> resultados;
            try
            {
                resultados = Consultar(sql, parametros);
            }
            catch (SqliteException ex)
            {
                return Error(ex.Message, esRpc ? (byte)0xFE : (byte)0xFD);
            }

            var r = new Escritor();
            for (int i = 0; i < resultados.Count; i++)
            {
                Resultado res = resultados[i];
                if (res.Columnas != null)
                {
                    EscribirFilas(r, res);
                }
                bool ultimo = i == resultados.Count - 1;
                r.Bytes(Done(esRpc ? (byte)0xFF : (byte)0xFD, (ushort)(DoneCount | (ultimo && !esRpc ? 0 : DoneMore)), res.Cantidad));
            }
            if (esRpc)
            {
                r.Bytes(FinProcedimiento(handle));
            }
            return r.ToArray();
        }

        /// <summary>
        /// RETURNSTATUS 0, el RETURNVALUE del handle (INTN de 4 bytes) si lo hay, y DONEPROC.
        /// </summary>
        private static byte[] FinProcedimiento(int? handle)
        {
            var r = new Escritor();
            r.Byte(0x79);
            r.Int(0);
            if (handle != null)
            {
                r.Byte(0xAC);
                r.UShort(0);
                r.Byte(7);
                r.Bytes(Encoding.Unicode.GetBytes("@handle"));
                r.Byte(0x01);
                r.Int(0);
                r.UShort(0);
                r.Byte(0x26);
                r.Byte(4);
                r.Byte(4);
                r.Int(handle.Value);
            }
            r.Bytes(Done(0xFE, 0, 0));
            return r.ToArray();
        }

        private List<Resultado> Consultar(string sql, List<string> parametros)
        {
            // Only a leading SELECT TOP followed by plain digits is rewritten; TOP (n), PERCENT,
            // WITH TIES or a TOP inside a subquery, which SQL Server accepts, reach SQLite
            // unchanged and fail there.
            Match top = Top.Match(sql);
            if (top.Success)
            {
                sql = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            }

            var resultados = new List<Resultado>();
            // One static lock is shared by every session, so statements from different connections
            // run strictly one at a time, unlike SQL Server's concurrent execution.
            lock (CerrojoBase)
            {
                using (var cmd = _base.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < parametros.Count; i++)
                    {
                        // FreeTDS reescribe cada ? como @P1..@Pn; SQLite los enlaza por nombre.
                        cmd.Parameters.AddWithValue("@P" + (i + 1), (object)parametros[i] ?? DBNull.Value);
                    }

                    // Se lee todo antes de responder, para no dejar abierta una lectura.
                    using (var lector = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (lector.FieldCount == 0) continue;
                            var res = new Resultado { Columnas = new string[lector.FieldCount], Filas = new List<string[]>() };
                            for (int c = 0; c < lector.FieldCount; c++)
                            {
                                res.Columnas[c] = lector.GetName(c);
                            }
                            while (lector.Read())
                            {
                                var fila = new string[lector.FieldCount];
                                for (int c = 0; c < fila.Length; c++)
                                {
                                    fila[c] = lector.IsDBNull(c) ? null : Convert.ToString(lector.GetValue(c), CultureInfo.InvariantCulture);
                                }
                                res.Filas.Add(fila);
                            }
                            res.Cantidad = res.Filas.Count;
                            resultados.Add(res);
                        }
                        while (lector.NextResult());

                        if (resultados.Count == 0)
                        {
                            resultados.Add(new Resultado { Cantidad = Math.Max(lector.RecordsAffected, 0) });
                        }
                    }
                }
            }
            return resultados;
        }

        /// <summary>
        /// COLMETADATA y ROW: cada columna es NVARCHAR(4000), o NVARCHAR(MAX) (valores en PLP) si
        /// algún valor es más largo.
        /// </summary>
        private static void EscribirFilas(Escritor r, Resultado res)
        {
            var esMax = new bool[res.Columnas.Length];
            foreach (string[] fila in res.Filas)
            {
                for (int c = 0; c < fila.Length; c++)
                {
                    esMax[c] |= fila[c] != null && fila[c].Length > MaxCaracteresNVarChar;
                }
            }

            r.Byte(0x81);
            r.UShort((ushort)res.Columnas.Length);
            for (int c = 0; c < res.Columnas.Length; c++)
            {
                r.Int(0);          // UserType
                r.UShort(0x0001);  // Nullable
                r.Byte(0xE7);
                r.UShort(esMax[c] ? (ushort)0xFFFF : (ushort)(MaxCaracteresNVarChar * 2));
                r.Bytes(Collation);
                byte[] nombre = Encoding.Unicode.GetBytes(res.Columnas[c]);
                r.Byte((byte)(nombre.Length / 2));
                r.Bytes(nombre);
            }

            foreach (string[] fila in res.Filas)
            {
                r.Byte(0xD1);
                for (int c = 0; c < fila.Length; c++)
                {
                    byte[] valor = fila[c] == null ? null : Encoding.Unicode.GetBytes(fila[c]);
                    if (!esMax[c])
                    {
                        r.UShort(valor == null ? (ushort)0xFFFF : (ushort)valor.Length);
                        if (valor != null) r.Bytes(valor);
                    }
                    else if (valor == null)
                    {
                        r.Long(-1);
                    }
                    else
                    {
                        r.Long(valor.Length);
                        if (valor.Length > 0)
                        {
                            r.Int(valor.Length);
                            r.Bytes(valor);
                        }
                        r.Int(0);
                    }
                }
            }
        }

        private static byte[] Done(byte token, ushort estado, long cantidad)
        {
            var r = new Escritor();
            r.Byte(token);
            r.UShort(estado);
            r.UShort(0);
            r.Long(cantidad);
            return r.ToArray();
        }

        /// <summary>
        /// Token ERROR de clase 16 seguido de un DONE (o DONEPROC) con el bit de error.
        /// </summary>
        private static byte[] Error(string mensaje, byte tokenDone)
        {
            byte[] texto = Encoding.Unicode.GetBytes(mensaje);
            byte[] servidor = Encoding.Unicode.GetBytes("standin");
            var r = new Escritor();
            r.Byte(0xAA);
            r.UShort((ushort)(4 + 1 + 1 + 2 + texto.Length + 1 + servidor.Length + 1 + 4));
            // Every error goes out as number 50000, class 16, state 1, from server "standin",
            // whatever its cause; SQL Server sends the specific error number instead.
            r.Int(50000);
            r.Byte(1);
            r.Byte(16);
            r.UShort((ushort)(texto.Length / 2));
            r.Bytes(texto);
            r.Byte((byte)(servidor.Length / 2));
            r.Bytes(servidor);
            r.Byte(0);
            r.Int(1);
            r.Bytes(Done(tokenDone, DoneError, 0));
            return r.ToArray();
        }
    }

    /// <summary>
    /// Escribe enteros little-endian (salvo los BE del prelogin) en un buffer.
    /// </summary>
    internal class Escritor
    {
        private readonly MemoryStream _m = new MemoryStream();

        public void Byte(byte b) => _m.WriteByte(b);
        public void Bytes(byte[] b) => _m.Write(b, 0, b.Length);
        public void UShort(ushort v) => Bytes(BitConverter.GetBytes(v));
        public void UShortBE(ushort v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public void Long(long v) => Bytes(BitConverter.GetBytes(v));
        public byte[] ToArray() => _m.ToArray();
    }

    /// <summary>
    /// Lee los parámetros de un RPC. Tipos que manda FreeTDS: NTEXT y NVARCHAR (también MAX en PLP)
    /// para texto, e INTN para el handle de las sentencias preparadas.
    /// </summary>
    internal class Lector
    {
        private readonly byte[] _d;
        public int Posicion;

        public Lector(byte[] datos) { _d = datos; }

        public byte Byte() => _d[Posicion++];
        public ushort UShort() { ushort v = BitConverter.ToUInt16(_d, Posicion); Posicion += 2; return v; }
        public uint UInt() { uint v = BitConverter.ToUInt32(_d, Posicion); Posicion += 4; return v; }
        public ulong ULong() { ulong v = BitConverter.ToUInt64(_d, Posicion); Posicion += 8; return v; }

        public byte[] Bytes(int n)
        {
            byte[] b = new byte[n];
            Buffer.BlockCopy(_d, Posicion, b, 0, n);
            Posicion += n;
            return b;
        }

        public string Valor()
        {
            byte tipo = Byte();
            switch (tipo)
            {
                case 0x63: // NTEXT
                {
                    UInt();
                    Bytes(5);
                    uint largo = UInt();
                    if (largo == 0xFFFFFFFF) return null;
                    byte[] b = Bytes((int)largo);
                    return Encoding.Unicode.GetString(b);
                }
                case 0xE7: // NVARCHAR
                {
                    ushort maximo = UShort();
                    Bytes(5);
                    byte[] b = maximo == 0xFFFF ? LeerPlp() : LeerCorto();
                    return b == null ? null : Encoding.Unicode.GetString(b);
                }
                case 0x26: // INTN
                {
                    Byte();
                    int largo = Byte();
                    if (largo == 0) return null;
                    byte[] b = Bytes(largo);
                    long v = largo == 1 ? b[0] : largo == 2 ? BitConverter.ToInt16(b, 0)
                        : largo == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                    return v.ToString(CultureInfo.InvariantCulture);
                }
                default:
                    throw new InvalidDataException("Tipo de parámetro no soportado: 0x" + tipo.ToString("X2"));
            }
        }

        private byte[] LeerCorto()
        {
            ushort largo = UShort();
            return largo == 0xFFFF ? null : Bytes(largo);
        }

        private byte[] LeerPlp()
        {
            if (ULong() == ulong.MaxValue) return null;
            var m = new MemoryStream();
            for (uint trozo = UInt(); trozo != 0; trozo = UInt())
            {
                m.Write(Bytes((int)trozo), 0, (int)trozo);
            }
            return m.ToArray();
        }
    }
}
