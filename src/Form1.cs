/*
 * Runs a map-drawing window for one land parcel in an embedded browser, with the database work
 * handed to an entity adapter built from the constructor arguments. The constructor normalizes its
 * inputs, sets the title and buttons, builds the adapter and starts loading the map without
 * waiting for it. The map load checks the network, starts WebView2, maps a virtual host to the
 * local assets folder, injects config and data scripts and then navigates. Saving is a round trip:
 * the button runs saveMap() in the page, and coordinates come back later through
 * WebMessageReceived, which stores them in lastCoords and persists them. In DEL mode drawing is
 * disabled, web messages are ignored and the save button deletes instead.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MapasLotes
{
    /*
     * Ventana principal para mapeo/georeferenciación de lotes sobre Google Maps.
    */

    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds the coordinates from the most recent web message. It stays null until a message is
        /// parsed and is read only by SaveCoordinatesToDatabase.
        /// </summary>
        private Coordinate[] lastCoords;

        // Host virtual bajo el cual WebView2 sirve los assets (carpeta webassets)
        private const string AssetsHost = "appassets";

        private readonly string EmpId;
        private readonly string Modo;

        // Contexto del mapeo
        // 1 = Fracción | 2 = Manzana | 3 = Lote
        private readonly int Tipo;
        private readonly string FracId, ManzId, LoteId;

        // Adapter de la entidad a mapear
        private readonly IGeoEntity entidad;

        public Form1(string empId, string modo, int tipo,
                     string fracId, string manzId, string loteId)
        {
            // Null arguments become empty strings, so the title concatenations and mode checks
            // never meet null. Modo is also uppercased, so " del " becomes "DEL" and matches every
            // DEL check below.
            EmpId = (empId ?? string.Empty).Trim();
            Modo = (modo ?? string.Empty).Trim().ToUpperInvariant();

            Tipo = tipo;
            FracId = (fracId ?? string.Empty).Trim();
            ManzId = (manzId ?? string.Empty).Trim();
            LoteId = (loteId ?? string.Empty).Trim();

            // Must run before the title and button settings below, because the controls are
            // created here.
            InitializeComponent();

            // Any other Tipo, such as the 0 passed by the parameterless constructor, falls through
            // to the generic title.
            switch (Tipo)
            {
                case 1: Text = "Fracción (FRACCION) - Emp: " + EmpId + " Modo: " + Modo +
                               " - Frac: " + FracId;
                    break;
                case 2: Text = "Manzana (georef en LOTE) - Emp: " + EmpId + " Modo: " + Modo +
                               " - Frac: " + FracId + " Manz: " + ManzId;
                    break;
                case 3: Text = "Lote (georef en LOTE) - Emp: " + EmpId + " Modo: " + Modo +
                               " - Frac: " + FracId + " Manz: " + ManzId + " Lote: " + LoteId;
                    break;
                default: Text = "Mapeo - Emp: " + EmpId + " Modo: " + Modo;
                    break;
            }

            bool deleteMode = Modo == "DEL";

            // En modo DEL no se permite dibujar, solo visualizar
            btnRestart.Enabled = !deleteMode;
            btnBackPoint.Enabled = !deleteMode;
            btnSave.Text = deleteMode ? "Eliminar" : "Guardar";

            // The DSN file is looked up next to the executable and handed to the factory along
            // with the identifiers.
            string dsnPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CONEXION.DSN");

            // Construir el adapter de la entidad a mapear
            entidad = GeoEntityFactory.Crear(Tipo, dsnPath, EmpId, FracId, ManzId, LoteId);

            // Fire-and-forget, so the constructor returns before the map is ready. Clicks made
            // before then reach ExecuteScript's null check.
            InitializeMapAsync();

            btnRestart.Click += (s, e) => 
            { 
                ExecuteScript("clearMap();"); 
            };

            btnBackPoint.Click += (s, e) => 
            { 
                ExecuteScript("deleteLast();"); 
            };

            btnSave.Click += BtnSave_Click;
        }

        // Constructor sin parámetros (para compatibilidad con el diseñador)
        public Form1() : this("", "DEL", 0, "", "", "") { }

        /// <summary>
        /// The constructor starts this without awaiting it. Missing network, a missing assets
        /// folder or a failed read of the neighbouring shapes shows a message and leaves the map
        /// unloaded.
        /// </summary>
        private async void InitializeMapAsync()
        {
            // Sin Internet no hay mapa (los tiles de Google Maps son remotos):
            // mensaje claro en vez de una espera silenciosa.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show(
                    "No hay conexión a Internet. El mapa no se puede cargar.",
                    "Sin conexión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // CoreWebView2 is null until this completes. Every later use in this method depends on
            // it.
            await webViewMap.EnsureCoreWebView2Async(null);

            string webAssetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webassets");

            if (!Directory.Exists(webAssetsPath))
            {
                MessageBox.Show("No se encontró la carpeta de assets:\n" + webAssetsPath, "Faltan archivos", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            webViewMap.CoreWebView2.SetVirtualHostNameToFolderMapping(AssetsHost, webAssetsPath, CoreWebView2HostResourceAccessKind.Allow);

            // La entidad arma su JSON
            IMapBuilder mapBuilder;
            try
            {
                // The catch labels any failure here as a database error, including a failure in
                // ConModo or CrearMapBuilder itself.
                mapBuilder = entidad.CrearMapBuilder().ConModo(Modo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error de base de datos", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string configScript =
                   "window.APP_CONFIG={googleMapsKey:'" + AppConfig.GoogleMapsApiKey + "'};";
            string dataScript =
                "window.APP_DATA=" + mapBuilder.GenerarDataJson() + ";";
            // Registered before Navigate, so window.APP_CONFIG and window.APP_DATA exist when
            // index.html's document is created.
            await webViewMap.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(configScript + dataScript);

            // Subscribed before navigation so no message from the page is missed.
            webViewMap.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            webViewMap.CoreWebView2.Navigate("https://" + AssetsHost + "/index.html");
        }

        private async void ExecuteScript(string script)
        {
            // Guards clicks that arrive before InitializeMapAsync finishes, or after it returned
            // early.
            if (webViewMap?.CoreWebView2 == null)
            {
                MessageBox.Show("El motor WebView2 aún no está listo. Intentá de nuevo.", "Mapa no cargado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The script's return value is discarded. Results from the page arrive only
                // through web messages.
                await webViewMap.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al ejecutar script en el mapa: " + ex.Message, "Error de ejecución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns true only when the root has the named property and it is a non-empty array. For
        /// example, {"p":[1]} gives true, while {"p":[]}, a missing property or malformed JSON
        /// gives false. A non-object root makes TryGetProperty throw, and the catch turns that into
        /// false.
        /// </summary>
        private static bool ArrayHasElements(string json, string property)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.TryGetProperty(property, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        return arr.GetArrayLength() > 0;
                    }
                }
            }
            catch
            {
                // JSON inválido o sin propiedades esperadas: tratamos como "no hay datos"
            }

            return false;
        }

        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // In DEL mode the page's messages carry nothing to persist.
            if (Modo == "DEL")
            {
                return; // Modo DEL no necesita procesar coordenadas
            }

            try
            {
                string jsonString = e.WebMessageAsJson;

                // Algunos entornos envuelven el JSON en comillas dobles, necesitamos deserializar dos veces
                if (jsonString.StartsWith("\"") && jsonString.EndsWith("\""))
                {
                    // Unwraps a JSON string literal. For example, "\"[{...}]\"" becomes "[{...}]",
                    // which then parses as the array.
                    jsonString = JsonSerializer.Deserialize<string>(jsonString);
                }

                // A literal JSON null yields a null array, which SaveCoordinatesToDatabase reports
                // as nothing to save.
                lastCoords = JsonSerializer.Deserialize<Coordinate[]>(jsonString);
                SaveCoordinatesToDatabase();
            }
            catch (Exception ex)
            {
                // Shows both parse failures and exceptions thrown while saving.
                MessageBox.Show($"Error al procesar coordenadas: {ex.Message}");
            }
        }

        // Modo DEL = Eliminar; resto = Guardar.
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // DEL deletes directly after confirmation and never involves the page.
            if (Modo == "DEL")
            {
                if (MessageBox.Show("¿Confirmás eliminar la georreferencia?", "Confirmar eliminación",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    DeleteGeoFromDatabase();
                }
                return;
            }

            if (MessageBox.Show("¿Confirmás guardar el mapeo actual?", "Confirmar guardado",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Does not write anything itself. The save happens only if the page answers with a
                // web message.
                ExecuteScript("saveMap();");
            }
        }

        private void SaveCoordinatesToDatabase()
        {
            // Also catches an empty drawing, where the page sends [], so nothing is written to the
            // database.
            if (lastCoords == null || lastCoords.Length == 0)
            {
                MessageBox.Show("No hay coordenadas para guardar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // La entidad persiste las coordenadas
            if (entidad.GuardarGeoData(lastCoords, out string message))
            {
                MessageBox.Show(message);
                Close(); // cerrar explícitamente tras guardar exitosamente
            }
            else
            {
                MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs only from BtnSave_Click in DEL mode, after the user confirms.
        /// </summary>
        private void DeleteGeoFromDatabase()
        {
            // La entidad elimina su georreferencia
            if (entidad.EliminarGeoData(out string message))
            {
                MessageBox.Show(message);
                Close(); // cerrar explícitamente tras eliminar exitosamente
            }
            else
            {
                MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
