/*
 * Ties one fracción, identified by DSN file path, company id and fracción id, to its stored
 * outline. Reading, saving and clearing go straight to a GeoDataService fixed to type 1.
 * CrearMapBuilder combines the stored outline and name with the other fracciones into a map
 * builder.
 */
namespace MapasLotes
{
    public class FraccionEntity : IGeoEntity
    {
        private readonly GeoDataService _service;
        private readonly string _dsnPath;
        private readonly string _empId;
        private readonly string _fracId;

        public FraccionEntity(string dsnPath, string empId, string fracId)
        {
            _dsnPath = dsnPath ?? string.Empty;
            _empId = empId ?? string.Empty;
            _fracId = fracId ?? string.Empty;
            // Type 1 selects the FRACCION table, where block and lot ids play no part, so they are
            // passed empty.
            _service = new GeoDataService(_dsnPath, _empId, 1, _fracId, "", "");
        }

        public string ObtenerGeoJson()
        {
            var r = _service.LeerGeoData();
            // A null read result (no DSN file, no row, an error) and a null outline both come back
            // as an empty string.
            return r?.GeoJson ?? string.Empty;
        }

        public bool EliminarGeoData(out string mensaje)
        {
            return _service.EliminarGeoData(out mensaje);
        }

        public bool GuardarGeoData(System.Collections.Generic.IEnumerable<Coordinate> coords, out string mensaje)
        {
            return _service.GuardarGeoDataDesdeLista(coords, out mensaje);
        }

        public IMapBuilder CrearMapBuilder()
        {
            var data = _service.LeerGeoData();
            var otras = new ObtenerOtrasFracciones(_dsnPath, _empId, _fracId).Ejecutar();
            // With no record the builder gets a null outline, which it stores as an empty array,
            // and the fracción id as its label.
            return new FraccionMapBuilder(data?.GeoJson, otras, data?.Nombre ?? _fracId);
        }
    }
}
