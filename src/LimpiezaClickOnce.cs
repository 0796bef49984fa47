/*
 * Finds older ClickOnce installs of the app in the current user's uninstall registry and starts
 * their uninstallers. An entry qualifies only if its uninstall command mentions dfshim and its
 * display name equals NombreProductoAntiguo or starts with NombreProductoMuyAntiguo. For the first
 * kind, the newest old WebView2 profile is copied into the new data folder before the uninstaller
 * starts, unless a profile already exists there. Ejecutar logs any exception and returns normally.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ObveVo
{
    /// <summary>
    /// Retira la versión antigua instalada con ClickOnce una vez que se instala la versión
    /// nueva con Velopack. Si las dos quedan instaladas, Windows muestra la aplicación dos
    /// veces, y la vieja nunca se actualiza sola.
    ///
    /// Se reconoce por su desinstalador de ClickOnce (dfshim) y por su nombre registrado;
    /// otros programas nunca se tocan.
    /// </summary>
    internal static class LimpiezaClickOnce
    {
        // Nombre con el que se registró la versión antigua instalada con ClickOnce.
        private const string NombreProductoAntiguo = "ObveVo";
        // Una versión anterior de este mismo programa.
        private const string NombreProductoMuyAntiguo = "El Inmejorable";

        // Registro de desinstalación, por usuario.
        private const string ClaveDesinstalacion =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>Retira las versiones ClickOnce instaladas junto a la actual.</summary>
        public static void Ejecutar()
        {
            try
            {
                // Only HKEY_CURRENT_USER is read; uninstall entries under HKEY_LOCAL_MACHINE are
                // not examined.
                using (RegistryKey raiz = Registry.CurrentUser.OpenSubKey(ClaveDesinstalacion))
                {
                    if (raiz == null)
                    {
                        return;
                    }

                    // Keys are opened read-only; the removal itself is left to the started
                    // process.
                    foreach (string nombre in raiz.GetSubKeyNames())
                    {
                        using (RegistryKey entrada = raiz.OpenSubKey(nombre))
                        {
                            // entrada is null when the subkey cannot be opened by name. Both
                            // values then become null, and the entry is skipped.
                            string producto = entrada?.GetValue("DisplayName") as string;
                            string desinstalador = entrada?.GetValue("UninstallString") as string;

                            // Las aplicaciones ClickOnce se desinstalan con dfshim.
                            if (string.IsNullOrEmpty(desinstalador)
                                || desinstalador.IndexOf("dfshim", StringComparison.OrdinalIgnoreCase) < 0
                                || string.IsNullOrEmpty(producto))
                            {
                                continue;
                            }

                            // Exact name match, ignoring case. The profile copy runs before the
                            // uninstaller starts, while the old folders are still in place.
                            if (string.Equals(producto, NombreProductoAntiguo, StringComparison.OrdinalIgnoreCase))
                            {
                                // Antes de borrarla se copian sus datos (sesión iniciada y caché
                                // del motor de navegación) para que la versión nueva no pida entrar
                                // otra vez.
                                MigrarDatosWebView();

                                Registro.Info("Desinstalando la versión antigua de ClickOnce");
                                // Starts the uninstaller without waiting, and the loop continues
                                // with the next entry.
                                Desinstalar(desinstalador);
                            }
                            else if (producto.StartsWith(NombreProductoMuyAntiguo, StringComparison.OrdinalIgnoreCase))
                            {
                                Registro.Info("Desinstalando la versión muy antigua (" + producto + ")");
                                Desinstalar(desinstalador);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Si algo falla, la aplicación sigue funcionando con normalidad.
                Registro.Error("No se pudo limpiar la instalación antigua de ClickOnce", ex);
            }
        }

        /// <summary>
        /// Copia la sesión iniciada y la caché del motor de navegación desde la versión vieja
        /// a la versión nueva, para no pedir los datos de nuevo. No falla nunca: si algo no se
        /// copia, se omite y la aplicación sigue funcionando como hasta ahora.
        /// </summary>
        private static void MigrarDatosWebView()
        {
            try
            {
                // EBWebView is the profile folder WebView2 creates inside its user data folder, so
                // this is the profile the new browser will load.
                string destino = Path.Combine(ConfiguracionApp.CarpetaWebView2, "EBWebView");

                // Si ya existe perfil en la versión nueva, no se hace nada.
                if (Directory.Exists(destino))
                {
                    // An existing profile is never overwritten, so the copy happens at most once
                    // for this data folder.
                    return;
                }

                // Carpeta donde ClickOnce instala sus aplicaciones.
                string raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                if (!Directory.Exists(raiz))
                {
                    return;
                }

                // Puede haber varias carpetas de datos de la versión vieja: se copia la más
                // reciente, y si no hay ninguna no se copia nada y se sigue igual.
                string origen = System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OrderByDescending(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Select(
                                Directory.EnumerateDirectories(raiz, "obveVo.exe.WebView2", SearchOption.AllDirectories),
                                (string d) => Path.Combine(d, "EBWebView")),
                            Directory.Exists),
                        (string d) => Directory.GetLastWriteTimeUtc(d)));

                // The query takes every folder named obveVo.exe.WebView2 at any depth, maps it to
                // its EBWebView child, keeps the children that exist and orders them newest first
                // by last write time. Null means no candidate was found.
                if (origen == null)
                {
                    Registro.Info("Migración WebView2: no hay datos antiguos que copiar");
                    return;
                }

                Registro.Info("Migración WebView2: copiando datos desde " + origen);
                // The destination does not exist yet at this point; CopiarCarpeta creates it.
                CopiarCarpeta(origen, destino);
                Registro.Info("Migración WebView2: terminada");
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudieron migrar los datos del WebView2 antiguo", ex);
            }
        }

        /// <summary>
        /// Copia una carpeta completa a otra, incluidas sus subcarpetas. Los archivos que la
        /// versión vieja todavía tenga bloqueados se omiten en vez de hacer fallar la copia.
        /// </summary>
        private static void CopiarCarpeta(string origen, string destino)
        {
            // Created before any file is copied, so empty source folders are reproduced as empty
            // folders.
            Directory.CreateDirectory(destino);

            foreach (string archivo in Directory.GetFiles(origen))
            {
                // Each file has its own try, so a locked file skips only itself. Exceptions other
                // than IOException, such as denied access, leave this method and reach the catch
                // in MigrarDatosWebView, which stops the copy there.
                try
                {
                    // El archivo puede estar abierto por otro proceso: se abre compartiendo
                    // lectura y escritura; si aun así no se puede (IOException) se omite.
                    using (FileStream fin = new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (FileStream fout = new FileStream(Path.Combine(destino, Path.GetFileName(archivo)), FileMode.Create))
                    {
                        // The output stream was opened with FileMode.Create, so a file of the same
                        // name in the destination is overwritten.
                        fin.CopyTo(fout);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    Registro.Info("Migración WebView2: se omitió " + Path.GetFileName(archivo) + " (" + ex.Message + ")");
                }
            }

            foreach (string subcarpeta in Directory.GetDirectories(origen))
            {
                // Recursion depth follows the depth of the source tree.
                CopiarCarpeta(subcarpeta, Path.Combine(destino, Path.GetFileName(subcarpeta)));
            }
        }

        /// <summary>
        /// Ejecuta la orden de desinstalación. El desinstalador es un proceso aparte: una
        /// vez que arranca sigue su trabajo aunque esta aplicación se cierre después.
        /// </summary>
        private static void Desinstalar(string orden)
        {
            // La orden viene en dos partes: el programa a ejecutar y sus parámetros.
            int separador = orden.IndexOf(' ');
            // Splits at the first space. For "prog.exe /a b", programa is prog.exe and parametros
            // is /a b. With no space, or a space at index 0, the whole text is the program and no
            // parameters are passed.
            string programa = separador > 0 ? orden.Substring(0, separador) : orden;
            string parametros = separador > 0 ? orden.Substring(separador + 1) : "";

            // UseShellExecute lets the shell resolve the program through the search path. The
            // started process is not awaited.
            Process.Start(new ProcessStartInfo(programa, parametros) { UseShellExecute = true });
        }
    }
}
