/*
 * Lists the company's fractions other than the given one. The SQL already drops the excluded
 * fraction and any rows with empty outlines, and Ejecutar also drops any fraction whose outline
 * has no parseable pair. A missing DSN file returns an empty list, while a database error is
 * rethrown as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;

namespace MapasLotes
{
    internal class ObtenerOtrasFracciones
    {
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly string _excludeFracId;

        public ObtenerOtrasFracciones(string dsnPath, string empId, string excludeFracId)
        {
            _dsnPath = dsnPath;
            _empId = empId;
            _excludeFracId = excludeFracId;
        }

        public List<FraccionInfo> Ejecutar()
        {
            var resultado = new List<FraccionInfo>();
            // This is checked before connecting, so a null or nonexistent path means no other
            // fractions rather than an error.
            if (!File.Exists(_dsnPath)) return resultado;

            var connStr = $"FILEDSN={_dsnPath};";
            // Under SQL comparison rules NULL <> '' is not true, so rows with NULL FracGeoData are
            // excluded along with empty ones. Likewise, a NULL FracId never passes FracId <> ?.
            string sql = @"
                SELECT FracId, FracGeoData 
                FROM FRACCION 
                WHERE FracEmp = ? and FracId <> ? and FracGeoData <> ''
            ";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // The two ? are bound in the order they are added: the company first, then the
                    // fraction to exclude. Swapping these lines would swap their meaning.
                    cmd.Parameters.AddWithValue("FracEmp", _empId);
                    cmd.Parameters.AddWithValue("FracId", _excludeFracId);
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var fracId = reader.IsDBNull(0) ? null : reader.GetString(0);
                            var geoRaw = reader.IsDBNull(1) ? null : reader.GetString(1);

                            // Whitespace-only outlines pass the SQL filter but yield null here, so
                            // they are skipped.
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
                throw new InvalidOperationException("No se pudieron leer las otras fracciones: " + ex.Message, ex);
            }
            return resultado;
        }

        /// <summary>
        /// Returns null on blank text. Otherwise it keeps only the pieces with two parts that both
        /// parse as invariant-culture doubles.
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
