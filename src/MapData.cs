using System.Collections.Generic;
using System.Data.Odbc;
using System.Text.Json;

namespace MapasLotes
{
    #region Interfaces

    /// <summary>
    /// Toda entidad que tenga datos de mapa (Fracción, Manzana, Lote, etc.) debe
    /// implementar esta interfaz.  El Form1 solo conoce IGeoEntity, nunca el tipo concreto.
    /// </summary>
    public interface IGeoEntity
    {
        /// <summary>Devuelve el GeoJSON de dibujo serializado ({"points":[...],"poly":[...]}).</summary>
        string ObtenerGeoJson();

        /// <summary>Persiste los puntos del polígono.</summary>
        bool GuardarGeoData(IEnumerable<Coordinate> coords, out string mensaje);

        /// <summary>Elimina los datos geográficos de la fuente.</summary>
        bool EliminarGeoData(out string mensaje);

        /// <summary>Devuelve el IMapBuilder apropiado para esta entidad.</summary>
        IMapBuilder CrearMapBuilder();
    }

    /// <summary>
    /// Constructor de la página HTML.  Cada entidad sabe como armar
    /// sus propios datos iniciales y elegir el HTML correcto.
    /// </summary>
    public interface IMapBuilder
    {
        /// <summary>
        /// Devuelve un IMapBuilder, lo que permite encadenar la llamada antes de generar el HTML o
        /// los datos.
        /// </summary>
        IMapBuilder ConModo(string modo);
        /// <summary>
        /// Produce la página que muestra el mapa.
        /// </summary>
        string GenerarHtml();
        /// <summary>
        /// Produce los datos iniciales en JSON, aparte del HTML, para que la página los reciba por
        /// separado.
        /// </summary>
        string GenerarDataJson();
    }

    #endregion
}
