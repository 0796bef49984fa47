/*
 * Keeps the application log: one dated line per call, appended to a plain text file in the data
 * folder, so a run can be read afterwards. It never throws, because it is called from catch blocks.
 */
using System;
using System.IO;

namespace ObveVo
{
    /// <summary>Bitácora de la aplicación, en un archivo de texto de la carpeta de datos.</summary>
    internal static class Registro
    {
        private static readonly string Archivo = Path.Combine(ConfiguracionApp.CarpetaDatos, "obvevo.log");
        private static readonly object Candado = new object();

        public static void Info(string mensaje)
        {
            Escribir("INFO  " + mensaje);
        }

        public static void Error(string mensaje, Exception ex)
        {
            Escribir("ERROR " + mensaje + ": " + ex);
        }

        private static void Escribir(string linea)
        {
            try
            {
                lock (Candado)
                {
                    Directory.CreateDirectory(ConfiguracionApp.CarpetaDatos);
                    File.AppendAllText(Archivo,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + linea + Environment.NewLine);
                }
            }
            catch
            {
                // Si no se puede escribir la bitácora, la aplicación sigue igual.
            }
        }
    }
}
