/*
 * Keeps one user and password pair in a per-user file encrypted with Windows DPAPI, so only the
 * same Windows account can read it back. Guardar overwrites the file after an accepted login or a
 * transfer. Leer returns the pair or null, and the form uses that result to decide whether to fill
 * the form or ask the server.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ObveVo
{
    /// <summary>Par de datos de acceso guardados para reinsertarlos solos.</summary>
    internal sealed class Credenciales
    {
        public string Usuario { get; set; }
        public string Clave { get; set; }
    }

    /// <summary>
    /// Guarda el último acceso exitoso para rellenar la pantalla de entrada en las
    /// siguientes corridas. Los datos se guardan en un archivo cifrado con la identidad
    /// del usuario de Windows.
    /// </summary>
    internal static class CredencialesGuardadas
    {
        private static readonly string Archivo = Path.Combine(ConfiguracionApp.CarpetaDatos, "credenciales.dat");
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. Changing these bytes makes existing
        /// files undecryptable, so Leer would log an error and return null.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("ObveVo|credenciales|v1");

        /// <summary>Guarda el acceso. Si no se puede guardar, no afecta el acceso en curso.</summary>
        public static void Guardar(string usuario, string clave)
        {
            try
            {
                // Blank users and empty passwords are not stored. A password made of spaces is
                // kept, because only the user is trimmed.
                if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrEmpty(clave))
                {
                    return;
                }

                Directory.CreateDirectory(ConfiguracionApp.CarpetaDatos);
                byte[] datos = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                        new Credenciales { Usuario = usuario.Trim(), Clave = clave })),
                    Entropia, DataProtectionScope.CurrentUser);
                // Replaces any previous file, so only the latest pair is kept.
                File.WriteAllBytes(Archivo, datos);
                Registro.Info("Credenciales recordadas para el usuario " + usuario.Trim());
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudieron guardar las credenciales", ex);
            }
        }

        /// <summary>Devuelve el último acceso guardado, o null si no hay o no se puede leer.</summary>
        public static Credenciales Leer()
        {
            try
            {
                if (!File.Exists(Archivo))
                {
                    return null;
                }

                byte[] datos = ProtectedData.Unprotect(
                    File.ReadAllBytes(Archivo), Entropia, DataProtectionScope.CurrentUser);
                Credenciales c = JsonConvert.DeserializeObject<Credenciales>(Encoding.UTF8.GetString(datos));
                // A file that decrypts to incomplete data is treated the same as no file.
                return (c == null || string.IsNullOrWhiteSpace(c.Usuario) || string.IsNullOrEmpty(c.Clave))
                    ? null : c;
            }
            catch (Exception ex)   // Si falla, la pantalla de entrada queda vacía
            {
                Registro.Error("No se pudieron leer las credenciales recordadas", ex);
                return null;
            }
        }

        public static bool Existen()
        {
            // Only checks that the file exists; it may still fail to decrypt or be incomplete,
            // which Leer would report as null.
            return File.Exists(Archivo);
        }
    }
}
