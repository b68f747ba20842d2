/*
 * Reads the other lots of the same company, fraction and block from the LOTE table over an ODBC
 * file DSN, skipping the lot being edited, and returns each one's name and parsed coordinates as
 * LoteInfo items. The constructor only stores the filter values. Ejecutar opens the connection,
 * binds the four positional parameters, reads the rows and passes each stored geo text to
 * ParsearCoordenadas. Rows without usable coordinates are dropped. A missing DSN file gives an
 * empty list, and a failed query gives whatever rows were read before the error.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;

namespace MapasLotes
{
    /// <summary>
    /// Obtiene los lotes existentes (nombre + coordenadas) de una misma Fracción y Manzana,
    /// excluyendo el LOTE en edición, para superponerlos en el mapa.
    /// </summary>
    internal class ObtenerOtrosLotes
    {
        /// <summary>
        /// Path to a file DSN; Ejecutar checks that the file exists before it tries to connect.
        /// </summary>
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly string _fracId;
        private readonly string _manzId;
        private readonly string _excludeLoteId;

        public ObtenerOtrosLotes(string dsnPath, string empId, string fracId, string manzId, string excludeLoteId)
        {
            _dsnPath = dsnPath;
            _empId = empId;
            _fracId = fracId;
            _manzId = manzId;
            _excludeLoteId = excludeLoteId;
        }

        public List<LoteInfo> Ejecutar()
        {
            var result = new List<LoteInfo>();

            if (!File.Exists(_dsnPath))
                return result;   // retorna lista vacía

            // FILEDSN makes the ODBC driver manager read the connection settings from that file.
            string connStr = $"FILEDSN={_dsnPath};";

            string sql = @"
                SELECT LoteId, LoteGeoData 
                FROM LOTE 
                WHERE LoteEmp = ? AND LoteId <> ? AND LoteFrac = ? AND LoteManzana = ?
            ";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // Orden posicional según la consulta: 1) LoteEmp, 2) LoteId, 3) LoteFrac, 4) LoteManzana
                    cmd.Parameters.AddWithValue("LoteEmp", _empId);
                    // Only the fraction and block ids are trimmed here; the company id and the
                    // excluded lot id are bound exactly as received.
                    cmd.Parameters.AddWithValue("LoteId", _excludeLoteId);
                    cmd.Parameters.AddWithValue("LoteFrac", _fracId.Trim());
                    cmd.Parameters.AddWithValue("LoteManzana", _manzId.Trim());

                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetValue().ToString() reads LoteId whether the column is numeric or
                            // text; a NULL id gives a null name.
                            string nombre = reader.IsDBNull(0) ? null : reader.GetValue(0).ToString();
                            string raw = reader.IsDBNull(1) ? null : reader.GetString(1);

                            List<Coordinate> coords = ParsearCoordenadas(raw);
                            // A null result (blank text) and an empty list (no valid pair) both
                            // leave the lot off the overlay.
                            if (coords != null && coords.Count > 0)
                            {
                                result.Add(new LoteInfo
                                {
                                    Nombre = nombre,
                                    Coordenadas = coords
                                });
                            }
                        }
                    }
                }
            }
            catch
            {
                // Silencioso a propósito: la superposición es un extra opcional y no debe
                // bloquear la carga del mapa si falla la consulta a otros lotes.
            }

            // If an exception is thrown partway through reading, the lots added before it are
            // still returned.
            return result;
        }

        /// <summary>
        /// Expects text of the form "lat,lng;lat,lng", parsed with invariant culture. For example,
        /// "19.5,-99.1;x;1,2,3;19.6,-99.2" yields two coordinates, because "x" and "1,2,3" do not
        /// split into exactly two numbers and are skipped without error.
        /// </summary>
        private List<Coordinate> ParsearCoordenadas(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var parsed = new List<Coordinate>();
            // RemoveEmptyEntries drops the empty piece left by a trailing or doubled ';'.
            string[] pairs = raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var pair in pairs)
            {
                string[] parts = pair.Split(',');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                {
                    parsed.Add(new Coordinate { lat = lat, lng = lng });
                }
            }

            return parsed;
        }
    }
}
