// STAND-IN DEL CONTROL WebView2 (no es WebView2), solo para compilaciones fuera de Windows.
// El control real necesita el runtime Edge WebView2 de Windows y bajo Mono falla al pintar.
// Este es un Control que solo pinta su fondo; la página la corre CoreWebView2 (Core.cs) con Jint.
// Tiene solo los miembros que usan Form1.cs y Form1.Designer.cs.
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        public bool AllowExternalDrop { get; set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public double ZoomFactor { get; set; } = 1;

        /// <summary>
        /// Null hasta que termina EnsureCoreWebView2Async.
        /// </summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Como el real, termina después de devolver el control al llamador (en el bucle de
        /// mensajes si lo hay); los mensajes de la página se entregan en ese mismo contexto.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            SynchronizationContext contexto = SynchronizationContext.Current ?? new SynchronizationContext();
            await Task.Yield();
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(contexto);
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
