/*
 * Builds the data a web map page needs to show one fracción: its outline, its label, the other
 * fracciones and an edit mode. GenerarDataJson packs these into one camelCase JSON object.
 * GenerarHtml wraps that JSON in a page that only displays it, and adds a script that blocks
 * editing when the mode is DEL. Both generators read _modo when they run, so ConModo has to be
 * called before them to take effect.
 */
using System.Collections.Generic;
using System.Text.Json;
using System;

namespace MapasLotes
{
    public class FraccionMapBuilder : IMapBuilder
    {
        private readonly string _geoJson;
        private readonly string _nombreFraccionActual;
        private readonly List<FraccionInfo> _otrasFracciones;
        /// <summary>
        /// Default mode. ConModo replaces it with a trimmed, upper-case value.
        /// </summary>
        private string _modo = "UPD";
        /// <summary>
        /// Returns the parsed root of s. When s is blank or is not valid JSON, it returns an empty
        /// JSON array instead. Clone detaches the element from its JsonDocument, so the element
        /// stays usable after this method returns.
        /// </summary>
        private static JsonElement ParseOrEmpty(string s)
        {
            try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(s) ? "[]" : s).RootElement.Clone(); }
            catch { return JsonDocument.Parse("[]").RootElement.Clone(); }
        }

        public IMapBuilder ConModo(string modo)
        {
            // Normalizing here makes " del " and "DEL" compare equal later. Blank input restores
            // UPD. Returns this so calls can be chained.
            _modo = string.IsNullOrWhiteSpace(modo) ? "UPD" : modo.Trim().ToUpperInvariant();
            return this;
        }

        public FraccionMapBuilder(string geoJson, List<FraccionInfo> otrasFracciones = null, string nombreFraccionActual = "Fracción")
        {
            // A blank outline is stored as "[]" so that ParseOrEmpty always has text to parse.
            _geoJson = string.IsNullOrWhiteSpace(geoJson) ? "[]" : geoJson;
            _otrasFracciones = otrasFracciones ?? new List<FraccionInfo>();
            _nombreFraccionActual = nombreFraccionActual;
        }

        public string GenerarDataJson()
        {
            var payload = new
            {
                tipo = "fraccion",
                modo = _modo,
                geo = ParseOrEmpty(_geoJson),
                label = _nombreFraccionActual,
                others = _otrasFracciones
            };
            // The camelCase policy changes the nested FraccionInfo keys (Nombre becomes nombre,
            // Coordenadas becomes coordenadas). The top-level keys are already lower case. Example
            // output:
            // {"tipo":"fraccion","modo":"UPD","geo":[{"lat":1,"lng":2}],"label":"F1","others":[]}.
            return System.Text.Json.JsonSerializer.Serialize(
                payload,
                new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }
            );
        }

        [Obsolete("Usar assets externos (index.html + app.css + app.js) y GenerarDataJson().")]
        public string GenerarHtml()
        {
            var json = GenerarDataJson();
            // The JSON text is serialized a second time into a JavaScript string literal and shown
            // through textContent, so the page prints it rather than running it.
            var html = "\r\n<!DOCTYPE html><html><head><meta charset='utf-8'><title>MapasLotes - Faltan assets</title>\r\n" +
                "<style>body{font-family:Segoe UI,Roboto,Arial,sans-serif;padding:24px}code,pre{background:#f6f8fa;padding:8px 10px;border-radius:6px}pre{white-space:pre-wrap;word-break:break-word}</style>\r\n" +
                "</head><body>\r\n" +
                "<h2>Faltan assets web</h2>\r\n" +
                "<p>Copie la carpeta <code>webassets</code> junto al .exe (index.html/app.css/app.js).</p>\r\n" +
                "<p>APP_DATA generada:</p>\r\n" +
                "<pre id='dump'></pre>\r\n" +
                "<script>var data=" + JsonSerializer.Serialize(json) + ";document.getElementById('dump').textContent=data;</script>\r\n" +
                "</body></html>";
            // por si se usa este fallback en DEL
            return AppendModoGuard(html, _modo);
        }

        /// <summary>
        /// For DEL, appends a script that swaps the page's clearMap, deleteLast and saveMap
        /// functions for no-ops where they exist. It then lays a transparent overlay over the whole
        /// viewport at the highest z-index, which takes every pointer event so the map below can't
        /// be clicked. The overlay waits for DOMContentLoaded while the body may not exist yet.
        /// Script errors are only logged as warnings.
        /// </summary>
        private static string AppendModoGuard(string html, string modo)
        {
            // Solo en modo DEL se bloquea la edición
            if (!string.Equals(modo, "DEL", StringComparison.OrdinalIgnoreCase))
                return html;

            return html + "\r\n<script>(function(){\r\n" +
                "  try{\r\n" +
                "    var noop=function(){};\r\n" +
                "    if(typeof window.clearMap==='function')   window.clearMap=noop;\r\n" +
                "    if(typeof window.deleteLast==='function') window.deleteLast=noop;\r\n" +
                "    if(typeof window.saveMap==='function')    window.saveMap=function(){};\r\n" +
                "    function addOverlay(){\r\n" +
                "      var ov=document.createElement('div');\r\n" +
                "      ov.style.position='fixed'; ov.style.inset='0';\r\n" +
                "      ov.style.zIndex='2147483647'; ov.style.background='transparent';\r\n" +
                "      ov.style.pointerEvents='auto'; document.body.appendChild(ov);\r\n" +
                "    }\r\n" +
                "    if(document.readyState==='loading'){document.addEventListener('DOMContentLoaded',addOverlay);}else{addOverlay();}\r\n" +
                "  }catch(e){console&&console.warn&&console.warn(e);}\r\n" +
                "})();</script>";
        }
    }
}
