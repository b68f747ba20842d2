/*
 * Checks the JSON that each map builder produces through GenerarDataJson: the keys and values for
 * Fraccion, Manzana and Lote, empty arrays for bad outline strings, and how ConModo normalizes the
 * mode. Each test builds a builder directly, may chain ConModo, and reads the result through the
 * shared Parse helper. It also checks that the GenerarHtml fallback adds the saveMap stub only in
 * DEL mode, and that GeoEntityFactory rejects an unknown kind.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using MapasLotes;
using Xunit;

namespace MapasLotes.Tests
{
    /// <summary>
    /// The JSON that the builders hand to the page as APP_DATA, and the rules around it that need
    /// no database.
    /// </summary>
    public class MapBuilderTests
    {
        /// <summary>
        /// Three-point outline reused as the coordinates of every neighbouring shape; the Fraccion
        /// test reads its second point's lng (4), and the Manzana test counts its three points.
        /// </summary>
        private static readonly List<Coordinate> Triangulo = new List<Coordinate>
        {
            new Coordinate { lat = 1, lng = 2 }, new Coordinate { lat = 3, lng = 4 }, new Coordinate { lat = 5, lng = 6 }
        };

        /// <summary>
        /// JsonDocument.Parse throws on invalid text, so any test fails at once if a builder emits
        /// malformed JSON, before any key is checked.
        /// </summary>
        private static JsonElement Parse(IMapBuilder builder)
        {
            return JsonDocument.Parse(builder.GenerarDataJson()).RootElement;
        }

        [Fact]
        public void Fraccion_GeneraLasClavesQueLeeLaPagina()
        {
            var otras = new List<FraccionInfo> { new FraccionInfo { Nombre = "FR-002", Coordenadas = Triangulo } };
            // Lower-case "upd" is passed on purpose; the "UPD" assertion shows that ConModo
            // upper-cases the mode.
            var json = Parse(new FraccionMapBuilder("[{\"lat\":1.5,\"lng\":-2}]", otras, "FR-001").ConModo("upd"));

            // The Fraccion payload uses the key "tipo", while the Manzana and Lote payloads use
            // "type"; each assertion pins the spelling that its page reads.
            Assert.Equal("fraccion", json.GetProperty("tipo").GetString());
            Assert.Equal("UPD", json.GetProperty("modo").GetString());
            Assert.Equal(1.5, json.GetProperty("geo")[0].GetProperty("lat").GetDouble());
            Assert.Equal("FR-001", json.GetProperty("label").GetString());
            var otra = json.GetProperty("others")[0];
            Assert.Equal("FR-002", otra.GetProperty("nombre").GetString());
            Assert.Equal(4, otra.GetProperty("coordenadas")[1].GetProperty("lng").GetDouble());
        }

        [Fact]
        public void Manzana_GeneraLasClavesQueLeeLaPagina()
        {
            var otras = new List<ManzanaInfo> { new ManzanaInfo { Nombre = "MZ-2", Coordenadas = Triangulo } };
            var fracciones = new List<FraccionInfo> { new FraccionInfo { Nombre = "FR-001", Coordenadas = Triangulo } };
            // No ConModo call here, so the "UPD" checked below is the builder's default mode.
            var json = Parse(new ManzanaMapBuilder("[{\"lat\":7,\"lng\":8}]", "[{\"lat\":9,\"lng\":10}]", "FR-001", otras, fracciones));

            Assert.Equal("manzana", json.GetProperty("type").GetString());
            Assert.Equal("UPD", json.GetProperty("modo").GetString());
            // The second constructor string supplies "fraccion" (lat 9) and the first supplies
            // "manzana" (lng 8), which pins the argument order.
            Assert.Equal(9, json.GetProperty("fraccion")[0].GetProperty("lat").GetDouble());
            Assert.Equal("FR-001", json.GetProperty("fraccionNombre").GetString());
            Assert.Equal(8, json.GetProperty("manzana")[0].GetProperty("lng").GetDouble());
            Assert.Equal("MZ-2", json.GetProperty("otrasManzanas")[0].GetProperty("nombre").GetString());
            Assert.Equal(3, json.GetProperty("fracciones")[0].GetProperty("coordenadas").GetArrayLength());
        }

        [Fact]
        public void Lote_GeneraLasClavesQueLeeLaPagina()
        {
            var lotes = new List<LoteInfo> { new LoteInfo { Nombre = "LT-2", Coordenadas = Triangulo } };
            var manzanas = new List<ManzanaInfo> { new ManzanaInfo { Nombre = "MZ-2", Coordenadas = Triangulo } };
            // Arguments are the lot's own outline, the fraccion outline and name, the manzana
            // outline and name, then the other lots and blocks; the distinct lats 1, 2 and 3 trace
            // each outline back to its slot.
            var json = Parse(new LoteMapBuilder("[{\"lat\":1,\"lng\":1}]", "[{\"lat\":2,\"lng\":2}]", "FR-001",
                "[{\"lat\":3,\"lng\":3}]", "MZ-1", lotes, manzanas).ConModo("del"));

            Assert.Equal("lote", json.GetProperty("type").GetString());
            Assert.Equal("DEL", json.GetProperty("modo").GetString());
            Assert.Equal(1, json.GetProperty("geoJson")[0].GetProperty("lat").GetDouble());
            Assert.Equal(2, json.GetProperty("fraccion")[0].GetProperty("lat").GetDouble());
            Assert.Equal("FR-001", json.GetProperty("fraccionNombre").GetString());
            Assert.Equal(3, json.GetProperty("manzana")[0].GetProperty("lat").GetDouble());
            Assert.Equal("MZ-1", json.GetProperty("manzanaNombre").GetString());
            Assert.Equal("LT-2", json.GetProperty("otrosLotes")[0].GetProperty("nombre").GetString());
            Assert.Equal("MZ-2", json.GetProperty("otrasManzanas")[0].GetProperty("nombre").GetString());
        }

        [Fact]
        public void ContornoMalFormadoOEnBlanco_QuedaComoArrayVacio()
        {
            // Broken JSON, whitespace, a truncated array, null and a stray bracket must each give
            // an empty array rather than an exception.
            Assert.Equal(0, Parse(new FraccionMapBuilder("{no es json")).GetProperty("geo").GetArrayLength());
            var manzana = Parse(new ManzanaMapBuilder("  ", "[1,", null));
            Assert.Equal(0, manzana.GetProperty("manzana").GetArrayLength());
            Assert.Equal(0, manzana.GetProperty("fraccion").GetArrayLength());
            var lote = Parse(new LoteMapBuilder(null, "x", null, "]"));
            Assert.Equal(0, lote.GetProperty("geoJson").GetArrayLength());
            Assert.Equal(0, lote.GetProperty("manzana").GetArrayLength());
        }

        [Fact]
        public void ConModo_Normaliza()
        {
            // A whitespace-only mode falls back to UPD, and " del " shows that surrounding spaces
            // are trimmed before upper-casing.
            Assert.Equal("UPD", Parse(new FraccionMapBuilder(null).ConModo("  ")).GetProperty("modo").GetString());
            Assert.Equal("DEL", Parse(new ManzanaMapBuilder(null, null, null).ConModo(" del ")).GetProperty("modo").GetString());
            Assert.Equal("INS", Parse(new LoteMapBuilder(null, null, null).ConModo("ins")).GetProperty("modo").GetString());
        }

#pragma warning disable CS0618 // GenerarHtml está marcado obsoleto, pero sigue siendo el respaldo sin assets
        /// <summary>
        /// CS0618 is disabled around this test because GenerarHtml is marked obsolete but is still
        /// used as the fallback when there are no assets.
        /// </summary>
        [Fact]
        public void GenerarHtml_AgregaLaGuardaSoloEnModoDel()
        {
            IMapBuilder[] builders =
            {
                new FraccionMapBuilder(null), new ManzanaMapBuilder(null, null, null), new LoteMapBuilder(null, null, null)
            };
            foreach (var builder in builders)
            {
                // Each call uses the builder returned by ConModo, so one instance must yield HTML
                // without the stub under UPD and HTML with it under DEL.
                Assert.DoesNotContain("window.saveMap=function(){}", builder.ConModo("UPD").GenerarHtml());
                Assert.Contains("window.saveMap=function(){}", builder.ConModo("DEL").GenerarHtml());
            }
        }
#pragma warning restore CS0618

        [Fact]
        public void Factory_RechazaTiposDesconocidos()
        {
            // Kind 0 is not recognised, so Crear must throw NotSupportedException instead of
            // returning anything.
            Assert.Throws<NotSupportedException>(() => GeoEntityFactory.Crear(0, "x.dsn", "E", "F", "", ""));
        }
    }
}
