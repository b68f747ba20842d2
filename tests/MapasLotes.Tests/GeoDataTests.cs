/*
 * Integration tests that save, read and delete a fixed four-point contour for the three entity
 * kinds (1, 2 and 3 passed to GeoEntityFactory.Crear), over ODBC, through the CONEXION.DSN file
 * beside the test assembly. Each test first loads its rows with the Sql helper under its own
 * random company key, then parses the JSON the entity's map builder produces. Other tests use a
 * missing DSN path or a copy of the DSN pointing at port 1, and check the messages and exceptions
 * that result.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace MapasLotes.Tests
{
    /// <summary>
    /// Guardar, leer y eliminar contornos por ODBC contra el SQL Server (el stand-in en Linux) del
    /// CONEXION.DSN junto al ensamblado, como lo arma Form1. Cada prueba usa su propia empresa.
    /// </summary>
    public class GeoDataTests
    {
        /// <summary>
        /// The DSN file must be present in the test output folder; every test except the
        /// missing-DSN one reads it.
        /// </summary>
        private static readonly string Dsn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CONEXION.DSN");
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own 13-character company
        /// key, and its rows never collide with those of another test.
        /// </summary>
        private readonly string _emp = "P" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// AssertContorno compares these doubles exactly, so saving and reading back must keep
        /// every value unchanged.
        /// </summary>
        private static readonly Coordinate[] Contorno =
        {
            new Coordinate { lat = 19.4326, lng = -99.1332 },
            new Coordinate { lat = 19.4330, lng = -99.1340 },
            new Coordinate { lat = 19.4321, lng = -99.1345 },
            new Coordinate { lat = 19.4318, lng = -99.1337 }
        };

        /// <summary>
        /// Opens a new connection for each call. Values are bound by position to the ? markers, so
        /// their order must match; the shared name "p" plays no part. It returns the first column
        /// of the first row as a string, or null when there is no row or the value is not a string.
        /// </summary>
        internal static string Sql(string sql, params string[] valores)
        {
            using (var conn = new OdbcConnection("FILEDSN=" + Dsn + ";"))
            using (var cmd = new OdbcCommand(sql, conn))
            {
                foreach (var v in valores)
                {
                    cmd.Parameters.AddWithValue("p", v);
                }
                conn.Open();
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Fracciones F1 (sin contorno) y F2; manzana M1 con lotes L1 y L2, manzana M2 con contorno.
        /// </summary>
        private void CargarDatos()
        {
            // In the LOTE rows the fifth column is LoteGeoData and the sixth ManzanaGeoData, as
            // the later updates and reads show: F1 and L1 start empty, while F2, L2 and manzana M2
            // (through L9) start with three points.
            Sql("INSERT INTO FRACCION (FracEmp, FracId, FracGeoData) VALUES (?, 'F1', '')", _emp);
            Sql("INSERT INTO FRACCION (FracEmp, FracId, FracGeoData) VALUES (?, 'F2', '1,1;1,2;2,2')", _emp);
            Sql("INSERT INTO LOTE VALUES (?, 'F1', 'M1', 'L1', '', '')", _emp);
            Sql("INSERT INTO LOTE VALUES (?, 'F1', 'M1', 'L2', '3,3;3,4;4,4', '')", _emp);
            Sql("INSERT INTO LOTE VALUES (?, 'F1', 'M2', 'L9', '', '5,5;5,6;6,6')", _emp);
        }

        private static void AssertContorno(JsonElement puntos)
        {
            Assert.Equal(Contorno.Length, puntos.GetArrayLength());
            for (int i = 0; i < Contorno.Length; i++)
            {
                Assert.Equal(Contorno[i].lat, puntos[i].GetProperty("lat").GetDouble());
                Assert.Equal(Contorno[i].lng, puntos[i].GetProperty("lng").GetDouble());
            }
        }

        private static string[] Nombres(JsonElement lista)
        {
            return lista.EnumerateArray().Select(e => e.GetProperty("nombre").GetString()).ToArray();
        }

        /// <summary>
        /// The save message becomes the failure text, so a failed save shows its cause in the test
        /// output.
        /// </summary>
        private static JsonElement GuardarYLeer(IGeoEntity entidad)
        {
            Assert.True(entidad.GuardarGeoData(Contorno, out string mensaje), mensaje);
            Assert.Equal("Guardado exitoso.", mensaje);
            return JsonDocument.Parse(entidad.CrearMapBuilder().GenerarDataJson()).RootElement;
        }

        [Fact]
        public void Fraccion_GuardaYMuestraConLasOtrasFracciones()
        {
            CargarDatos();
            // F1 is given a contour first so that it is no longer empty; "others" then lists only
            // F2, and F2's three pairs give 3 coordinates.
            Sql("UPDATE FRACCION SET FracGeoData = '7,7;7,8;8,8' WHERE FracEmp = ? AND FracId = 'F1'", _emp);
            var json = GuardarYLeer(GeoEntityFactory.Crear(1, Dsn, _emp, "F1", "", ""));

            AssertContorno(json.GetProperty("geo"));
            Assert.Equal("F1", json.GetProperty("label").GetString());
            Assert.Equal(new[] { "F2" }, Nombres(json.GetProperty("others")));
            Assert.Equal(3, json.GetProperty("others")[0].GetProperty("coordenadas").GetArrayLength());
        }

        [Fact]
        public void Manzana_GuardaEnTodosSusLotesYMuestraFraccionYVecinas()
        {
            CargarDatos();
            Sql("UPDATE FRACCION SET FracGeoData = '0,0;0,9;9,9' WHERE FracEmp = ? AND FracId = 'F1'", _emp);
            var json = GuardarYLeer(GeoEntityFactory.Crear(2, Dsn, _emp, "F1", "M1", ""));

            AssertContorno(json.GetProperty("manzana"));
            Assert.Equal(3, json.GetProperty("fraccion").GetArrayLength());
            Assert.Equal("F1", json.GetProperty("fraccionNombre").GetString());
            Assert.Equal(new[] { "M2" }, Nombres(json.GetProperty("otrasManzanas")));
            Assert.Equal(new[] { "F1", "F2" }, Nombres(json.GetProperty("fracciones")).OrderBy(n => n));
            // Saving a manzana writes its contour into every lote of that manzana, so L1 and L2
            // must end with the same ManzanaGeoData.
            Assert.Equal(Sql("SELECT ManzanaGeoData FROM LOTE WHERE LoteEmp = ? AND LoteId = 'L1'", _emp),
                Sql("SELECT ManzanaGeoData FROM LOTE WHERE LoteEmp = ? AND LoteId = 'L2'", _emp));
        }

        [Fact]
        public void Lote_GuardaYMuestraFraccionManzanaYVecinos()
        {
            CargarDatos();
            // M1's lotes get a three-point manzana contour, which "manzana" must return with
            // length 3, while F1's own empty contour still yields its name.
            Sql("UPDATE LOTE SET ManzanaGeoData = '2,2;2,3;3,3' WHERE LoteEmp = ? AND LoteManzana = 'M1'", _emp);
            var json = GuardarYLeer(GeoEntityFactory.Crear(3, Dsn, _emp, "F1", "M1", "L1"));

            AssertContorno(json.GetProperty("geoJson"));
            Assert.Equal("F1", json.GetProperty("fraccionNombre").GetString());
            Assert.Equal(3, json.GetProperty("manzana").GetArrayLength());
            Assert.Equal("M1", json.GetProperty("manzanaNombre").GetString());
            Assert.Equal(new[] { "L2" }, Nombres(json.GetProperty("otrosLotes")));
            Assert.Equal(new[] { "M2" }, Nombres(json.GetProperty("otrasManzanas")));
        }

        [Fact]
        public void Eliminar_VaciaElContornoDeCadaTipo()
        {
            CargarDatos();
            var entidades = new[]
            {
                GeoEntityFactory.Crear(1, Dsn, _emp, "F2", "", ""),
                GeoEntityFactory.Crear(2, Dsn, _emp, "F1", "M2", ""),
                GeoEntityFactory.Crear(3, Dsn, _emp, "F1", "M1", "L2")
            };
            foreach (var entidad in entidades)
            {
                // Each chosen entity starts with a non-empty contour from CargarDatos, so this
                // check proves the deletion really emptied it.
                Assert.NotEqual("", entidad.ObtenerGeoJson());
                Assert.True(entidad.EliminarGeoData(out string mensaje), mensaje);
                Assert.Equal("Eliminación exitosa.", mensaje);
                Assert.Equal("", entidad.ObtenerGeoJson());
            }
        }

        [Fact]
        public void SinRegistro_GuardarYEliminarLoInforman()
        {
            CargarDatos();
            var entidad = GeoEntityFactory.Crear(3, Dsn, _emp, "F1", "M1", "NO-EXISTE");

            Assert.False(entidad.GuardarGeoData(Contorno, out string mensaje));
            Assert.Equal("No se encontró ningún registro para actualizar.", mensaje);
            Assert.False(entidad.EliminarGeoData(out mensaje));
            Assert.Equal("No se encontró ningún registro para eliminar.", mensaje);
        }

        [Fact]
        public void SinArchivoDsn_GuardarYEliminarLoInforman()
        {
            var entidad = GeoEntityFactory.Crear(1, Path.Combine(Path.GetTempPath(), "no-existe.dsn"), _emp, "F1", "", "");

            Assert.False(entidad.GuardarGeoData(Contorno, out string mensaje));
            Assert.Equal("No se encontró el archivo DSN.", mensaje);
            Assert.False(entidad.EliminarGeoData(out mensaje));
            Assert.Equal("No se encontró el archivo DSN.", mensaje);
            // Even without the DSN file, the map builder returns JSON whose "geo" is an empty
            // array instead of throwing.
            Assert.Equal("[]", JsonDocument.Parse(entidad.CrearMapBuilder().GenerarDataJson()).RootElement.GetProperty("geo").GetRawText());
        }

        [Fact]
        public void ServidorCaido_LosListadosYElMapaDeCadaTipoLoInforman()
        {
            // El mismo DSN, con un puerto donde no escucha nadie.
            string dsnCaido = Path.Combine(Path.GetTempPath(), _emp + ".dsn");
            // The copy depends on the DSN holding PORT=digits; without that entry, the copy would
            // still reach the live server and the expected exceptions would not come.
            File.WriteAllText(dsnCaido, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Dsn), @"PORT=\d+", "PORT=1"));

            var error = Assert.Throws<InvalidOperationException>(() => new ObtenerFracciones(dsnCaido, _emp).Ejecutar());
            Assert.StartsWith("No se pudieron leer las fracciones: ", error.Message);
            Assert.Throws<InvalidOperationException>(() => new ObtenerManzanas(dsnCaido, _emp).Ejecutar());
            Assert.Throws<InvalidOperationException>(() => new ObtenerOtrasFracciones(dsnCaido, _emp, "F1").Ejecutar());
            Assert.Throws<InvalidOperationException>(() => new ObtenerOtrasManzanas(dsnCaido, _emp, "F1", "M1").Ejecutar());
            for (int tipo = 1; tipo <= 3; tipo++)
            {
                Assert.Throws<InvalidOperationException>(() => GeoEntityFactory.Crear(tipo, dsnCaido, _emp, "F1", "M1", "L1").CrearMapBuilder());
            }
        }

        [Fact]
        public void ContornoConParesInvalidos_SeLeeSinEllos()
        {
            CargarDatos();
            Sql("UPDATE LOTE SET LoteGeoData = '1,2;x,3;4,5;6;;7,8,9' WHERE LoteEmp = ? AND LoteId = 'L1'", _emp);

            var puntos = JsonDocument.Parse(GeoEntityFactory.Crear(3, Dsn, _emp, "F1", "M1", "L1").ObtenerGeoJson()).RootElement;

            // Of the pairs in '1,2;x,3;4,5;6;;7,8,9', only "1,2" and "4,5" survive: "x,3" is not
            // numeric, "6" has one value, the empty one has none and "7,8,9" has three.
            Assert.Equal("[{\"lat\":1,\"lng\":2},{\"lat\":4,\"lng\":5}]", puntos.GetRawText());
        }
    }
}
