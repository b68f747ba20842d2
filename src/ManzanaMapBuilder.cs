/*
 * Builds the JSON payload for the block screen: the current block, its fraction outline and name,
 * the fraction's other blocks, and all fractions of the company. Outline text is embedded as
 * parsed JSON. ConModo sets the mode before GenerarDataJson runs, and the fallback GenerarHtml
 * page gets an editing block in "DEL" mode.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MapasLotes
{
    public class ManzanaMapBuilder : IMapBuilder
    {
        private readonly string _geoJsonManzana;
        private readonly string _geoJsonFraccion;
        private readonly string _nombreFraccion;
        private readonly List<ManzanaInfo> _otrasManzanas;
        private readonly List<FraccionInfo> _fracciones;


/// <summary>
/// Empty or malformed JSON text turns into an empty array. Clone keeps the element usable apart
/// from the JsonDocument it came from.
/// </summary>
private static System.Text.Json.JsonElement ParseOrEmpty(string s)
{
    try { return System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(s) ? "[]" : s).RootElement.Clone(); }
    catch { return System.Text.Json.JsonDocument.Parse("[]").RootElement.Clone(); }
}

        // Modo de edición: "UPD" (guardar) | "DEL" (solo lectura)
        private string _modo = "UPD";

        /// <summary>
        /// For example, "del" becomes "DEL", and null or spaces become "UPD". The method returns
        /// the same instance for chaining.
        /// </summary>
        public IMapBuilder ConModo(string modo)
        {
            _modo = string.IsNullOrWhiteSpace(modo) ? "UPD" : modo.Trim().ToUpperInvariant();
            return this;
        }

    /// <summary>
    /// No block name is taken here, so the payload carries only the fraction name.
    /// </summary>
    public ManzanaMapBuilder(string geoJson, string fraccionJson, string nombreFraccion, List<ManzanaInfo> otrasManzanas = null, List<FraccionInfo> fracciones = null)
        {
            _geoJsonManzana = string.IsNullOrWhiteSpace(geoJson) ? "[]" : geoJson;
            _geoJsonFraccion = string.IsNullOrWhiteSpace(fraccionJson) ? "[]" : fraccionJson;
            _nombreFraccion = nombreFraccion ?? "Fracción";
            _otrasManzanas = otrasManzanas ?? new List<ManzanaInfo>();
            _fracciones = fracciones ?? new List<FraccionInfo>();
        }
/// <summary>
/// The "type" value "manzana" distinguishes this payload from the lot builder's "lote".
/// </summary>
public string GenerarDataJson()
{
    var data = new
    {
        type          = "manzana",
        modo          = _modo,
        fraccion      = ParseOrEmpty(_geoJsonFraccion),
        fraccionNombre= _nombreFraccion,
        manzana       = ParseOrEmpty(_geoJsonManzana),
        otrasManzanas = _otrasManzanas,
        fracciones    = _fracciones
    };
    // Camel case affects the list items: the Nombre and Coordenadas of each ManzanaInfo are
    // written as "nombre" and "coordenadas".
    return System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    });
}
        [Obsolete("Usar assets externos (index.html + app.css + app.js) y GenerarDataJson().")]
        public string GenerarHtml()
        {
            // Re-serializing the JSON string yields a quoted JavaScript literal, so the dump shows
            // the text as it is.
            var dataJson = GenerarDataJson();
            return AppendModoGuard($@"
<!DOCTYPE html><html><head><meta charset='utf-8'><title>MapasLotes - Faltan assets</title>
<style>body{{font-family:Segoe UI,Roboto,Arial,sans-serif;padding:24px}}code,pre{{background:#f6f8fa;padding:8px 10px;border-radius:6px}}pre{{white-space:pre-wrap;word-break:break-word}}</style>
</head><body>
<h2>Faltan assets web</h2>
<p>Copie la carpeta <code>webassets</code> junto al .exe (index.html/app.css/app.js).</p>
<p>APP_DATA generada:</p>
<pre id='dump'></pre>
<script>var data={JsonSerializer.Serialize(dataJson)};document.getElementById('dump').textContent=data;</script>
</body></html>", _modo);
        }
/// <summary>
/// Only "DEL", compared without regard to case, adds the script. The script replaces the map's
/// clear, delete-last and save functions with no-ops, and covers the window with a transparent
/// overlay that intercepts pointer input.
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
      ov.style.position='fixed'; ov.style.inset='0'; ov.style.zIndex='2147483647';
      ov.style.background='transparent'; ov.style.pointerEvents='auto';
      document.body.appendChild(ov);
    }
    if(document.readyState==='loading'){document.addEventListener('DOMContentLoaded',addOverlay);}else{addOverlay();}
  }catch(e){console&&console.warn&&console.warn(e);}
})();</script>";
}

    }
}
