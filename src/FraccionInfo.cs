/*
 * A named fracción outline: a display name plus its list of coordinates.
 */
using System.Collections.Generic;

public class FraccionInfo
{
    public string Nombre { get; set; }
    public List<MapasLotes.Coordinate> Coordenadas { get; set; }
}
