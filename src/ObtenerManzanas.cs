/*
 * Loads all blocks of one company from the MANZANA table, with no filter by fraction, and returns
 * each block that has at least one valid coordinate. It checks the DSN file, opens an ODBC
 * connection, and parses each "lat,lng;..." outline. Any database error is wrapped in
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;

namespace MapasLotes
{
    internal class ObtenerManzanas
    {
        private readonly string _dsnPath;
        private readonly string _empId;

        public ObtenerManzanas(string dsnPath, string empId)
        {
            _dsnPath = dsnPath;
            _empId = empId;
        }

        public List<ManzanaInfo> Ejecutar()
        {
            var resultado = new List<ManzanaInfo>();
            // A DSN path that does not exist, including null, returns the empty list instead of
            // throwing.
            if (!File.Exists(_dsnPath)) return resultado;
            var connStr = $"FILEDSN={_dsnPath};";

            string sql = @"
                SELECT ManzanaId, ManzanaGeoData 
                FROM MANZANA 
                WHERE ManzanaEmp = ?
            ";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // This value is bound to the single ? by position.
                    cmd.Parameters.AddWithValue("ManzanaEmp", _empId);
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var manzId = reader.IsDBNull(0) ? null : reader.GetString(0);
                            var geoRaw = reader.IsDBNull(1) ? null : reader.GetString(1);

                            // Blank outlines give null and unparseable ones give an empty list.
                            // Both cases skip the row, so a block id present in the table can be
                            // missing from the result.
                            var coords = ParsearCoordenadas(geoRaw);
                            if (coords != null && coords.Count > 0)
                            {
                                resultado.Add(new ManzanaInfo
                                {
                                    Nombre = manzId,
                                    Coordenadas = coords
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller must tell a failed read apart from a company with no data.
                throw new InvalidOperationException("No se pudieron leer las manzanas: " + ex.Message, ex);
            }
            return resultado;
        }

        /// <summary>
        /// Splits on ';' while dropping empty pieces, then splits each piece on ','. For
        /// "1.5,2.5;;3,x" only the first pair survives, because "x" fails to parse.
        /// </summary>
        private List<Coordinate> ParsearCoordenadas(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var lista = new List<Coordinate>();
            foreach (var par in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var latLng = par.Split(',');
                if (latLng.Length != 2) continue;
                if (double.TryParse(latLng[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                    double.TryParse(latLng[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                {
                    lista.Add(new Coordinate { lat = lat, lng = lng });
                }
            }
            return lista;
        }
    }
}
