/*
 * Prints a ticket asked for by the page (head imprimirV2) on the default printer: the options of
 * OpcionesTicket come from the body's JSON by the same names, plus the ticket's text in Texto.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using Newtonsoft.Json.Linq;
using ZXing;

namespace ObveVo
{
    public partial class AplicacionWeb
    {
        private async void ProcesarImpresion(JObject json)
        {
            try
            {
                JObject datos = JObject.Parse((string)json["body"]);
                OpcionesTicket opciones = datos.ToObject<OpcionesTicket>();
                string texto = (string)datos["Texto"] ?? "";

                Image logo = null;
                if (opciones.Logo == "si")
                {
                    logo = Image.FromStream(new MemoryStream(await ClienteHttp.GetByteArrayAsync(ConfiguracionApp.UrlLogoTicket)));
                }

                // Ancho del papel: "1" es el rollo de 80 mm; cualquier otro valor, el de 58 mm.
                int ancho = opciones.AnchoPrint == "1" ? 315 : 228;
                using (Font letra = new Font(FontFamily.GenericMonospace, 8))
                using (PrintDocument documento = new PrintDocument())
                {
                    documento.DefaultPageSettings.PaperSize = new PaperSize("Ticket", ancho, 1100);
                    documento.DefaultPageSettings.Margins = new Margins(5, 5, 5, 5);
                    documento.PrintPage += (s, e) =>
                    {
                        float y = 5;
                        if (logo != null)
                        {
                            e.Graphics.DrawImage(logo, 5, y, ancho - 10, logo.Height * (ancho - 10f) / logo.Width);
                            y += logo.Height * (ancho - 10f) / logo.Width + 5;
                        }
                        string cuerpo = (opciones.Juego.Length > 0 ? opciones.Juego + "\n" : "") + texto;
                        SizeF medida = e.Graphics.MeasureString(cuerpo, letra, ancho - 10);
                        // Sin recorte: el alto medido, tras el logo, puede quedar justo por debajo del que pide la última línea.
                        using (StringFormat formato = new StringFormat(StringFormatFlags.NoClip))
                        {
                            e.Graphics.DrawString(cuerpo, letra, Brushes.Black, new RectangleF(5, y, ancho - 10, medida.Height), formato);
                        }
                        y += medida.Height + 5;
                        if (opciones.CodigoBarras == "si")
                        {
                            var escritor = new BarcodeWriter { Format = BarcodeFormat.CODE_128 };
                            escritor.Options.Width = ancho - 10;
                            escritor.Options.Height = 50;
                            using (Bitmap codigo = escritor.Write(opciones.Serial))
                            {
                                e.Graphics.DrawImage(codigo, 5, y);
                            }
                            y += 55;
                        }
                        e.Graphics.DrawString(new string('\n', opciones.Saltos) + ".", letra, Brushes.Black, 5, y);
                    };
                    documento.Print();
                }
                Registro.Info("Ticket impreso en " + new PrinterSettings().PrinterName);
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudo imprimir el ticket", ex);
            }
        }
    }
}
