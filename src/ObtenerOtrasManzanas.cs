/*
 * Finds the other blocks of one fraction by reading the LOTE table, where block outlines are
 * stored on each lot row, and collapses those rows to one outline per block. The result is sorted
 * by block id and leaves out the excluded block; both the lot and the block entities use it. Null
 * constructor arguments become empty strings. A missing DSN file gives an empty list, and a
 * database error is raised as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;

namespace MapasLotes
{
    internal class ObtenerOtrasManzanas
    {
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly string _fracId;
        private readonly string _excludeManzanaId;

        public ObtenerOtrasManzanas(string dsnPath, string empId, string fracId, string excludeManzanaId)
        {
            _dsnPath = dsnPath ?? string.Empty;
            _empId = empId ?? string.Empty;
            _fracId = fracId ?? string.Empty;
            // With an empty exclusion id, the <> ? filter only repeats the LoteManzana <> '' test,
            // so no real block is left out.
            _excludeManzanaId = excludeManzanaId ?? string.Empty;
        }

        public List<ManzanaInfo> Ejecutar()
        {
            var resultado = new List<ManzanaInfo>();
            if (!File.Exists(_dsnPath))
                return resultado;

            var connStr = $"FILEDSN={_dsnPath};";
            // GROUP BY turns many lots into one row per block, and MIN picks the smallest outline
            // string when lots of the same block disagree. For example, lots A-1, A-2 and B-1 give
            // rows "A" and "B", minus the excluded block.
            const string sql = @"
                SELECT LoteManzana,
                       MIN(ManzanaGeoData) AS ManzanaGeoData
                  FROM LOTE
                 WHERE LoteEmp = ?
                   AND LoteFrac = ?
                   AND LoteManzana <> ?
                   AND LoteManzana IS NOT NULL
                   AND LoteManzana <> ''
                   AND ManzanaGeoData IS NOT NULL
                   AND ManzanaGeoData <> ''
                 GROUP BY LoteManzana
                 ORDER BY LoteManzana";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // Binding is positional, so the company, the fraction and the excluded block
                    // must be added in the order of the ? marks.
                    cmd.Parameters.AddWithValue("LoteEmp", _empId);
                    cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                    cmd.Parameters.AddWithValue("LoteManzana", _excludeManzanaId);
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string manzId = reader.IsDBNull(0) ? null : reader.GetString(0);
                            string geoRaw = reader.IsDBNull(1) ? null : reader.GetString(1);

                            var coords = ParsearCoordenadas(geoRaw);
                            // The id check adds a C# test that rejects whitespace-only ids. The
                            // outline must also yield at least one coordinate for the block to be
                            // kept.
                            if (!string.IsNullOrWhiteSpace(manzId) && coords != null && coords.Count > 0)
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
                // The caller must tell a failed read apart from a subdivision with no other blocks.
                throw new InvalidOperationException("No se pudieron leer las otras manzanas: " + ex.Message, ex);
            }

            return resultado;
        }

        /// <summary>
        /// Returns null for blank text. Otherwise each ';' piece is kept only if it has exactly two
        /// ',' parts that parse as invariant-culture doubles, so "10.1,-20.2" gives one Coordinate.
        /// </summary>
        private List<Coordinate> ParsearCoordenadas(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var lista = new List<Coordinate>();
            foreach (var par in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var latLng = par.Split(',');
                if (latLng.Length != 2)
                    continue;

                if (double.TryParse(latLng[0].Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var lat)
                    && double.TryParse(latLng[1].Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var lng))
                {
                    lista.Add(new Coordinate { lat = lat, lng = lng });
                }
            }
            return lista;
        }
    }
}
