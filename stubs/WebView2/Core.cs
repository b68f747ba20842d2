// STAND-IN DE Microsoft.Web.WebView2.Core (no es WebView2), solo para compilaciones fuera de
// Windows. No hay navegador: Navigate lee la página de la carpeta mapeada a su host y corre sus
// <script> en un motor Jint donde "window" es el objeto global y
// window.chrome.webview.postMessage(x) dispara WebMessageReceived con el JSON de x. No hay DOM ni
// red: los scripts de otros hosts (Google Maps) no se cargan. Un script que falla se escribe en la
// consola y el siguiente corre igual, como en un navegador.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors
    }

    public class CoreWebView2Environment
    {
    }

    public class CoreWebView2CreationProperties
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private static readonly Regex Script = new Regex(@"<script\b([^>]*)>(.*?)</script\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Src = new Regex(@"\bsrc\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);

        private readonly SynchronizationContext _contexto;
        private readonly Dictionary<string, string> _carpetas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _scriptsAlCrear = new List<string>();
        private Engine _motor;

        internal CoreWebView2(SynchronizationContext contexto)
        {
            _contexto = contexto;
            _motor = CrearMotor();
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _carpetas[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scriptsAlCrear.Add(javaScript);
            return Task.FromResult(_scriptsAlCrear.Count.ToString());
        }

        /// <summary>
        /// Carga el documento en un motor nuevo: primero los scripts de creación de documento,
        /// después los &lt;script&gt; de la página en orden (en línea o archivos locales).
        /// </summary>
        public void Navigate(string uri)
        {
            var documento = new Uri(uri);
            string html = LeerLocal(documento);
            _motor = CrearMotor();
            if (html == null)
            {
                Console.Error.WriteLine("WebView2 stand-in: no se encontró " + uri);
                return;
            }

            foreach (string script in _scriptsAlCrear)
            {
                Correr(script, "documento creado");
            }
            foreach (Match m in Script.Matches(html))
            {
                Match src = Src.Match(m.Groups[1].Value);
                if (!src.Success)
                {
                    Correr(m.Groups[2].Value, uri);
                    continue;
                }
                var archivo = new Uri(documento, src.Groups[1].Value);
                string codigo = LeerLocal(archivo);
                if (codigo == null)
                {
                    Console.Error.WriteLine("WebView2 stand-in: sin red, no se carga " + archivo);
                    continue;
                }
                Correr(codigo, archivo.ToString());
            }
        }

        /// <summary>
        /// Devuelve el JSON del valor del script ("null" si falla o no tiene valor).
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            JsValue valor = Correr(javaScript, "ExecuteScriptAsync");
            return Task.FromResult(AJson(valor));
        }

        private Engine CrearMotor()
        {
            var motor = new Engine();
            motor.SetValue("__webviewPostMessage", new Action<string>(json =>
                _contexto.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null)));
            motor.Execute("var window = this; window.chrome = { webview: { postMessage: function (m) {" +
                " __webviewPostMessage(JSON.stringify(m === undefined ? null : m)); } } };");
            return motor;
        }

        private JsValue Correr(string codigo, string origen)
        {
            try
            {
                return _motor.Evaluate(codigo);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("WebView2 stand-in: error de script en " + origen + ": " + ex.Message);
                return JsValue.Undefined;
            }
        }

        private string AJson(JsValue valor)
        {
            if (valor.IsUndefined())
            {
                return "null";
            }
            JsValue json = new Jint.Native.Json.JsonSerializer(_motor).Serialize(valor);
            return json.IsUndefined() ? "null" : json.AsString();
        }

        private string LeerLocal(Uri uri)
        {
            if (!_carpetas.TryGetValue(uri.Host, out string carpeta))
            {
                return null;
            }
            string ruta = Path.Combine(carpeta, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            return File.Exists(ruta) ? File.ReadAllText(ruta) : null;
        }
    }
}
