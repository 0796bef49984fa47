/*
 * Checks a Velopack feed for a newer release once at start and then on a UI timer, downloads it,
 * and schedules it to be applied silently after the app exits, without a restart. Two flags keep
 * checks from overlapping and stop further checks once a release is staged.
 */
using System;
using System.Windows.Forms;
using Velopack;
using Velopack.Locators;

namespace ObveVo
{
    /// <summary>
    /// Verifica e instala las actualizaciones de la aplicación con Velopack: revisa al
    /// arrancar y luego cada cierto número de horas; la versión descargada se instala al
    /// cerrar la aplicación.
    /// </summary>
    internal static class ActualizadorApp
    {
        /// <summary>
        /// Null until Iniciar runs. RevisarAsync is only reached after the manager has been created
        /// and the app confirmed as installed.
        /// </summary>
        private static UpdateManager gestor;
        private static Timer temporizador;
        /// <summary>
        /// Keeps a timer tick from starting a second check while one is still waiting on the
        /// network.
        /// </summary>
        private static bool revisando;

        // La versión descargada ya está preparada para instalarse al cerrar;
        // no tiene sentido descargarla otra vez en las siguientes revisiones.
        private static bool actualizacionLista;

        /// <summary>
        /// Prepara el actualizador y comprueba una vez al arrancar. Si la aplicación no está
        /// instalada por Velopack (por ejemplo, abierta desde Visual Studio) no hace nada.
        /// </summary>
        public static void Iniciar()
        {
            try
            {
                // If the constructor throws, the catch below ends setup, leaving no timer and no
                // checks for this run.
                gestor = new UpdateManager(ConfiguracionApp.UrlActualizaciones);

                if (!gestor.IsInstalled)
                {
                    Registro.Info("Actualizador: la app no está instalada con Velopack; se omite la búsqueda de actualizaciones");
                    return;
                }

                Registro.Info("Actualizador: versión instalada " + gestor.CurrentVersion);

                // La primera se hace ya, en segundo plano, para no retrasar la apertura.
                RevisarAsync();

                // A Windows Forms timer, so ticks arrive on the UI thread. Four hours gives 4 × 60
                // × 60 × 1000 = 14,400,000 ms, well inside the int range of Interval.
                temporizador = new Timer { Interval = ConfiguracionApp.HorasEntreRevisiones * 60 * 60 * 1000 };
                temporizador.Tick += (s, e) => RevisarAsync();
                temporizador.Start();
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudo iniciar el actualizador", ex);
            }
        }

        private static async System.Threading.Tasks.Task RevisarAsync()
        {
            if (revisando || actualizacionLista)
            {
                return;
            }

            revisando = true;
            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread; nothing after this
                // point touches controls.
                UpdateInfo nueva = await gestor.CheckForUpdatesAsync().ConfigureAwait(false);
                // Null means there is no release newer than the installed one.
                if (nueva == null)
                {
                    Registro.Info("Actualizador: la aplicación está al día");
                    return;
                }

                Registro.Info("Actualizador: descargando versión " + nueva.TargetFullRelease.Version);
                await gestor.DownloadUpdatesAsync(nueva).ConfigureAwait(false);

                // La versión nueva se instala sola, sin ventanas ni reinicio, cuando se cierre la aplicación.
                gestor.WaitExitThenApplyUpdates(nueva.TargetFullRelease, silent: true, restart: false);
                // Set only after the apply step is scheduled, so a failed download is tried again
                // on the next tick.
                actualizacionLista = true;
                Registro.Info("Actualizador: versión " + nueva.TargetFullRelease.Version
                    + " lista; se instalará al cerrar la aplicación");
            }
            catch (Exception ex)
            {
                Registro.Error("Actualizador: falló la revisión de actualizaciones", ex);
            }
            finally
            {
                // Cleared even after a failure, so the next tick can try again.
                revisando = false;
            }
        }
    }
}
