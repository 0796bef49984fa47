/*
 * Hosts the sales site in a WebView2 control and connects it to the local machine. On load, the
 * updater is started, the browser engine is ensured and initialized, and the site page is opened.
 * Each finished navigation either fills the login form from stored or server-transferred
 * credentials, or shows an error page that retries by itself. Messages posted by the page are
 * dispatched by their head: a login is posted to the server with the C: volume serial, and the
 * reply is handed back to the page's receptor function. The HTTP client, the cached serial and the
 * once-per-run transfer flag are shared by these handlers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObveVo
{
    /// <summary>
    /// Contiene toda la lógica esencial de la aplicación nativa:
    ///
    ///  * Carga la pantalla de acceso y controla el intercambio de mensajes con ella.
    ///  * Envía al servidor los datos de inicio de sesión pedidos por la pantalla y entrega
    ///    la respuesta a la propia pantalla.
    ///  * Recuerda el usuario y completa el formulario de la pantalla.
    ///  * Si no hay un usuario recordado, pregunta al servidor si la aplicación anterior
    ///    guardó alguno para este equipo.
    /// </summary>
    public partial class AplicacionWeb : Form
    {
        // Un único envío al servidor. HttpClient se crea una sola vez y se reutiliza: crear
        // uno nuevo por cada envío agota los puertos de red del equipo.
        private static readonly HttpClient ClienteHttp = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(ConfiguracionApp.TiempoEsperaRedSegundos)
        };

        // Serial del disco C: se consulta una sola vez; la pantalla de acceso puede pedirlo
        // varias veces y no cambia mientras la aplicación está abierta.
        private string serialDisco;

        // El traspaso desde la aplicación anterior se pide una sola vez por ejecución.
        private bool traspasoIntentado;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created in InitializeComponent, but its CoreWebView2 is only usable after
        /// EnsureCoreWebView2Async completes in IniciarWebViewAsync, which is why every browser
        /// event is attached there.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 Navegador;

        public AplicacionWeb()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so this title replaces the one the designer code
            // sets.
            Text = "Sistema Autorizado";
        }

        /// <summary>
        /// Runs once when the form loads. Failures while preparing the engine are caught here,
        /// logged and shown to the user, and the form is closed because no page could be displayed.
        /// </summary>
        private async void AplicacionWeb_Load(object sender, EventArgs e)
        {
            // Started before the engine setup, so update checks begin even when the engine later
            // fails and the form closes.
            ActualizadorApp.Iniciar();

            try
            {
                await IniciarWebViewAsync();
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudo iniciar el WebView2", ex);
                MessageBox.Show(
                    "No se pudo iniciar el navegador integrado.\n\n" +
                    "Verifique que 'Microsoft Edge WebView2 Runtime' esté instalado y vuelva a abrir la aplicación." +
                    "\n\nDetalle: " + ex.Message,
                    "ObveVo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Prepara y activa el control de navegación (WebView2) y abre la pantalla de acceso.
        /// </summary>
        private async System.Threading.Tasks.Task IniciarWebViewAsync()
        {
            // El motor de navegación (WebView2 Runtime) no se instala junto con la aplicación;
            // si falta, se descarga e instala para no dejar al usuario con una ventana vacía.
            if (!await InstaladorWebView2.AsegurarAsync())
            {
                // Thrown so that the catch in AplicacionWeb_Load shows the error and closes the window.
                throw new InvalidOperationException(
                    "No se pudo instalar 'Microsoft Edge WebView2 Runtime' automáticamente.");
            }

            // El motor de navegación guarda su propia caché en una carpeta propia
            // de la aplicación; al no existir se crea junto con el resto de los datos de usuario.
            Directory.CreateDirectory(ConfiguracionApp.CarpetaWebView2);

            // A null browser folder lets WebView2 use the installed runtime. The second argument
            // is the user data folder, which holds the profile, cookies and saved passwords that
            // the browser settings below rely on.
            CoreWebView2Environment entorno = await CoreWebView2Environment.CreateAsync(
                null, ConfiguracionApp.CarpetaWebView2);

            // Must complete before CoreWebView2 is touched; until then that property is null.
            await Navegador.EnsureCoreWebView2Async(entorno);

            // Autocompletado y guardado de contraseñas del propio navegador.
            Navegador.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;
            Navegador.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
            // Marca en la cadena de identificación para que el servidor reconozca a este programa.
            Navegador.CoreWebView2.Settings.UserAgent += " " + ConfiguracionApp.MarcaAgente + "/1.0";

            // Recepción de mensajes de la página hospedada.
            Navegador.CoreWebView2.WebMessageReceived += LlegadaDeDatos;

            // Subscribed before Navigate, so the completion of the first load is not missed.
            Navegador.CoreWebView2.NavigationCompleted += NavegacionCompletada;

            Registro.Info("Navegando a " + ConfiguracionApp.UrlSitio);
            Navegador.CoreWebView2.Navigate(ConfiguracionApp.UrlSitio);
        }

        /// <summary>
        /// Al terminar de cargar una página, completa la pantalla de acceso con el último
        /// usuario recordado. Si la carga falla, muestra una página que reintenta sola.
        /// </summary>
        private async void NavegacionCompletada(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Una navegación cancelada no es una falla verdadera.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Returning here keeps a load that was interrupted by another navigation, such as
                // the retry script below, from being replaced by the error page.
                return;
            }

            if (e.IsSuccess)
            {
                // RellenarLoginAsync checks the current address itself, so a successful load of a
                // non-login page leaves the form untouched.
                await RellenarLoginAsync();
            }
            else
            {
                Registro.Info("Falló la navegación: " + e.WebErrorStatus);

                // Página mínima que reintenta; sin esto, un corte de internet deja una
                // ventana en blanco permanente incluso si se recupera la conexión.
                const string paginaError =
                    "<html><head><meta charset='utf-8'></head>" +
                    "<body style='font-family:Segoe UI,Arial;text-align:center;margin-top:20%'>" +
                    "<h2>No se pudo conectar con el servidor</h2>" +
                    "<p>Verifique su conexi&oacute;n a internet. Reintentando autom&aacute;ticamente...</p>" +
                    "<script>setTimeout(function(){location.href='" + ConfiguracionApp.UrlSitio + "';},10000);</script>" +
                    "</body></html>";
                // Loading this string raises NavigationCompleted again. Its source is not an https
                // site address, so the fill step returns without doing anything. After 10000 ms
                // (10 s) the script reloads the site, and the cycle repeats until a load succeeds.
                Navegador.NavigateToString(paginaError);
            }
        }

        /// <summary>
        /// Procesa los mensajes que llegan desde la página hospedada.
        /// Cada mensaje llega con un encabezado ("head") que indica qué debe hacer la aplicación,
        /// y con el contenido que esa operación necesita ("body").
        /// </summary>
        private async void LlegadaDeDatos(object sender, CoreWebView2WebMessageReceivedEventArgs datos)
        {
            // The whole dispatch sits in one try because an async void handler has no caller to
            // receive exceptions. Malformed JSON or a failed step is only logged.
            try
            {
                // Solo se acepta tráfico que provenga del propio sitio.
                if (!ConfiguracionApp.EsUriPermitida(datos.Source))
                {
                    Registro.Info("Mensaje rechazado: origen no autorizado (" + datos.Source + ")");
                    return;
                }

                string texto = datos.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(texto))
                {
                    return;
                }

                // Expected shape: an object whose head names the command and whose body holds JSON
                // text as a string, for example {"head":"login","body":"{\"usuario\":...}"}. A
                // missing head yields null and falls through to the unknown-command branch.
                JObject json = JObject.Parse(texto);
                string orden = (string)json["head"];

                Registro.Info("Mensaje de la web: head=" + orden + " origen=" + datos.Source);

                if (orden == "login")
                {
                    // Awaited so the reply reaches the page before this handler finishes. Each
                    // incoming message starts its own handler, so two messages can still
                    // interleave at their awaits.
                    await ProcesarLoginAsync(json);
                }
                else if (orden == "imprimirV2")
                {
                    ProcesarImpresion(json);
                }
                else
                {
                    Registro.Info("Mensaje ignorado: comando desconocido '" + orden + "'");
                }
            }
            catch (Exception ex)
            {
                Registro.Error("Error procesando un mensaje de la web", ex);
            }
        }

        /// <summary>
        /// Envía al servidor los datos de inicio de sesión y entrega la respuesta al panel
        /// de mensajes de la pantalla de acceso.
        /// </summary>
        private async System.Threading.Tasks.Task ProcesarLoginAsync(JObject json)
        {
            try
            {
                // The body is itself JSON text, so it is parsed a second time. Its mipath value is
                // the address the form is posted to.
                JObject datos = JObject.Parse((string)json["body"]);
                string url = (string)datos["mipath"];

                // El servidor a contactar se toma del propio mensaje de la pantalla, así
                // que se comprueba aquí también que sea uno autorizado.
                if (!ConfiguracionApp.EsUriPermitida(url))
                {
                    Registro.Info("Login rechazado: la dirección de destino no está autorizada (" + url + ")");
                    MessageBox.Show(
                        "La dirección de inicio de sesión no está autorizada.",
                        "ObveVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // El serial se manda en cada inicio de sesión para identificar el equipo.
                string serial = await ObtenerSerialDiscoAsync();

                // Sent as URL-encoded form fields. A missing usuario or password is sent as an
                // empty value, and serial is empty when the disk could not be read.
                var campos = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("usuario", (string)datos["usuario"] ?? ""),
                    new System.Collections.Generic.KeyValuePair<string, string>("password", (string)datos["password"] ?? ""),
                    new System.Collections.Generic.KeyValuePair<string, string>("mipath",   url),
                    new System.Collections.Generic.KeyValuePair<string, string>("serial",   serial),
                    // Versión del protocolo de esta aplicación.
                    new System.Collections.Generic.KeyValuePair<string, string>("version",  ConfiguracionApp.VersionProtocolo),
                };

                // An unread serial is logged as (VACÍO) but is still sent, as an empty field.
                Registro.Info("Login -> POST " + url + " | usuario=" + (string)datos["usuario"]
                    + " | serial=" + (serial.Length > 0 ? serial : "(VACÍO)")
                    + " | version=" + ConfiguracionApp.VersionProtocolo);

                // Both the request content and the response are disposed once the reply has been
                // read and passed on.
                using (FormUrlEncodedContent contenido = new FormUrlEncodedContent(campos))
                using (HttpResponseMessage respuesta = await ClienteHttp.PostAsync(url, contenido))
                {
                    Registro.Info("Login <- HTTP " + (int)respuesta.StatusCode + " " + respuesta.StatusCode);
                    // Any non-2xx status throws here and ends in the catch below, so the page
                    // receives nothing and the user sees the connection warning.
                    respuesta.EnsureSuccessStatusCode();

                    string datosRespuesta = await respuesta.Content.ReadAsStringAsync();
                    Registro.Info("Login <- respuesta de " + datosRespuesta.Length + " caracteres entregada a la web");

                    // Si la respuesta contiene el enlace de verificación, se recuerdan los
                    // datos de acceso para rellenarlos la próxima vez.
                    if (datosRespuesta.IndexOf("verificars.php?token=", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The values stored are those the page sent, not anything from the reply.
                        // Storage failures are logged inside Guardar and never stop the reply from
                        // reaching the page.
                        CredencialesGuardadas.Guardar((string)datos["usuario"], (string)datos["password"]);
                    }

                    // Hands the raw reply text to the page's receptor function.
                    await EjecutorAsync(datosRespuesta);
                }
            }
            catch (Exception ex)
            {
                Registro.Error("Falló el login", ex);
                // Parse errors, network errors, the 30-second client timeout and non-success
                // statuses all end here with the same connection message.
                MessageBox.Show(
                    "No se pudo conectar con el servidor. Verifique su conexión a internet e intente de nuevo.",
                    "ObveVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Serial del disco C (o el que ya se consultó). "" si no se puede leer.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ObtenerSerialDiscoAsync()
        {
            // A non-null field means an earlier read succeeded. Null means the serial has not been
            // read yet or every earlier read failed.
            if (serialDisco != null)
            {
                return serialDisco;
            }

            // Leer el número del disco puede tardar unos segundos: se hace fuera de la
            // ventana de la aplicación para que no se vea trabada mientras tanto.
            string serial = await System.Threading.Tasks.Task.Run(() => LeerSerialDisco("C"));

            // Solo se guarda el resultado válido; si no se pudo leer, en la próxima
            // consulta se vuelve a intentar.
            if (serial.Length > 0)
            {
                serialDisco = serial;
            }

            return serial;
        }

        /// <summary>Lee el número serial de volumen del disco indicado. "" si no se puede.</summary>
        private static string LeerSerialDisco(string unidad)
        {
            if (string.IsNullOrEmpty(unidad))
            {
                unidad = "C";
            }

            try
            {
                // Builds the WMI path Win32_LogicalDisk.DeviceID="C:" for the default drive. Get
                // loads the instance, and a missing VolumeSerialNumber yields an empty string.
                using (System.Management.ManagementObject disk =
                    new System.Management.ManagementObject("Win32_LogicalDisk.DeviceID=\"" + unidad + ":\""))
                {
                    disk.Get();
                    return disk["VolumeSerialNumber"]?.ToString() ?? "";
                }
            }
            catch (Exception ex)   // En algunas situaciones WMI no se puede utilizar
            {
                Registro.Error("No se pudo leer el serial del disco " + unidad, ex);
                // The empty string signals failure to callers: a login sends it as is, and the
                // transfer request is skipped.
                return "";
            }
        }

        /// <summary>
        /// Escribe el usuario y la contraseña recordados sobre los campos del formulario de
        /// acceso y notifica el cambio.
        ///
        /// Si en el campo ya hay otro usuario escrito, no se toca nada; la contraseña solo
        /// se escribe si su campo está vacío.
        /// </summary>
        private async System.Threading.Tasks.Task RellenarLoginAsync()
        {
            try
            {
                // Solo se actúa en la pantalla de acceso, desde una dirección del sitio.
                Uri uriActual = Navegador.Source;
                // Navegador.Source can be a non-https page, such as the error page loaded from a
                // string, and such a page is rejected here.
                if (!ConfiguracionApp.EsUriPermitida(uriActual))
                {
                    return;
                }

                // Solo la pantalla de acceso tiene el formulario a completar.
                string ruta = uriActual.AbsolutePath.ToLowerInvariant();
                // The path is lower-cased first, so /Sistema/IndexINH.php also matches. Query
                // strings are not part of AbsolutePath and do not affect this check.
                if (!ruta.EndsWith("/indexinh-nueva.php") && !ruta.EndsWith("/indexinh.php"))
                {
                    return;
                }

                // Leer returns null for a missing, unreadable or incomplete file, and that null is
                // what triggers the transfer request below.
                Credenciales guardadas = CredencialesGuardadas.Leer();

                // Sin datos recordados: se piden una vez los de la aplicación anterior.
                if (guardadas == null && !traspasoIntentado)
                {
                    // Set before awaiting, so a second navigation that finishes during the request
                    // does not start another one. A failed transfer is not retried until the next
                    // run.
                    traspasoIntentado = true;
                    guardadas = await PedirTraspasoAsync();
                    if (guardadas != null)
                    {
                        // Stored on disk so later loads read the pair from the file instead of
                        // asking the server again.
                        CredencialesGuardadas.Guardar(guardadas.Usuario, guardadas.Clave);
                    }
                }

                if (guardadas == null)
                {
                    return;
                }

                // User and password are inserted through JsonConvert.SerializeObject, which
                // produces quoted and escaped JavaScript string literals, so a quote or backslash
                // cannot end the literal early. Example: a field holding " Ana " matches a stored
                // user ana after trimming and lower-casing, and is overwritten with the stored
                // spelling. The password is written only into an empty field. Bubbling input
                // events let the page's own listeners see the new values.
                string script =
                    "(function(u,p){" +
                    "var a=document.getElementById('usuario'),b=document.getElementById('password');" +
                    "if(!a||!b){return;}" +
                    // Solo se llena el usuario que fue recordado; si en el campo hay otro
                    // usuario escrito, se deja el suyo y no se escribe su contraseña encima.
                    "if(a.value&&a.value.trim().toLowerCase()!==u.toLowerCase()){return;}" +
                    "a.value=u;" +
                    "if(!b.value){b.value=p;}" +
                    "[a,b].forEach(function(x){x.dispatchEvent(new Event('input',{bubbles:true}));});" +
                    "})(" + JsonConvert.SerializeObject(guardadas.Usuario) +
                          "," + JsonConvert.SerializeObject(guardadas.Clave) + ");";

                // The script's result is ignored. If the page lacks either element with the ids
                // usuario and password, the function returns without changing anything.
                await Navegador.ExecuteScriptAsync(script);
            }
            catch (Exception ex)  // No se pudo escribir el usuario
            {
                Registro.Error("No se pudo rellenar el login", ex);
            }
        }

        /// <summary>
        /// Consulta al servidor si hay datos de acceso de la aplicación anterior guardados
        /// para este equipo. Devuelve null si no hay o si la consulta falla.
        /// </summary>
        private async System.Threading.Tasks.Task<Credenciales> PedirTraspasoAsync()
        {
            try
            {
                // Si el disco no se puede identificar no se hace la consulta.
                string serial = await ObtenerSerialDiscoAsync();
                if (serial.Length == 0)
                {
                    return null;
                }

                using (HttpRequestMessage peticion = new HttpRequestMessage(
                           HttpMethod.Post, ConfiguracionApp.UrlTraspaso))
                {
                    // The marker added to the browser's user agent does not apply to HttpClient
                    // requests, so it is added to this request by hand.
                    peticion.Headers.UserAgent.ParseAdd(ConfiguracionApp.MarcaAgente + "/1.0");
                    peticion.Content = new FormUrlEncodedContent(new[]
                        {
                            new System.Collections.Generic.KeyValuePair<string, string>("serial", serial)
                        });

                    using (HttpResponseMessage respuesta = await ClienteHttp.SendAsync(peticion))
                    {
                        if (!respuesta.IsSuccessStatusCode)
                        {
                            // Any non-2xx answer counts as no data for this machine.
                            return null;
                        }

                        JObject json = JObject.Parse(await respuesta.Content.ReadAsStringAsync());
                        // A missing or non-1 ok value means no data. For example, both {"ok":0}
                        // and {} return null.
                        if ((int?)json["ok"] != 1)
                        {
                            Registro.Info("Traspaso desde la app vieja: no hay datos para este equipo");
                            return null;
                        }

                        Registro.Info("Traspaso desde la app vieja: datos recibidos para el usuario " + (string)json["u"]);
                        // u and p are taken as given. Guardar skips storing them when the user is
                        // blank or the password is empty.
                        return new Credenciales { Usuario = (string)json["u"], Clave = (string)json["p"] };
                    }
                }
            }
            catch (Exception ex)
            {
                // Si la consulta falla, el usuario simplemente entra como siempre.
                Registro.Error("No se pudo pedir el traspaso de datos", ex);
                return null;
            }
        }

        /// <summary>
        /// Entrega la respuesta a la función "receptor" de la pantalla de acceso. Se usa JSON
        /// para que la respuesta llegue como un literal de texto válido.
        /// </summary>
        private async System.Threading.Tasks.Task EjecutorAsync(string respuesta)
        {
            // Null becomes an empty string. The serialized value is a quoted JavaScript string, so
            // a reply containing quotes or line breaks reaches receptor as one argument instead of
            // breaking the script.
            string literal = JsonConvert.SerializeObject(respuesta ?? "");
            await Navegador.ExecuteScriptAsync("receptor(" + literal + ")");
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container. The WebView2 control is a child control, so
            // base.Dispose disposes it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the browser fills the whole client area and the window opens maximized.
        /// Load is wired to AplicacionWeb_Load here, and that handler starts everything else.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager recursos =
                new System.ComponentModel.ComponentResourceManager(typeof(AplicacionWeb));
            Navegador = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)Navegador).BeginInit();
            SuspendLayout();
            //
            // Navegador
            //
            Navegador.AllowExternalDrop = true;
            Navegador.CreationProperties = null;
            Navegador.DefaultBackgroundColor = System.Drawing.Color.White;
            Navegador.Dock = DockStyle.Fill;
            Navegador.Location = new System.Drawing.Point(0, 0);
            Navegador.Name = "Navegador";
            Navegador.Size = new System.Drawing.Size(1233, 625);
            Navegador.TabIndex = 0;
            Navegador.ZoomFactor = 1D;
            //
            // AplicacionWeb
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1233, 625);
            Controls.Add(Navegador);
            Icon = (System.Drawing.Icon)recursos.GetObject("$this.Icon");
            Name = "AplicacionWeb";
            Text = "ObveVo";
            WindowState = FormWindowState.Maximized;
            Load += AplicacionWeb_Load;
            ((System.ComponentModel.ISupportInitialize)Navegador).EndInit();
            ResumeLayout(false);
        }
    }
}
