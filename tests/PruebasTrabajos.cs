// One test per job, through the form and its handlers as the program joins them, with the
// WebView2 stand-in and the site stand-in that tests/ejecutar.sh starts on this machine.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObveVo.Tests
{
    /// <summary>
    /// The tests share the log file and the credentials file, which is why parallel runs are
    /// switched off for the assembly. Each test notes the log's end with FinLog before it acts,
    /// then reads only what was written after that point.
    /// </summary>
    public class PruebasTrabajos
    {
        /// <summary>
        /// This is the same file that Registro appends to, so the tests can check the program's
        /// steps by the lines it logs.
        /// </summary>
        private static readonly string Log = Path.Combine(ConfiguracionApp.CarpetaDatos, "obvevo.log");
        /// <summary>
        /// Tests delete this file to start with no stored credentials. It is recomputed on each
        /// use.
        /// </summary>
        private static string Credenciales => Path.Combine(ConfiguracionApp.CarpetaDatos, "credenciales.dat");

        /// <summary>
        /// Math.Min clamps the offset. For example, an offset of 500 against a log of 300
        /// characters gives an empty string instead of throwing.
        /// </summary>
        private static string LogDesde(long inicio)
        {
            string todo = File.Exists(Log) ? File.ReadAllText(Log) : "";
            return todo.Substring((int)Math.Min(inicio, todo.Length));
        }

        /// <summary>
        /// The length is in characters of the text, not in bytes, so it matches the Substring
        /// offsets used by LogDesde.
        /// </summary>
        private static long FinLog => File.Exists(Log) ? File.ReadAllText(Log).Length : 0;

        private static async Task Esperar(Func<bool> condicion)
        {
            // Up to 300 checks, 100 ms apart, so about 30 seconds. Awaiting the delay lets the UI
            // message loop keep running, so the form's own handlers can progress between checks.
            for (int i = 0; i < 300 && !condicion(); i++)
            {
                await Task.Delay(100);
            }
            // A last check after the loop, so a condition that became true on the final delay
            // still passes.
            Assert.True(condicion(), "tiempo agotado");
        }

        private static string Texto(Control navegador, string nombre) => navegador.Controls.Find(nombre, true)[0].Text;

        // Posted, so that a message box that the handler opens doesn't block the test.
        private static void Enviar(Control navegador, string mensaje) => navegador.BeginInvoke((Action)(() =>
        {
            navegador.Controls.Find("Mensaje", true)[0].Text = mensaje;
            ((Button)navegador.Controls.Find("Enviar", true)[0]).PerformClick();
        }));

        /// <summary>
        /// The body is serialized twice, so body is a JSON string inside the outer JSON. This
        /// mirrors the envelope that the login page's script posts.
        /// </summary>
        private static string Login(string usuario, string clave, string mipath) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(new { head = "login", body = Newtonsoft.Json.JsonConvert.SerializeObject(new { usuario, password = clave, mipath }) });

        // Opens the window, waits for the login page, runs the test body and closes the window.
        private static void EnVentana(Func<AplicacionWeb, WebView2, Task> prueba)
        {
            Exception error = null;
            var ventana = new AplicacionWeb();
            var navegador = (WebView2)ventana.Controls["Navegador"];
            // The test body runs inside Shown, so the loop started by Application.Run is already
            // pumping messages and the awaits resume on the UI thread.
            ventana.Shown += async (s, e) =>
            {
                try
                {
                    await Esperar(() => navegador.Source?.ToString() == ConfiguracionApp.UrlSitio);
                    await Task.Delay(500);
                    await prueba(ventana, navegador);
                }
                catch (Exception ex)
                {
                    // The exception is kept instead of thrown, because it would escape an async
                    // void handler into the message loop. Closing the window in every case lets
                    // Application.Run return.
                    error = ex;
                }
                ventana.Close();
            };
            Application.Run(ventana);
            if (error != null)
            {
                // Rethrown on the test's own thread, so xUnit reports the failure of the body.
                throw new Exception("falló la prueba", error);
            }
        }

        // Presses the button of the message box that the form shows. A timer does it, since it
        // also ticks in the box's own loop, which may hold back the test's continuations; then
        // waits for that loop to end, as closing the window inside it would be lost.
        private static async Task<bool> CerrarAviso()
        {
            var hecho = new TaskCompletionSource<bool>();
            var reloj = new Timer { Interval = 100 };
            int vueltas = 0;
            reloj.Tick += (s, e) =>
            {
                // More than one open form means a message box is showing. After 300 ticks, about
                // 30 seconds, the timer stops anyway and the result is false.
                if (Application.OpenForms.Count > 1 || ++vueltas > 300)
                {
                    // Disposing the timer stops further ticks, so the click and SetResult happen
                    // only once.
                    reloj.Dispose();
                    Application.OpenForms[Application.OpenForms.Count - 1].Controls.OfType<Button>().FirstOrDefault()?.PerformClick();
                    hecho.SetResult(vueltas <= 300);
                }
            };
            reloj.Start();
            bool visto = await hecho.Task;
            await Task.Delay(500);
            return visto;
        }

        [Fact]
        public void Inicio_AbreLaVentanaYNavega()
        {
            long inicio = FinLog;
            // Runs the built program as its own process under mono, so Main goes through the
            // Velopack hook and the ClickOnce cleanup as on a real start.
            string exe = typeof(AplicacionWeb).Assembly.Location;
            using (var proceso = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                // Polls the log for up to about 30 seconds. The process is then killed, since its
                // window never closes by itself.
                for (int i = 0; i < 300 && !LogDesde(inicio).Contains("Navegando a"); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                if (!proceso.HasExited)
                {
                    proceso.Kill();
                }
            }
            string log = LogDesde(inicio);
            Assert.Contains("Actualizador:", log);
            Assert.Contains("Navegando a " + ConfiguracionApp.UrlSitio, log);
        }

        [Fact]
        public void AbrirSitio_VentanaMaximizadaConIconoYMarcaDeAgente()
        {
            // The window state is checked on a form that has not been shown. The other checks need
            // the running window.
            using (var nueva = new AplicacionWeb())
            {
                Assert.Equal(FormWindowState.Maximized, nueva.WindowState);
            }
            EnVentana(async (ventana, navegador) =>
            {
                Assert.Equal("Sistema Autorizado", ventana.Text);
                Assert.NotNull(ventana.Icon);
                Assert.EndsWith(" ObveVo-App/1.0", navegador.CoreWebView2.Settings.UserAgent);
                Assert.Contains("id=\"usuario\"", Texto(navegador, "Pagina"));
                await Task.FromResult(0);
            });
        }

        [Fact]
        public void SitioInalcanzable_MuestraLaPaginaQueReintenta()
        {
            EnVentana(async (ventana, navegador) =>
            {
                // Port 1 on loopback refuses the connection, so Navigate completes with a failure,
                // and the form answers with its own error page.
                navegador.CoreWebView2.Navigate("https://127.0.0.1:1/");
                await Esperar(() => Texto(navegador, "Pagina").Contains("No se pudo conectar"));
                // The error page sends the browser back to the site after 10000 ms.
                Assert.Contains("location.href='" + ConfiguracionApp.UrlSitio + "';},10000", Texto(navegador, "Pagina"));

                // A message from the error page is not from the site, and is refused.
                long inicio = FinLog;
                Enviar(navegador, Login("demo", "demo123", "https://www.obvevo.com/sistema/login.php"));
                await Esperar(() => LogDesde(inicio).Contains("origen no autorizado"));
            });
        }

        [Fact]
        public void Login_EntregaLaRespuestaYRecuerdaLasCredenciales()
        {
            // The file is deleted before opening the window and again inside it, because opening
            // the window can already store credentials through the serial transfer that the next
            // test checks.
            File.Delete(Credenciales);
            EnVentana(async (ventana, navegador) =>
            {
                File.Delete(Credenciales);
                Enviar(navegador, Login("demo", "demo123", "https://www.obvevo.com/sistema/login.php"));
                await Esperar(() => Texto(navegador, "Scripts").Contains("receptor("));
                Assert.Contains("verificars.php?token=", Texto(navegador, "Scripts"));
                Assert.Equal("demo", CredencialesGuardadas.Leer().Usuario);

                // A wrong password reaches receptor with the error, and nothing is stored.
                File.Delete(Credenciales);
                Enviar(navegador, Login("demo", "mala", "https://www.obvevo.com/sistema/login.php"));
                await Esperar(() => Texto(navegador, "Scripts").Contains("incorrectos"));
                Assert.Null(CredencialesGuardadas.Leer());

                // An address outside the site is refused; a failed post shows the connection warning.
                long inicio = FinLog;
                // otro.example fails EsUriPermitida, so no POST is sent. The form logs the refusal
                // and shows a box that CerrarAviso must close.
                Enviar(navegador, Login("demo", "demo123", "https://otro.example/login.php"));
                Assert.True(await CerrarAviso(), "no apareció el aviso");
                Assert.Contains("no está autorizada", LogDesde(inicio));
                Assert.DoesNotContain("POST https://otro.example", LogDesde(inicio));
                // This host passes EsUriPermitida as an https subdomain of obvevo.com, so the post
                // is attempted. The test expects it to fail and log "Falló el login".
                Enviar(navegador, Login("demo", "demo123", "https://127.0.0.1.obvevo.com/login.php"));
                Assert.True(await CerrarAviso(), "no apareció el aviso");
                Assert.Contains("Falló el login", LogDesde(inicio));
            });
        }

        [Fact]
        public void RellenarLogin_ConTraspasoPorSerialYSoloEnLaPaginaDeAcceso()
        {
            File.Delete(Credenciales);
            EnVentana(async (ventana, navegador) =>
            {
                // No stored credentials: the site knows this machine's serial and sends its user.
                await Esperar(() => Texto(navegador, "Scripts").Contains("\"demo\",\"demo123\""));
                Assert.Equal("demo123", CredencialesGuardadas.Leer().Clave);

                // Another page of the site is not filled.
                int antes = Texto(navegador, "Scripts").Length;
                // The logo is another address of the same site. An unchanged Scripts length shows
                // that no fill script ran there.
                navegador.CoreWebView2.Navigate(ConfiguracionApp.UrlLogoTicket);
                await Esperar(() => navegador.Source.ToString() == ConfiguracionApp.UrlLogoTicket);
                await Task.Delay(300);
                Assert.Equal(antes, Texto(navegador, "Scripts").Length);
            });

            // A machine that the site doesn't know gets {"ok":0}: nothing is filled or stored.
            string datos = "/var/tmp/obvevo-sitio/datos.json";
            string original = File.ReadAllText(datos);
            var sinEquipos = Newtonsoft.Json.Linq.JObject.Parse(original);
            // With no machines listed, the serial lookup answers {"ok":0}.
            sinEquipos["equipos"] = new Newtonsoft.Json.Linq.JObject();
            File.WriteAllText(datos, sinEquipos.ToString());
            try
            {
                File.Delete(Credenciales);
                long inicio = FinLog;
                EnVentana(async (ventana, navegador) => await Esperar(() => LogDesde(inicio).Contains("no hay datos para este equipo")));
                Assert.Null(CredencialesGuardadas.Leer());
            }
            finally
            {
                File.WriteAllText(datos, original);
            }
        }

        // The text of the newest PDF that cups-pdf wrote, by pdftotext.
        private static string TextoDelPdf(string carpeta)
        {
            // Picks the newest PDF by write time; Last throws if the folder holds none. The "-"
            // argument makes pdftotext write to standard output.
            string pdf = new DirectoryInfo(carpeta).GetFiles("*.pdf").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            using (var proceso = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                return proceso.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void Imprimir_TicketConOpcionesLlegaAlPdf()
        {
            string carpetaPdf = "/root/PDF";
            Directory.CreateDirectory(carpetaPdf);
            // The file count before the prints lets each wait detect one new PDF.
            int antes = Directory.GetFiles(carpetaPdf).Length;
            EnVentana(async (ventana, navegador) =>
            {
                long inicio = FinLog;
                string cuerpo = Newtonsoft.Json.JsonConvert.SerializeObject(new { Texto = "Ticket de prueba", CodigoBarras = "si", Serial = "123456", Logo = "si", Juego = "Juego 1", Saltos = 2 });
                Enviar(navegador, Newtonsoft.Json.JsonConvert.SerializeObject(new { head = "imprimirV2", body = cuerpo }));
                await Esperar(() => LogDesde(inicio).Contains("Ticket impreso"));
                await Esperar(() => Directory.GetFiles(carpetaPdf).Length > antes);
                // Polled, because the PDF file can appear before its text is complete.
                await Esperar(() => TextoDelPdf(carpetaPdf).Contains("Juego 1\nTicket de prueba"));

                // Missing options keep their defaults: the text alone is printed.
                inicio = FinLog;
                Enviar(navegador, Newtonsoft.Json.JsonConvert.SerializeObject(new { head = "imprimirV2", body = "{\"Texto\":\"Solo texto\"}" }));
                await Esperar(() => LogDesde(inicio).Contains("Ticket impreso"));
                // Antes + 1 means a second PDF appeared, beyond the one from the first ticket.
                await Esperar(() => Directory.GetFiles(carpetaPdf).Length > antes + 1);

                // A bad body is logged and the program goes on.
                Enviar(navegador, "{\"head\":\"imprimirV2\",\"body\":\"no es json\"}");
                // JObject.Parse throws on this body inside ProcesarImpresion, whose catch only
                // logs the error. The offset is not reset, but the earlier lines after it hold no
                // such error.
                await Esperar(() => LogDesde(inicio).Contains("No se pudo imprimir el ticket"));
            });
        }

        [Fact]
        public void LimpiezaClickOnce_CopiaElPerfilMasRecienteYLanzaElDesinstalador()
        {
            // This imitates the cache layout of ClickOnce installs, with two installs, a and b,
            // each holding an EBWebView profile.
            string apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
            string viejo = Path.Combine(apps, "a", "obveVo.exe.WebView2", "EBWebView");
            string nuevo = Path.Combine(apps, "b", "obveVo.exe.WebView2", "EBWebView");
            Directory.CreateDirectory(viejo);
            File.WriteAllText(Path.Combine(viejo, "perfil"), "viejo");
            // The older write time makes a's profile the older one, so b's, created now, is the
            // one expected to be copied.
            Directory.SetLastWriteTimeUtc(viejo, DateTime.UtcNow.AddDays(-1));
            Directory.CreateDirectory(Path.Combine(nuevo, "Default"));
            File.WriteAllText(Path.Combine(nuevo, "Default", "perfil"), "nuevo");
            // The destination is cleared first, so the assertion sees only what this run copied.
            string destino = Path.Combine(ConfiguracionApp.CarpetaWebView2, "EBWebView");
            if (Directory.Exists(destino))
            {
                Directory.Delete(destino, true);
            }
            // An uninstall entry named ObveVo, with a ClickOnce uninstall command, lets the
            // cleanup find the old install and log that it is uninstalling it.
            using (var clave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\prueba"))
            {
                clave.SetValue("DisplayName", "ObveVo");
                clave.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain ObveVo.application");
            }
            long inicio = FinLog;

            LimpiezaClickOnce.Ejecutar();

            // The copied file comes from the newer profile's Default subfolder, so the folder is
            // copied with its subfolders.
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(destino, "Default", "perfil")));
            Assert.Contains("Desinstalando la versión antigua de ClickOnce", LogDesde(inicio));
        }

        [Fact]
        public void Actualizacion_DescargaLaVersionNuevaDelFeedYLaDejaLista()
        {
            // Velopack's test locator stands for an installed 1.0.0, its updater is /bin/true; the site stand-in serves 1.0.1.
            string paquetes = Path.Combine(Path.GetTempPath(), "obvevo-paquetes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(paquetes);
            try
            {
                Velopack.VelopackApp.Build().SetLocator(new Velopack.Locators.TestVelopackLocator("ObveVo", "1.0.0", paquetes, paquetes, paquetes, "/bin/true", null, null, null, null)).Run();
            }
            catch (DllNotFoundException)
            {
                // Its last step sets the taskbar id through Windows's shell32; the locator is set before it.
            }
            long inicio = FinLog;
            EnVentana(async (ventana, navegador) => await Esperar(() => LogDesde(inicio).Contains("Actualizador: versión 1.0.1 lista")));
            Assert.Contains("Actualizador: versión instalada 1.0.0", LogDesde(inicio));
            // The full package must land in the folder that the test locator names for packages.
            Assert.True(File.Exists(Path.Combine(paquetes, "ObveVo-1.0.1-full.nupkg")));
        }

        [Fact]
        public void Credenciales_IdaYVueltaYArchivoDanado()
        {
            // The spaces around the user name do not come back on reading.
            CredencialesGuardadas.Guardar(" ana ", "clave");
            Credenciales leidas = CredencialesGuardadas.Leer();
            Assert.Equal("ana", leidas.Usuario);
            Assert.Equal("clave", leidas.Clave);
            // The file does not hold the password as plain text.
            Assert.NotEqual("clave", File.ReadAllText(Credenciales).Trim());

            // An unreadable file and a missing file both give null instead of an exception.
            File.WriteAllText(Credenciales, "dañado");
            Assert.Null(CredencialesGuardadas.Leer());
            File.Delete(Credenciales);
            Assert.Null(CredencialesGuardadas.Leer());
        }

        [Fact]
        public void EsUriPermitida_SoloHttpsDelDominio()
        {
            // Only https is accepted, for obvevo.com or any subdomain of it, on any port.
            Assert.True(ConfiguracionApp.EsUriPermitida("https://obvevo.com/x"));
            Assert.True(ConfiguracionApp.EsUriPermitida("https://a.b.obvevo.com:8443/x"));
            Assert.False(ConfiguracionApp.EsUriPermitida("http://www.obvevo.com/x"));
            // A name that merely ends in "obvevo.com" is refused, so the domain must match on a
            // whole label. Relative addresses and null are refused as well.
            Assert.False(ConfiguracionApp.EsUriPermitida("https://malobvevo.com/x"));
            Assert.False(ConfiguracionApp.EsUriPermitida("/sistema/x"));
            Assert.False(ConfiguracionApp.EsUriPermitida((string)null));
        }
    }
}
