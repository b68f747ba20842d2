/*
 * Checks six positional command-line arguments and then starts the WinForms map window. The
 * company id must be alphanumeric. The mode must parse case-insensitively to INS, UPD or DEL. The
 * type must be an integer defined in TipoDestino, 1 to 3. Any failure shows the usage message and
 * returns without creating a form. On success, the API key is loaded from appSettings into
 * AppConfig before Form1 is built, and Form1 receives the mode as upper-case text and the type as
 * an int.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace MapasLotes
{
    internal static class Program
    {

        /// <summary>
        /// WinForms requires the UI thread to run in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Arguments beyond the sixth are ignored. Unused ids must still be passed, for example
            // as "", so that the later arguments keep their positions.
            if (args == null || args.Length < 6)
            {
                ShowUsage("Cantidad de parámetros insuficiente (se requieren 6).");
                return;
            }

            // Parámetros posicionales (siempre se reciben los 6)
            string empId = args[0]?.Trim() ?? "";
            string modoStr = args[1]?.Trim() ?? "";
            string tipoStr = args[2]?.Trim() ?? "";
            string fracId = args[3]?.Trim() ?? "";
            string manzId = args[4]?.Trim() ?? "";
            string loteId = args[5]?.Trim() ?? "";

            // Validar empId: no vacío y solo alfanumérico (sin símbolos)
            if (string.IsNullOrWhiteSpace(empId) || !Regex.IsMatch(empId, "^[A-Za-z0-9]+$"))
            {
                ShowUsage("EmpId debe ser alfanumérico y no vacío.");
                return;
            }

            // Validar modo
            if (modoStr.Length != 3 || !Enum.TryParse<Modo>(modoStr, true, out var modo))
            {
                // Together with the case-insensitive parse, the length check accepts forms such as
                // "ins" or "Upd" and rejects longer text such as "INSERT".
                ShowUsage("Modo inválido. Use INS, UPD o DEL (3 caracteres).");
                return;
            }

            // Validar tipo
            if (!int.TryParse(tipoStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tipoInt) ||
                !Enum.IsDefined(typeof(TipoDestino), tipoInt))
            {
                // IsDefined rechaza enteros fuera de 1..3 que un cast a TipoDestino aceptaría sin
                // error.
                ShowUsage("Tipo inválido. Use 1 (Fracción), 2 (Manzana en LOTE) o 3 (Lote en LOTE).");
                return;
            }

            try
            {
                // Both calls must run before any window is created;
                // SetCompatibleTextRenderingDefault throws if a window already exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // La clave real de Google Maps se configura en App.config (appSettings).
                AppConfig.GoogleMapsApiKey = ConfigurationManager.AppSettings["GoogleMapsApiKey"] ?? AppConfig.GoogleMapsApiKey;
                // The mode text is the enum name, so an argument of "upd" reaches Form1 as "UPD".
                Application.Run(new Form1(empId, modo.ToString().ToUpperInvariant(), tipoInt, fracId, manzId, loteId));
            }
            catch (Exception ex)
            {
                // Errors from reading the configuration or from constructing or running the form
                // end up here; after the message, Main returns and the process exits.
                MessageBox.Show(
                    $"Ocurrió un error al iniciar la aplicación:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Shows the specific reason above the fixed usage text. Every caller returns right after
        /// this, so no form is opened.
        /// </summary>
        private static void ShowUsage(string detalle)
        {
            MessageBox.Show(
                $"{detalle}\n\n" +
                "Uso:\n" +
                "MapasLotes.exe <EmpId> <Modo[INS|UPD|DEL]> <Tipo[1|2|3]> <FracId> <ManzId> <LoteId>\n\n" +
                "Parámetros:\n" +
                "  EmpId   = string alfanumérico (longitud variable, usado como filtro de empresa)\n" +
                "  Modo    = INS (crear), UPD (modificar), DEL (eliminar)\n" +
                "  Tipo    = 1 (Fracción), 2 (Manzana en tabla LOTE), 3 (Lote en tabla LOTE)\n" +
                "  FracId  = Id de la fracción (obligatorio siempre)\n" +
                "  ManzId  = Id de la manzana (obligatorio en Tipo=2 y Tipo=3)\n" +
                "  LoteId  = Id del lote (obligatorio en Tipo=3)\n\n" +
                "Ejemplos:\n" +
                "  Tipo=1 (Fracción): MapasLotes.exe EMPRESA01 INS 1 FR-001 \"\" \"\"\n" +
                "  Tipo=2 (Manzana):  MapasLotes.exe EMPRESA01 UPD 2 FR-001 MZ-12 \"\"\n" +
                "  Tipo=3 (Lote):     MapasLotes.exe EMPRESA01 DEL 3 FR-001 MZ-12 LT-45",
                "Parámetros inválidos",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }

        /// <summary>
        /// Used only to validate and normalize the mode argument; Form1 receives the name as a
        /// string.
        /// </summary>
        private enum Modo { INS, UPD, DEL }
        /// <summary>
        /// Used only to validate the type argument; Form1 receives the plain int.
        /// </summary>
        private enum TipoDestino { Fraccion = 1, Manzana = 2, Lote = 3 }
    }
}
