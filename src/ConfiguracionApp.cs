/*
 * Holds the fixed addresses, names, timings and folders shared by the other classes, plus the
 * origin check applied before the app acts on a page, a message or a login target. The check
 * accepts only absolute https addresses whose host is the allowed domain or one of its subdomains.
 */
using System;
using System.IO;

namespace ObveVo
{
    /// <summary>
    /// Valores fijos de la aplicación. Centralizan las direcciones y rutas para que queden
    /// solo en un lugar.
    /// </summary>
    internal static class ConfiguracionApp
    {
        /// <summary>
        /// Sitio del sistema. Cualquier subdominio bajo este dominio es la misma operación.
        /// </summary>
        public const string UrlBase = "https://www.obvevo.com";

        /// <summary>Página con la que trabaja la aplicación.</summary>
        public const string UrlSitio = UrlBase + "/sistema/indexinh-nueva.php";

        /// <summary>
        /// Marca que envía la aplicación en la cadena de identificación, para que el
        /// servidor sepa que la página está dentro de esta aplicación.
        /// </summary>
        public const string MarcaAgente = "ObveVo-App";

        /// <summary>
        /// Página del sitio que consulta si este equipo guarda un usuario de la aplicación
        /// anterior. Si lo encuentra, devuelve las credenciales para que la aplicación
        /// nueva las recuerde.
        /// </summary>
        public const string UrlTraspaso = UrlBase + "/sistema/app_transferencia.php";

        /// <summary>Dominio dentro del cual viaja el tráfico de la página.</summary>
        public const string DominioPermitido = "obvevo.com";

        // Versión del protocolo entre la aplicación y el servidor. Se envía con el
        // inicio de sesión. No está ligada a la versión de la aplicación.
        public const string VersionProtocolo = "1.0";

        // Indica a Velopack de dónde se descargan las actualizaciones de la aplicación.
        public const string UrlActualizaciones = UrlBase + "/sistema/descargas/obvevo-v2/";

        /// <summary>
        /// Cada cuántas horas busca actualizaciones mientras la aplicación está abierta
        /// (además de la búsqueda que se hace al arrancar).
        /// </summary>
        public const int HorasEntreRevisiones = 4;

        /// <summary>
        /// Dirección del logo que se usa en los tickets.
        /// </summary>
        public const string UrlLogoTicket = UrlBase + "/sistema/assets/imagenes/logos/obvevo.com/logoTicketINH.png";

        /// <summary>
        /// Tiempo de espera, en segundos, para las consultas al servidor.
        /// </summary>
        public const int TiempoEsperaRedSegundos = 30;

        /// <summary>
        /// Indica si una dirección es del sitio oficial y, por tanto, puede recibir datos
        /// o aparecer dentro de la aplicación. Se acepta únicamente la conexión
        /// cifrada (https) al dominio oficial o a cualquiera de sus subdominios.
        /// </summary>
        public static bool EsUriPermitida(Uri uri)
        {
            // Relative addresses have no host, so they are refused before Scheme and Host are
            // read.
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }

            // Plain http is refused even for the right host.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Uri.Host excludes the port, so the port never affects the result.
            string host = uri.Host;
            // For a domain d, the hosts d and x.d pass, while xd fails because it does not end in
            // "." + d.
            return host.Equals(DominioPermitido, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + DominioPermitido, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Igual que <see cref="EsUriPermitida(Uri)"/>, a partir de un texto.</summary>
        public static bool EsUriPermitida(string texto)
        {
            // Null, unparseable or relative text returns false without throwing.
            return Uri.TryCreate(texto, UriKind.Absolute, out Uri uri) && EsUriPermitida(uri);
        }

        // Carpeta de datos de la aplicación, por usuario de Windows (no por cada versión del
        // programa, para que los datos y cachés sobrevivan a las actualizaciones).
        public static readonly string CarpetaDatos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObveVo");

        /// <summary>Carpeta donde el motor de navegación guarda su caché.</summary>
        public static readonly string CarpetaWebView2 = Path.Combine(CarpetaDatos, "WebView2");
    }
}
