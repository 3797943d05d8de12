/*
 * Builds a credit quotation as a PDF in memory and returns its bytes. Generar draws top-down while
 * a running y records the next free vertical position. When an installment plan has rows, it hands
 * page, graphics, client size and y to DibujarPlanDePagos. That method may add pages and returns
 * the four updated values, so the closing note lands on whichever page is current. Every shown
 * value comes from the preformatted string properties, so nothing is calculated or formatted here.
 */
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using JALRONO.Models;
using System.Collections.Generic;
using System.IO;

namespace JALRONO.Helpers
{
    public class CotizacionCreditoDocument
    {
        private static readonly PdfColor ColorVerdeRX = new PdfColor(0, 104, 55);
        private static readonly PdfColor ColorGris = new PdfColor(107, 114, 128);
        private static readonly PdfColor ColorNegro = new PdfColor(17, 24, 39);
        private static readonly PdfColor ColorBlanco = new PdfColor(255, 255, 255);

        public string NombreCliente { get; set; }
        public string MontoTexto { get; set; }
        public string TasaTexto { get; set; }
        public string CuotasTexto { get; set; }
        public string TotalInteresesTexto { get; set; }
        public string TotalAPagarTexto { get; set; }
        public string ValorCuotaTexto { get; set; }
        public string FechasTexto { get; set; }
        public string NumeroCreditoTexto { get; set; }
        public string ValorSeguroTexto { get; set; }
        public string ProductoServicioTexto { get; set; }
        public byte[] LogoBytes { get; set; }

        // Plan de cuotas detallado (opcional).
        public List<CuotaPlanItemModel> PlanDeCuotas { get; set; } = new List<CuotaPlanItemModel>();

        public byte[] Generar()
        {
            using (PdfDocument document = new PdfDocument())
            {
                // A 40-point margin on every side shrinks the client area, and the coordinates
                // below are relative to it, so x 0 is the left margin.
                document.PageSettings.Margins.All = 40;
                PdfPage page = document.Pages.Add();
                PdfGraphics graphics = page.Graphics;

                var pageSize = page.GetClientSize();
                var fontTitulo = new PdfStandardFont(PdfFontFamily.Helvetica, 18, PdfFontStyle.Bold);
                var fontEncabezado = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
                var fontTotalGrande = new PdfStandardFont(PdfFontFamily.Helvetica, 24, PdfFontStyle.Bold);
                var fontLabel = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
                var fontValor = new PdfStandardFont(PdfFontFamily.Helvetica, 11, PdfFontStyle.Bold);
                var fontSeccion = new PdfStandardFont(PdfFontFamily.Helvetica, 13, PdfFontStyle.Bold);
                var fontNota = new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Italic);
                var fontCelda = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
                var fontCeldaBold = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);

                var brushVerde = new PdfSolidBrush(ColorVerdeRX);
                var brushGris = new PdfSolidBrush(ColorGris);
                var brushNegro = new PdfSolidBrush(ColorNegro);

                // Each block draws at y and then advances it by a fixed amount that does not
                // depend on font metrics. Without the optional lines, the plan title starts at y
                // 214 (46 + 16 + 12 + 28 + 24 + 32 + 32 + 14 + 10).
                float y = 0;

                // The credit number is appended only when it is non-empty; otherwise the header
                // shows just the client name.
                string encabezadoCliente = string.IsNullOrEmpty(NumeroCreditoTexto)
                    ? $"Cliente: {NombreCliente}"
                    : $"Cliente: {NombreCliente} · Crédito {NumeroCreditoTexto}";

                // The logo is drawn 36 points square at the top-left, and the title text moves 46
                // points right (36 plus a 10-point gap) only when a logo exists.
                float logoOffsetX = 0;
                if (LogoBytes != null)
                {
                    using (var logoStream = new MemoryStream(LogoBytes))
                    {
                        var logoImage = new PdfBitmap(logoStream);
                        graphics.DrawImage(logoImage, 0, y, 36, 36);
                        logoOffsetX = 46;
                    }
                }

                graphics.DrawString("Cotización de crédito", fontTitulo, brushVerde, new PointF(logoOffsetX, y));
                graphics.DrawString(encabezadoCliente, fontEncabezado, brushNegro, new PointF(logoOffsetX, y + 23));
                // The 46 points cover the 18-point title plus the client line, which is drawn 23
                // points below it.
                y += 46;

                graphics.DrawLine(new PdfPen(ColorGris, 0.5f), 0, y, pageSize.Width, y);
                y += 16;

                graphics.DrawString("Total a pagar", fontLabel, brushGris, new PointF(0, y));
                y += 12;
                graphics.DrawString(TotalAPagarTexto, fontTotalGrande, brushVerde, new PointF(0, y));
                y += 28;

                graphics.DrawString($"Cuota promedio: {ValorCuotaTexto}", fontLabel, brushGris, new PointF(0, y));
                y += 24;

                float columnaIzquierda = 0;
                // The right column starts 10 points past the midpoint; with a 515-point client
                // width that is 257.5 + 10 = 267.5.
                float columnaDerecha = (pageSize.Width / 2) + 10;

                DibujarEtiquetaValor(graphics, "Monto solicitado", MontoTexto, columnaIzquierda, y, fontLabel, fontValor, brushGris, brushNegro);
                DibujarEtiquetaValor(graphics, "Tasa de interés", TasaTexto, columnaDerecha, y, fontLabel, fontValor, brushGris, brushNegro);

                y += 32;
                DibujarEtiquetaValor(graphics, "Cuotas", CuotasTexto, columnaIzquierda, y, fontLabel, fontValor, brushGris, brushNegro);
                DibujarEtiquetaValor(graphics, "Total intereses", TotalInteresesTexto, columnaDerecha, y, fontLabel, fontValor, brushGris, brushNegro);

                y += 32;
                graphics.DrawString($"Vigencia: {FechasTexto.Replace("→", "-")}", fontLabel, brushGris, new PointF(0, y));
                y += 14;

                // Insurance and product lines are optional: each one present pushes later content
                // down 14 points, and a blank value leaves no gap.
                if (!string.IsNullOrWhiteSpace(ValorSeguroTexto))
                {
                    graphics.DrawString($"Valor del seguro: {ValorSeguroTexto}", fontLabel, brushGris, new PointF(0, y));
                    y += 14;
                }

                if (!string.IsNullOrWhiteSpace(ProductoServicioTexto))
                {
                    graphics.DrawString($"Producto / Servicio: {ProductoServicioTexto}", fontLabel, brushGris, new PointF(0, y));
                    y += 14;
                }

                y += 10;

                // Plan de pagos detallado: capital, interés y valor de cuota por cada cuota.
                if (PlanDeCuotas.Count > 0)
                {
                    // The heading is drawn only when the plan has rows, so an empty plan produces
                    // neither a title nor a table.
                    graphics.DrawString("Plan de pagos", fontSeccion, brushNegro, new PointF(0, y));
                    y += 20;

                    // The table may spill onto new pages, so the returned page, graphics, size and
                    // y replace the local ones. Drawing later content with the old graphics would
                    // place it on the page where the table began.
                    var resultado = DibujarPlanDePagos(document, page, graphics, pageSize, y,
                        fontCelda, fontCeldaBold);
                    page = resultado.page;
                    graphics = resultado.graphics;
                    pageSize = resultado.size;
                    y = resultado.y;

                    y += 14;
                }

                // The closing note moves to a fresh page when its line height would cross the
                // bottom of the client area.
                if (y + fontNota.Height > pageSize.Height)
                {
                    page = document.Pages.Add();
                    graphics = page.Graphics;
                    pageSize = page.GetClientSize();
                    y = 0;
                }

                graphics.DrawString("Cotización preliminar. Valores sujetos a condiciones finales.", fontNota, brushGris, new PointF(0, y));

                // ToArray copies the saved bytes out, so the result stays usable after the stream
                // and document are disposed.
                using (var stream = new MemoryStream())
                {
                    document.Save(stream);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Draws a label with its bold value 12 points below it at the same x. It does not advance
        /// y; the caller adds the row spacing.
        /// </summary>
        private static void DibujarEtiquetaValor(PdfGraphics graphics, string etiqueta, string valor,
            float x, float y, PdfFont fontEtiqueta, PdfFont fontValor,
            PdfBrush brushEtiqueta, PdfBrush brushValor)
        {
            graphics.DrawString(etiqueta, fontEtiqueta, brushEtiqueta, new PointF(x, y));
            graphics.DrawString(valor, fontValor, brushValor, new PointF(x, y + 12));
        }

        /// <summary>
        /// Draws the installment table from y onward and returns the state that is current after
        /// the last row. The parameters page, graphics, pageSize and y are reassigned on page
        /// breaks. The local functions below capture those same variables, so they draw on the
        /// newest page.
        /// </summary>
        private (PdfPage page, PdfGraphics graphics, SizeF size, float y) DibujarPlanDePagos(
            PdfDocument document, PdfPage page, PdfGraphics graphics, SizeF pageSize,
            float y, PdfFont fontCelda, PdfFont fontHeader)
        {
            const float altoFila = 18;
            var penLinea = new PdfPen(new PdfColor(229, 231, 235), 0.75f);
            var brushFondoAlterno = new PdfSolidBrush(new PdfColor(249, 250, 251));
            var brushBlanco = new PdfSolidBrush(ColorBlanco);
            var brushVerde = new PdfSolidBrush(ColorVerdeRX);
            var brushNegro = new PdfSolidBrush(ColorNegro);
            var formatoIzquierda = new PdfStringFormat(PdfTextAlignment.Left) { LineAlignment = PdfVerticalAlignment.Middle };
            var formatoDerecha = new PdfStringFormat(PdfTextAlignment.Right) { LineAlignment = PdfVerticalAlignment.Middle };
            var formatoCentro = new PdfStringFormat(PdfTextAlignment.Center) { LineAlignment = PdfVerticalAlignment.Middle };

            string[] titulos = { "#", "Fecha de pago", "Capital", "Interés", "Valor de cuota", "Saldo restante" };
            float[] anchos = new float[6];

            // The row-number column is fixed at 25 points and the other five split the remaining
            // width evenly; with a 515-point width each gets (515 - 25) / 5 = 98.
            anchos[0] = 25;
            float resto = (pageSize.Width - anchos[0]) / 5.0f;
            for (int i = 1; i < 6; i++)
            {
                anchos[i] = resto;
            }

            // The number column is centered, the date column is left-aligned and the four amount
            // columns are right-aligned.
            PdfStringFormat FormatoColumna(int index)
            {
                if (index == 0) return formatoCentro;
                if (index >= 2) return formatoDerecha;
                return formatoIzquierda;
            }

            // Cells are inset 4 points per side, so a 98-point column holds text 90 points wide,
            // vertically centered in the given height. It reads y but does not advance it.
            void DibujarFila(string[] valores, PdfFont fuente, PdfBrush brushTexto, float alto)
            {
                float cursorX = 0;
                for (int c = 0; c < 6; c++)
                {
                    var celdaRect = new RectangleF(cursorX + 4, y, anchos[c] - 8, alto);
                    graphics.DrawString(valores[c], fuente, brushTexto, celdaRect, FormatoColumna(c));
                    cursorX += anchos[c];
                }
            }

            // The 22-point header band advances y itself. It is redrawn at the top of every new
            // page so a continued table keeps its column titles.
            void DibujarHeader()
            {
                graphics.DrawRectangle(brushVerde, 0, y, pageSize.Width, 22);
                DibujarFila(titulos, fontHeader, brushBlanco, 22);
                y += 22;
            }

            DibujarHeader();

            for (int i = 0; i < PlanDeCuotas.Count; i++)
            {
                // Salto de página si no cabe la próxima fila.
                if (y + altoFila > pageSize.Height)
                {
                    // A page break happens when the next 18-point row would cross the bottom. y
                    // resets to 0 and the header is repeated before the row is drawn.
                    page = document.Pages.Add();
                    graphics = page.Graphics;
                    pageSize = page.GetClientSize();
                    y = 0;
                    DibujarHeader();
                }

                var item = PlanDeCuotas[i];
                // Odd indices (the 2nd, 4th and later rows) get a shaded band, drawn before the
                // text so it stays behind it.
                if (i % 2 == 1)
                {
                    graphics.DrawRectangle(brushFondoAlterno, 0, y, pageSize.Width, altoFila);
                }

                // The order must match titulos, because DibujarFila reads both arrays by index 0
                // to 5.
                var valores = new[]
                {
                    item.NumeroCuotaTexto,
                    item.FechaVenceTexto,
                    item.CapitalTexto,
                    item.InteresTexto,
                    item.TotalTexto,
                    item.SaldoTexto
                };

                DibujarFila(valores, fontCelda, brushNegro, altoFila);

                graphics.DrawLine(penLinea, 0, y + altoFila, pageSize.Width, y + altoFila);
                y += altoFila;
            }

            return (page, graphics, pageSize, y);
        }
    }
}
