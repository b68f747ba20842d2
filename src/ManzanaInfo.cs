/*
 * Block outline for the map: its identifier and parsed coordinates.
 */
using System.Collections.Generic;

namespace MapasLotes
{
    public class ManzanaInfo
    {
        public string Nombre { get; set; }
        public List<Coordinate> Coordenadas { get; set; }
    }
}
