/*
 * Makes sure the WebView2 runtime is present before the form creates its browser. AsegurarAsync
 * checks for an installed version. When none is found, it downloads the bootstrapper to the temp
 * folder, runs it elevated and silent, waits up to a time limit, deletes the file and checks
 * again. The final check, not the installer's exit code, decides the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace ObveVo
{
    /// <summary>
    /// Garantiza que el motor de navegación (Microsoft Edge WebView2 Runtime) esté presente.
    ///
    /// El SDK de WebView2 solo sirve para compilar; en equipos nuevos el motor no
    /// viene instalado. Sin él, el navegador integrado no puede mostrar la página y el usuario
    /// solo ve una ventana en blanco dentro del programa. Para evitarlo, al detectar que falta,
    /// se descarga el instalador oficial desde Microsoft y se instala antes de abrir la ventana
    /// principal.
    /// </summary>
    internal static class InstaladorWebView2
    {
        // Instalador reducido ("bootstrapper") oficial: en cada equipo descarga e instala
        // únicamente el motor correspondiente a su versión de Windows y arquitectura.
        private const string UrlBootstrapper = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        /// <summary>
        /// Ten minutes, passed to WaitForExit as 10 × 60 × 1000 = 600,000 ms.
        /// </summary>
        private const int MinutosMaximosInstalacion = 10;

        /// <summary>True si el motor de navegación ya está instalado.</summary>
        public static bool EstaInstalado()
        {
            try
            {
                // Devuelve la versión instalada; si no hay motor, lanza una excepción.
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return !string.IsNullOrEmpty(version);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Only the not-found exception means the runtime is absent; any other exception
                // propagates to the caller.
                return false;
            }
        }

        /// <summary>
        /// Se asegura de que el motor de navegación esté presente. Si falta, descarga el
        /// instalador desde Microsoft y lo instala (aparece la ventana de permiso de Windows).
        /// Devuelve true si al final el motor está disponible.
        /// </summary>
        public static async Task<bool> AsegurarAsync()
        {
            if (EstaInstalado())
            {
                return true;
            }

            Registro.Info("WebView2 Runtime no encontrado; se intentará instalar automáticamente");

            // A fixed name in the temp folder, so a file left there by an earlier attempt is
            // overwritten.
            string rutaInstalador = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");

            try
            {
                // Cliente propio, liberado al terminar la descarga, con un tiempo de espera
                // generoso por el tamaño del instalador.
                using (HttpClient cliente = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    // ConfigureAwait(true) resumes on the caller's context, here the form's UI
                    // thread.
                    byte[] datos = await cliente.GetByteArrayAsync(UrlBootstrapper).ConfigureAwait(true);
                    File.WriteAllBytes(rutaInstalador, datos);
                }

                // The runas verb asks Windows for elevation and requires UseShellExecute. If the
                // user declines the prompt, Process.Start throws and the method returns false.
                var info = new ProcessStartInfo
                {
                    FileName  = rutaInstalador,
                    // /silent /install: sin ventanas ni botones, e instalación real del motor.
                    Arguments = "/silent /install",
                    Verb      = "runas",
                    UseShellExecute = true
                };

                using (Process proceso = Process.Start(info))
                {
                    // Espera en un hilo aparte para no congelar la ventana. Si tarda demasiado
                    // se sigue igual y se comprueba al final.
                    bool terminado = await Task.Run(() =>
                        proceso.WaitForExit(MinutosMaximosInstalacion * 60 * 1000))
                        .ConfigureAwait(true);
                    // If the wait timed out, the installer keeps running and the log records it as
                    // unfinished.
                    Registro.Info("Instalador de WebView2 terminó con código " +
                        (proceso.HasExited ? proceso.ExitCode.ToString() : "(sin terminar)"));
                }
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudo instalar WebView2 automáticamente", ex);
                return false;
            }
            finally
            {
                // Deletion fails while the installer is still running; that failure is ignored and
                // the file stays.
                try { File.Delete(rutaInstalador); } catch { }
            }

            // Checked again regardless of the exit code, so an installer that finished late or
            // reported an error still counts as success if the runtime is now available.
            bool listo = EstaInstalado();
            Registro.Info(listo ? "WebView2 Runtime instalado correctamente"
                                : "WebView2 Runtime sigue sin estar disponible");
            return listo;
        }
    }
}
