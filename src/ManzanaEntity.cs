/*
 * Represents a block (type 2). Its own outline is read, saved and deleted through a
 * GeoDataService. CrearMapBuilder collects the fraction outline, the other blocks of the fraction
 * and every fraction of the company, and hands them to ManzanaMapBuilder.
 */
using System.Collections.Generic;

namespace MapasLotes
{
    public class ManzanaEntity : IGeoEntity
    {
        private readonly GeoDataService _service;
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly string _fracId;
        private readonly string _manzId;

        public ManzanaEntity(string dsnPath, string empId, string fracId, string manzId)
        {
            _dsnPath = dsnPath ?? string.Empty;
            _empId = empId ?? string.Empty;
            _fracId = fracId ?? string.Empty;
            _manzId = manzId ?? string.Empty;
            // The lot id is empty because a block has none.
            _service = new GeoDataService(_dsnPath, _empId, 2, _fracId, _manzId, "");
        }

        public string ObtenerGeoJson()
        {
            var result = _service.LeerGeoData();
            return result?.GeoJson ?? string.Empty;
        }

        public bool EliminarGeoData(out string mensaje)
        {
            return _service.EliminarGeoData(out mensaje);
        }

        public bool GuardarGeoData(IEnumerable<Coordinate> coords, out string mensaje)
        {
            return _service.GuardarGeoDataDesdeLista(coords, out mensaje);
        }

        public IMapBuilder CrearMapBuilder()
        {
            var geoJsonManzana = _service.LeerGeoData()?.GeoJson;
            // A separate service at the fraction level (1) reads the parent outline. If that
            // result has no name, the fraction id is shown instead.
            var fraccion = new GeoDataService(_dsnPath, _empId, 1, _fracId, "", "").LeerGeoData();
            // Unlike the outline reads, these two lists throw InvalidOperationException on a
            // database error, and the exception propagates out of CrearMapBuilder.
            var otrasManzanas = new ObtenerOtrasManzanas(_dsnPath, _empId, _fracId, _manzId).Ejecutar();
            var fracciones = new ObtenerFracciones(_dsnPath, _empId).Ejecutar();

            return new ManzanaMapBuilder(geoJsonManzana, fraccion?.GeoJson, fraccion?.Nombre ?? _fracId, otrasManzanas, fracciones);
        }
    }
}
