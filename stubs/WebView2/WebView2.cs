/*
 * Stand-in for the WebView2 control on non-Windows builds, where the Edge engine does not exist.
 * It renders nothing: it shows the page's HTML as text, each script it is asked to run in a pane
 * below, and a box whose button posts the typed text as the page's chrome.webview.postMessage would.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private readonly TextBox pagina = new TextBox { Name = "Pagina", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private readonly TextBox scripts = new TextBox { Name = "Scripts", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 120 };
        private readonly TextBox mensaje = new TextBox { Name = "Mensaje", Dock = DockStyle.Fill };
        private readonly Button enviar = new Button { Name = "Enviar", Text = "postMessage", Dock = DockStyle.Right };

        public WebView2()
        {
            Panel barra = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            barra.Controls.Add(mensaje);
            barra.Controls.Add(enviar);
            Controls.Add(pagina);
            Controls.Add(scripts);
            Controls.Add(barra);
            enviar.Click += (s, e) => CoreWebView2?.RecibirMensaje(mensaje.Text);
        }

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }
        public Uri Source { get; private set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.NavigateToString(htmlContent);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            scripts.AppendText(script + Environment.NewLine);
            return Task.FromResult("null");
        }

        internal void Mostrar(Uri source, string html)
        {
            Source = source;
            pagina.Text = html;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
