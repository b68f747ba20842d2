/*
 * Reads every fraction of one company from the FRACCION table over ODBC and returns those with a
 * usable outline as named coordinate lists. Ejecutar opens its own connection from the FILEDSN
 * file, and ParsearCoordenadas turns each stored "lat,lng;lat,lng" string into coordinates. A
 * missing DSN file gives an empty list, while a database failure throws, so the two cases stay
 * distinct.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;

namespace MapasLotes
{
    internal class ObtenerFracciones
    {
        private readonly string _dsnPath;
        private readonly string _empId;

        public ObtenerFracciones(string dsnPath, string empId)
        {
            _dsnPath = dsnPath;
            _empId = empId;
        }

        public List<FraccionInfo> Ejecutar()
        {
            var resultado = new List<FraccionInfo>();
            // File.Exists is also false for null or empty paths, so those return an empty list
            // without touching the database.
            if (!File.Exists(_dsnPath)) return resultado;

            var connStr = $"FILEDSN={_dsnPath};";
            string sql = @"
                SELECT FracId, FracGeoData 
                FROM FRACCION 
                WHERE FracEmp = ?";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // The parameter name is informational only, because ODBC binds the ? by
                    // position.
                    cmd.Parameters.AddWithValue("FracEmp", _empId);
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var fracId = reader.IsDBNull(0) ? null : reader.GetString(0);
                            var geoRaw = reader.IsDBNull(1) ? null : reader.GetString(1);

                            // A row is kept only if at least one pair parses. For example, stored
                            // text "abc" yields an empty list, and that fraction is left out.
                            var coords = ParsearCoordenadas(geoRaw);
                            if (coords != null && coords.Count > 0)
                            {
                                resultado.Add(new FraccionInfo
                                {
                                    Nombre = fracId,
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
                throw new InvalidOperationException("No se pudieron leer las fracciones: " + ex.Message, ex);
            }
            return resultado;
        }

        /// <summary>
        /// Returns null for blank text, and otherwise a list that may be empty. Pieces without
        /// exactly one comma, or with a non-numeric part, are skipped. Parsing uses the invariant
        /// culture, so "19.43" reads the same on any machine.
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
