/*
 * Defines the print options for a ticket with their defaults: flags held as "no" strings, an empty
 * serial and Juego, AnchoPrint "1" and Saltos 5.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net.Http;

namespace ObveVo
{
    /// <summary>
    /// Opciones de impresión de un ticket.
    /// </summary>
    internal sealed class OpcionesTicket
    {
        // Valores por defecto.
        public string CodigoBarras = "no";
        public string Serial = "";
        public string Logo = "no";
        public string AnchoPrint = "1";
        public int    Saltos = 5;
        public string Juego = "";
    }
}
