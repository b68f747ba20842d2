/*
 * Reads, writes and clears an outline stored as text of the form "lat,lon;lat,lon" in a database
 * reached through an ODBC file DSN. The type fixed at construction picks the table, column and key
 * set: fracción outlines live in FRACCION, block and lot outlines in LOTE. Each call opens and
 * disposes its own connection and binds the stored ids as positional parameters. Reads turn the
 * text into a JSON array of {lat,lng} objects and return null on any failure. Writes and clears
 * return false with a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MapasLotes
{

    /// <summary>
    /// Result of a read: the outline as JSON (null when no valid pair is stored) and the name
    /// column.
    /// </summary>
    public class GeoDataResult
    {
        public string GeoJson { get; set; }
        public string Nombre { get; set; }
    }

    public class GeoDataService
    {
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly int _tipo;   // 1=FRACCION, 2=MANZANA, 3=LOTE
        private readonly string _fracId;
        private readonly string _manzId;
        private readonly string _loteId;

        public string DsnPath => _dsnPath;
        public string EmpId => _empId;
        public string FracId => _fracId;
        public string ManzId => _manzId;
        public string LoteId => _loteId;
        public int Tipo => _tipo;

        public GeoDataService(
            string dsnPath,
            string empId,
            int tipo,
            string fracId,
            string manzId,
            string loteId)
        {
            // Nulls become empty strings, so every id bound to a query is a string value.
            _dsnPath = dsnPath ?? string.Empty;
            _empId = empId ?? string.Empty;
            _tipo = tipo;
            _fracId = fracId ?? string.Empty;
            _manzId = manzId ?? string.Empty;
            _loteId = loteId ?? string.Empty;
        }

        public GeoDataResult LeerGeoData()
        {
            // A missing DSN file gives the same null as a missing row or an error, so callers
            // cannot tell these cases apart.
            if (!File.Exists(_dsnPath)) return null;

            try
            {
                using (var conn = new OdbcConnection($"FILEDSN={_dsnPath};"))
                using (var cmd = new OdbcCommand())
                {
                    cmd.Connection = conn;

                    // OdbcCommand binds parameters by position. The order of the AddWithValue
                    // calls must therefore match the order of the ? marks in the SQL; the names
                    // are only labels.
                    switch (_tipo)
                    {
                        case 1: // FRACCION (usa GeoData + FracId como nombre)
                            // The id column doubles as the name, so the label is the fracción id
                            // itself.
                            cmd.CommandText = "SELECT FracGeoData, FracId FROM FRACCION WHERE FracEmp = ? AND FracId = ?";
                            cmd.Parameters.AddWithValue("FracEmp", _empId);
                            cmd.Parameters.AddWithValue("FracId", _fracId);
                            break;

                        case 2: // MANZANA (usa GeoData + LoteManzana como nombre)
                            // A block's outline is repeated on every LOTE row of that block, and
                            // TOP 1 reads one of those copies. When the copies were written by
                            // this class they are equal, because saving type 2 updates all rows of
                            // the block together.
                            cmd.CommandText = "SELECT TOP 1 ManzanaGeoData, CAST(LoteManzana AS VARCHAR) AS Nombre FROM LOTE WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ?";
                            cmd.Parameters.AddWithValue("LoteEmp", _empId);
                            cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                            cmd.Parameters.AddWithValue("LoteManzana", _manzId);
                            break;


                        case 3: // LOTE (usa GeoData + LoteId como nombre)
                            cmd.CommandText = "SELECT LoteGeoData, CAST(LoteId AS VARCHAR) AS Nombre FROM LOTE WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ? AND LoteId = ?";
                            cmd.Parameters.AddWithValue("LoteEmp", _empId);
                            cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                            cmd.Parameters.AddWithValue("LoteManzana", _manzId);
                            cmd.Parameters.AddWithValue("LoteId", _loteId);
                            break;


                        default:
                            // An unknown type returns here, before any connection is opened.
                            return null;
                    }

                    conn.Open();
                    using (var rd = cmd.ExecuteReader())
                    {
                        // Only the first row is read. When there is no row, control falls through
                        // to the final null.
                        if (rd.Read())
                        {
                            var raw = rd.IsDBNull(0) ? null : rd.GetString(0);   // GeoData ("lat,lon;lat,lon")
                            var nombre = rd.IsDBNull(1) ? null : rd.GetString(1);   // Nombre

                            // GeoJson can be null while Nombre is set, when the stored text is
                            // blank or has no valid pair.
                            return new GeoDataResult
                            {
                                GeoJson = ConvertirLatLngStringAJson(raw),
                                Nombre = nombre
                            };
                        }
                    }
                }
            }
            catch
            {
                // Any driver, connection or SQL failure is swallowed here and reported as null.
                return null;
            }

            return null;
        }

        public bool GuardarGeoDataDesdeLista(IEnumerable<Coordinate> coords, out string mensaje)
        {
            mensaje = "";

            if (!File.Exists(_dsnPath))
            {
                mensaje = "No se encontró el archivo DSN.";
                return false;
            }

            try
            {
                // G17 with the invariant culture keeps full double precision and always uses a
                // dot, so the decimal point never clashes with the comma and semicolon delimiters.
                // Example: (19.5, -99.25) and (19.6, -99.3) become "19.5,-99.25;19.6,-99.3". A
                // null or empty list gives "", which a later read turns into a null outline.
                // coords is enumerated twice (by Any and then by Select).
                string raw = (coords != null && coords.Any())
                    ? string.Join(";", coords.Select(c =>
                        $"{c.lat.ToString("G17", CultureInfo.InvariantCulture)},{c.lng.ToString("G17", CultureInfo.InvariantCulture)}"))
                    : "";

                using (var conn = new OdbcConnection($"FILEDSN={_dsnPath};"))
                using (var cmd = new OdbcCommand())
                {
                    cmd.Connection = conn;

                    switch (_tipo)
                    {
                        case 1: // FRACCIÓN
                            cmd.CommandText = "UPDATE FRACCION SET FracGeoData = ? WHERE FracEmp = ? AND FracId = ?";
                            // The value is added first because its ? comes before the key
                            // placeholders.
                            cmd.Parameters.AddWithValue("FracGeoData", raw);
                            cmd.Parameters.AddWithValue("FracEmp", _empId);
                            cmd.Parameters.AddWithValue("FracId", _fracId);
                            break;

                        case 2: // MANZANA
                            // Updates every lot row of the block at once, which keeps the copies
                            // that LeerGeoData samples with TOP 1 equal.
                            cmd.CommandText = "UPDATE LOTE SET ManzanaGeoData = ? WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ?";
                            cmd.Parameters.AddWithValue("ManzanaGeoData", raw);
                            cmd.Parameters.AddWithValue("LoteEmp", _empId);
                            cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                            cmd.Parameters.AddWithValue("LoteManzana", _manzId);
                            break;

                        case 3: // LOTE
                            cmd.CommandText = "UPDATE LOTE SET LoteGeoData = ? WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ? AND LoteId = ?";
                            cmd.Parameters.AddWithValue("LoteGeoData", raw);
                            cmd.Parameters.AddWithValue("LoteEmp", _empId);
                            cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                            cmd.Parameters.AddWithValue("LoteManzana", _manzId);
                            cmd.Parameters.AddWithValue("LoteId", _loteId);
                            break;

                        default:
                            mensaje = "Tipo de destino no reconocido.";
                            return false;
                    }

                    conn.Open();
                    // Zero affected rows means no row matched the keys, and that is reported as a
                    // failure.
                    int afectadas = cmd.ExecuteNonQuery();

                    if (afectadas == 0)
                    {
                        mensaje = "No se encontró ningún registro para actualizar.";
                        return false;
                    }

                    mensaje = "Guardado exitoso.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The caller receives the exception text inside the message.
                mensaje = "Error al guardar en BD: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Follows the same flow as saving but writes a literal empty string, which LeerGeoData
        /// later reads back as a null outline.
        /// </summary>
        public bool EliminarGeoData(out string mensaje)
        {
            mensaje = "";

            if (!File.Exists(_dsnPath))
            {
                mensaje = "No se encontró el archivo DSN.";
                return false;
            }

            try
            {
                using (var conn = new OdbcConnection($"FILEDSN={_dsnPath};"))
                using (var cmd = new OdbcCommand())
                {
                    cmd.Connection = conn;

                    switch (_tipo)
                    {
                        case 1:
                            cmd.CommandText = "UPDATE FRACCION SET FracGeoData = '' WHERE FracEmp = ? AND FracId = ?";
                            cmd.Parameters.AddWithValue("FracEmp", _empId);
                            cmd.Parameters.AddWithValue("FracId", _fracId);
                            break;

                        case 2:
                            cmd.CommandText = "UPDATE LOTE SET ManzanaGeoData = '' WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ?";
                            cmd.Parameters.AddWithValue("LoteEmp", _empId);
                            cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                            cmd.Parameters.AddWithValue("LoteManzana", _manzId);
                            break;

                        case 3:
                            cmd.CommandText = "UPDATE LOTE SET LoteGeoData = '' WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ? AND LoteId = ?";
                            cmd.Parameters.AddWithValue("LoteEmp", _empId);
                            cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                            cmd.Parameters.AddWithValue("LoteManzana", _manzId);
                            cmd.Parameters.AddWithValue("LoteId", _loteId);
                            break;

                        default:
                            mensaje = "Tipo de destino no reconocido.";
                            return false;
                    }

                    conn.Open();
                    int afectadas = cmd.ExecuteNonQuery();

                    if (afectadas == 0)
                    {
                        mensaje = "No se encontró ningún registro para eliminar.";
                        return false;
                    }

                    mensaje = "Eliminación exitosa.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                mensaje = "Error al eliminar en BD: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses "lat,lon;lat,lon" text into JSON and silently skips malformed pieces. Example:
        /// "19.5,-99.25;x;19.6,-99.3;" splits into three non-empty entries, drops "x" and yields
        /// [{"lat":19.5,"lng":-99.25},{"lat":19.6,"lng":-99.3}]. Blank input, or input with no
        /// valid pair, gives null.
        /// </summary>
        private string ConvertirLatLngStringAJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var puntos = new List<object>();
            foreach (var par in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var partes = par.Split(',');
                // A piece must split into exactly two comma parts, so "19,5,-99,25" gives four
                // parts and is dropped. NumberStyles.Float allows surrounding spaces and exponents
                // but not thousands separators.
                if (partes.Length == 2 &&
                    double.TryParse(partes[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(partes[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                {
                    // No naming policy is set here, so the anonymous type's names lat and lng
                    // become the JSON keys as written.
                    puntos.Add(new { lat, lng });
                }
            }

            return puntos.Count > 0
                ? System.Text.Json.JsonSerializer.Serialize(puntos)
                : null;
        }
    }

    /// <summary>
    /// A single point. Its lower-case property names match the keys that ConvertirLatLngStringAJson
    /// writes.
    /// </summary>
    public class Coordinate
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
}
