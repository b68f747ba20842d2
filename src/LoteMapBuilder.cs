/*
 * Turns the lot screen's data into one JSON payload for the web map: the current lot, its fraction
 * and block outlines with their names, and the lists of sibling lots and other blocks. Outline
 * strings arrive as JSON text and are embedded as parsed elements, so the page receives nested
 * arrays rather than quoted strings. ConModo sets the edit mode and must be called before
 * GenerarDataJson. GenerarHtml wraps the same payload in a fallback page and, in "DEL" mode,
 * appends a script that blocks editing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MapasLotes
{
    public class LoteMapBuilder : IMapBuilder
    {
        private readonly string _geoJsonLoteActual;
        private readonly string _geoJsonFraccion;
        private readonly string _nombreFraccion;
        private readonly List<LoteInfo> _otrosLotes;
        private readonly string _geoJsonManzana;
        private readonly string _nombreManzana;
        private readonly List<ManzanaInfo> _otrasManzanas;
/// <summary>
/// Blank or unparseable text becomes an empty array instead of raising an exception. Clone makes
/// the element independent of the lifetime of the parsed JsonDocument.
/// </summary>
private static System.Text.Json.JsonElement ParseOrEmpty(string s)
{
    try { return System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(s) ? "[]" : s).RootElement.Clone(); }
    catch { return System.Text.Json.JsonDocument.Parse("[]").RootElement.Clone(); }
}

        // Modo de edición: "UPD" (guardar) | "DEL" (solo lectura)
        private string _modo = "UPD";

        /// <summary>
        /// Normalizes the mode, so " del " becomes "DEL" and blank becomes "UPD". It changes this
        /// instance and returns it, so it must run before GenerarDataJson for the mode to appear in
        /// the output.
        /// </summary>
        public IMapBuilder ConModo(string modo)
        {
            _modo = string.IsNullOrWhiteSpace(modo) ? "UPD" : modo.Trim().ToUpperInvariant();
            return this;
        }

    public LoteMapBuilder(string geoJson, string fraccionJson, string nombreFraccion, string manzanaJson = null, string nombreManzana = null, List<LoteInfo> otrosLotes = null, List<ManzanaInfo> otrasManzanas = null)
        {
            // Blank inputs become "[]", and null names or lists get defaults, so GenerarDataJson
            // never sees null.
            _geoJsonLoteActual = string.IsNullOrWhiteSpace(geoJson) ? "[]" : geoJson;
            _geoJsonFraccion = string.IsNullOrWhiteSpace(fraccionJson) ? "[]" : fraccionJson;
            _nombreFraccion = nombreFraccion ?? "Fracción";
            _otrosLotes = otrosLotes ?? new List<LoteInfo>();
            _geoJsonManzana = string.IsNullOrWhiteSpace(manzanaJson) ? "[]" : manzanaJson;
            _nombreManzana = nombreManzana ?? "Manzana";
            _otrasManzanas = otrasManzanas ?? new List<ManzanaInfo>();
        }
public string GenerarDataJson()
{
    var data = new
    {
        type      = "lote",
        modo      = _modo,
        geoJson   = ParseOrEmpty(_geoJsonLoteActual),
        fraccion  = ParseOrEmpty(_geoJsonFraccion),
        fraccionNombre = _nombreFraccion,
        manzana   = ParseOrEmpty(_geoJsonManzana),
        manzanaNombre = _nombreManzana,
        otrosLotes = _otrosLotes,
        otrasManzanas = _otrasManzanas
    };
    // The anonymous type's names are already lower-case. The camel-case policy matters for the
    // list items, where ManzanaInfo.Nombre and Coordenadas come out as "nombre" and "coordenadas".
    return System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    });
}
        [Obsolete("Usar assets externos (index.html + app.js + app.css) y GenerarDataJson().")]
        public string GenerarHtml()
        {
            // The payload is serialized a second time so that it becomes a JavaScript string
            // literal. The page then shows the raw JSON text rather than an object.
            var dataJson = GenerarDataJson();
            return AppendModoGuard($@"
<!DOCTYPE html>
<html>
<head><meta charset=""utf-8""><title>MapasLotes - Faltan assets</title>
<style>
body {{ font-family: Segoe UI, Roboto, Arial, sans-serif; padding: 24px }}
code,pre {{ background:#f6f8fa; padding:8px 10px; border-radius:6px }}
pre {{ white-space: pre-wrap; word-break: break-word }}
</style>
</head>
<body>
  <h2>Faltan assets web</h2>
  <p>Copie la carpeta <code>webassets</code> junto al .exe con: <code>index.html</code>, <code>app.css</code>, <code>app.js</code>.</p>
  <p>APP_DATA generada:</p>
  <pre id=""dump""></pre>
<script>
  var data = {JsonSerializer.Serialize(dataJson)};
  document.getElementById('dump').textContent = data;
</script>
</body>
</html>", _modo);
        }
/// <summary>
/// Anything other than "DEL", in any case, returns the page untouched. In DEL mode the script swaps
/// clearMap, deleteLast and saveMap for no-ops where they exist. It also lays a transparent
/// full-window div at the top z-index to catch every click, waiting for DOMContentLoaded if the
/// body is not ready yet.
/// </summary>
private static string AppendModoGuard(string html, string modo)
{
    if (!string.Equals(modo, "DEL", StringComparison.OrdinalIgnoreCase)) return html;
    return html + @"
<script>(function(){
  try{
    var noop=function(){};
    if(typeof window.clearMap==='function')   window.clearMap=noop;
    if(typeof window.deleteLast==='function') window.deleteLast=noop;
    if(typeof window.saveMap==='function')    window.saveMap=function(){};
    function addOverlay(){
      var ov=document.createElement('div');
      ov.style.position='fixed'; ov.style.inset='0';
      ov.style.zIndex='2147483647'; ov.style.background='transparent';
      ov.style.pointerEvents='auto'; document.body.appendChild(ov);
    }
    if(document.readyState==='loading'){document.addEventListener('DOMContentLoaded',addOverlay);}else{addOverlay();}
  }catch(e){console&&console.warn&&console.warn(e);}
})();</script>";
}

    }
}
