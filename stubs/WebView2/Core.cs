/*
 * Stand-in for Microsoft.Web.WebView2.Core on non-Windows builds (see WebView2.cs): the members the
 * program calls. Navigate fetches the page over HTTP(S) and reports NavigationCompleted on the UI
 * thread, failed with a WebErrorStatus when the server can't be reached.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        CannotConnect,
        OperationCanceled,
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2CreationProperties
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Returns at once and ignores both arguments in this stub, unlike the WebView2 runtime,
        /// whose CreateAsync starts an environment that keeps its profile in userDataFolder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString()
        {
            // Gives a fixed text with this assembly's version, where the WebView2 runtime gives
            // the version of the installed Edge WebView2 runtime.
            return "stubs/WebView2 " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        /// <summary>
        /// Starts as the bare "Mozilla/5.0", unlike WebView2, whose default user agent is the
        /// engine's full browser string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0";
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string mensaje;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string mensaje)
        {
            Source = source;
            this.mensaje = mensaje;
        }

        public string Source { get; }

        public string TryGetWebMessageAsString()
        {
            return mensaje;
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Cliente = new HttpClient();
        private readonly WinForms.WebView2 control;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async void Navigate(string uri)
        {
            string html = "";
            bool exito = false;
            CoreWebView2WebErrorStatus estado = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                using (var peticion = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    peticion.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    using (HttpResponseMessage respuesta = await Cliente.SendAsync(peticion))
                    {
                        html = await respuesta.Content.ReadAsStringAsync();
                        exito = respuesta.IsSuccessStatusCode;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                estado = CoreWebView2WebErrorStatus.Timeout;
            }
            catch (HttpRequestException)
            {
                estado = CoreWebView2WebErrorStatus.CannotConnect;
            }
            Completar(new Uri(uri), html, exito, estado);
        }

        internal async void NavigateToString(string html)
        {
            await Task.Yield();
            Completar(new Uri("about:blank"), html, true, CoreWebView2WebErrorStatus.Unknown);
        }

        internal void RecibirMensaje(string texto)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(control.Source?.ToString(), texto));
        }

        private void Completar(Uri source, string html, bool exito, CoreWebView2WebErrorStatus estado)
        {
            control.Mostrar(source, html);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(exito, estado));
        }
    }
}
