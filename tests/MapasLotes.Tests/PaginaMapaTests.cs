using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MapasLotes.Tests
{
    /// <summary>
    /// La página de webassets cargada en el control como lo hace Form1, con APP_DATA de los map
    /// builders reales: sus funciones clearMap, deleteLast y saveMap sobre el contorno guardado.
    /// </summary>
    public class PaginaMapaTests
    {
        private const string Guardado = "[{\"lat\":1,\"lng\":2},{\"lat\":3,\"lng\":4},{\"lat\":5,\"lng\":6},{\"lat\":7,\"lng\":8}]";

        private static readonly List<FraccionInfo> Fracciones = new List<FraccionInfo>
        {
            new FraccionInfo { Nombre = "F2", Coordenadas = new List<Coordinate> { new Coordinate { lat = 9, lng = 9 } } }
        };

        public static IEnumerable<object[]> Builders()
        {
            yield return new object[] { new FraccionMapBuilder(Guardado, Fracciones, "F1") };
            yield return new object[] { new ManzanaMapBuilder(Guardado, "[{\"lat\":0,\"lng\":0}]", "F1", null, Fracciones) };
            yield return new object[] { new LoteMapBuilder(Guardado, "[{\"lat\":0,\"lng\":0}]", "F1", "[{\"lat\":1,\"lng\":1}]", "M1") };
        }

        private readonly List<string> _mensajes = new List<string>();
        private CoreWebView2 _pagina;

        private async Task Cargar(IMapBuilder builder, string modo)
        {
            // Sin bucle de mensajes (a diferencia de Form1), el control no debe instalar el contexto
            // de WinForms: los mensajes de la página se entregan entonces en el del test.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            var control = new WebView2();
            await control.EnsureCoreWebView2Async(null);
            _pagina = control.CoreWebView2;
            _pagina.SetVirtualHostNameToFolderMapping("appassets",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webassets"), CoreWebView2HostResourceAccessKind.Allow);
            await _pagina.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.APP_CONFIG={googleMapsKey:'x'};window.APP_DATA=" + builder.ConModo(modo).GenerarDataJson() + ";");
            _pagina.WebMessageReceived += (s, e) =>
            {
                lock (_mensajes)
                {
                    _mensajes.Add(e.WebMessageAsJson);
                }
            };
            _pagina.Navigate("https://appassets/index.html");
        }

        /// <summary>
        /// Corre el script como un botón de Form1 y lee el mensaje que llega, deserializado como en
        /// CoreWebView2_WebMessageReceived.
        /// </summary>
        private async Task<Coordinate[]> Guardar()
        {
            await _pagina.ExecuteScriptAsync("saveMap();");
            for (int i = 0; i < 100; i++)
            {
                lock (_mensajes)
                {
                    if (_mensajes.Count > 0)
                    {
                        string json = _mensajes[0];
                        _mensajes.Clear();
                        return JsonSerializer.Deserialize<Coordinate[]>(json);
                    }
                }
                await Task.Delay(50);
            }
            throw new TimeoutException("saveMap() no envió ningún mensaje.");
        }

        [Theory]
        [MemberData(nameof(Builders))]
        public async Task QuitarUltimaYReiniciar_SaveMapEnviaLosPuntosQueQuedan(IMapBuilder builder)
        {
            await Cargar(builder, "UPD");

            await _pagina.ExecuteScriptAsync("deleteLast();");
            var puntos = await Guardar();
            Assert.Equal(new[] { 1.0, 3.0, 5.0 }, Array.ConvertAll(puntos, p => p.lat));
            Assert.Equal(new[] { 2.0, 4.0, 6.0 }, Array.ConvertAll(puntos, p => p.lng));

            await _pagina.ExecuteScriptAsync("clearMap();");
            Assert.Empty(await Guardar());
        }

        [Fact]
        public async Task ModoDel_NoCambiaElContorno()
        {
            await Cargar(new LoteMapBuilder(Guardado, null, "F1"), "DEL");

            await _pagina.ExecuteScriptAsync("deleteLast(); clearMap();");

            Assert.Equal(4, (await Guardar()).Length);
        }
    }
}
