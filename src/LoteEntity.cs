/*
 * Represents a lot (type 3) for the map screen. Reading, saving and deleting the lot's own outline
 * go through a GeoDataService built once in the constructor, while CrearMapBuilder gathers the
 * surrounding context. That context is the lot's fraction and block outlines, read here with
 * private ODBC queries against the FILEDSN file, plus the sibling lots and the other blocks of the
 * same fraction. Stored outlines are text of "lat,lng" pairs separated by semicolons, which
 * ConvertirLatLngStringAJson turns into a JSON array before everything is handed to
 * LoteMapBuilder.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Text.Json;

namespace MapasLotes
{
    public class LoteEntity : IGeoEntity
    {
        private readonly GeoDataService _service;
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly string _fracId;
        private readonly string _manzId;
        private readonly string _loteId;

        public LoteEntity(string dsnPath, string empId, string fracId, string manzId, string loteId)
        {
            _dsnPath = dsnPath ?? string.Empty;
            _empId = empId ?? string.Empty;
            _fracId = fracId ?? string.Empty;
            _manzId = manzId ?? string.Empty;
            _loteId = loteId ?? string.Empty;

            // The 3 selects the lot level in GeoDataService, the same code GeoEntityFactory.Crear
            // uses for lots. The fields are normalized to empty strings first, so the service
            // never receives null ids.
            _service = new GeoDataService(_dsnPath, _empId, 3, _fracId, _manzId, _loteId);
        }

        public string ObtenerGeoJson()
        {
            var result = _service.LeerGeoData();
            // An absent result becomes an empty string rather than null, so callers always get a
            // string back.
            return result?.GeoJson ?? string.Empty;
        }

        public bool GuardarGeoData(IEnumerable<Coordinate> coords, out string mensaje)
        {
            return _service.GuardarGeoDataDesdeLista(coords, out mensaje);
        }

        public bool EliminarGeoData(out string mensaje)
        {
            return _service.EliminarGeoData(out mensaje);
        }

        public IMapBuilder CrearMapBuilder()
        {
            // Null is acceptable here, because LoteMapBuilder replaces a blank outline with an
            // empty JSON array.
            var geoJsonLote = _service.LeerGeoData()?.GeoJson;

            // Both helpers return null on a blank DSN path, on no matching row, or on any read
            // error. The builder then falls back to "[]" and to the default names "Fracción" and
            // "Manzana" instead of failing.
            var fraccion = ObtenerFraccion();
            var manzana = ObtenerManzana();
            // Sibling lots and other blocks each open their own connection. A failure reading the
            // sibling lots yields an empty list; one reading the other blocks throws.
            var otrosLotes = new ObtenerOtrosLotes(_dsnPath, _empId, _fracId, _manzId, _loteId).Ejecutar();
            var otrasManzanas = new ObtenerOtrasManzanas(_dsnPath, _empId, _fracId, _manzId).Ejecutar();

// Argument order matters: the builder takes the lot JSON, the fraction JSON, the fraction name,
// the block JSON, the block name, and then the two lists.
return new LoteMapBuilder(geoJsonLote, fraccion?.GeoJson, fraccion?.Nombre, manzana?.GeoJson, manzana?.Nombre, otrosLotes, otrasManzanas);
        }

        /// <summary>
        /// Returns the fraction outline with FracId used as its display name. It returns null when
        /// the path is blank, when no row matches, or when anything throws.
        /// </summary>
        private GeoDataResult ObtenerFraccion()
        {
            if (string.IsNullOrWhiteSpace(_dsnPath))
                return null;

            var connStr = "FILEDSN=" + _dsnPath + ";";
            const string sql = @"
                SELECT FracGeoData, FracId
                  FROM FRACCION
                 WHERE FracEmp = ? AND FracId = ?";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // OdbcCommand binds the ? placeholders by position, not by name, so these must
                    // be added in the same order as in the WHERE clause.
                    cmd.Parameters.AddWithValue("FracEmp", _empId);
                    cmd.Parameters.AddWithValue("FracId", _fracId);

                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is used.
                        if (reader.Read())
                        {
                            string raw = reader.IsDBNull(0) ? null : reader.GetString(0);
                            string nom = reader.IsDBNull(1) ? null : reader.GetString(1);

                            return new GeoDataResult
                            {
                                GeoJson = ConvertirLatLngStringAJson(raw),
                                Nombre = nom
                            };
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The block outline is read from the LOTE table, where each lot row carries
        /// ManzanaGeoData. The first row of the block wins, and the block id itself serves as the
        /// name.
        /// </summary>
        private GeoDataResult ObtenerManzana()
        {
            if (string.IsNullOrWhiteSpace(_dsnPath))
                return null;

            var connStr = "FILEDSN=" + _dsnPath + ";";
            const string sql = @"
                SELECT ManzanaGeoData
                  FROM LOTE
                 WHERE LoteEmp = ? AND LoteFrac = ? AND LoteManzana = ?";

            try
            {
                using (var conn = new OdbcConnection(connStr))
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("LoteEmp", _empId);
                    cmd.Parameters.AddWithValue("LoteFrac", _fracId);
                    cmd.Parameters.AddWithValue("LoteManzana", _manzId);

                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string raw = reader.IsDBNull(0) ? null : reader.GetString(0);

                            return new GeoDataResult
                            {
                                GeoJson = ConvertirLatLngStringAJson(raw),
                                Nombre = _manzId
                            };
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Parses "lat,lng;lat,lng" text. For "19.4,-99.1; bad ;19.5,-99.2" the middle piece has
        /// only one part and is dropped, which gives two coordinates. The invariant culture keeps
        /// the dot as the decimal separator on any machine. Blank input returns "[]" directly,
        /// while input with no valid pair serializes an empty list.
        /// </summary>
        private string ConvertirLatLngStringAJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "[]";

            var coords = new List<Coordinate>();

            foreach (var par in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var latLng = par.Split(',');
                if (latLng.Length == 2 &&
                    double.TryParse(latLng[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                    double.TryParse(latLng[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                {
                    coords.Add(new Coordinate { lat = lat, lng = lng });
                }
            }

            return JsonSerializer.Serialize(coords, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
    }
}
