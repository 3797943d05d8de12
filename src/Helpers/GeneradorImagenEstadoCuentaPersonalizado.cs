/*
 * Renders a loan account statement as PNG bytes. It sizes a 600-pixel-wide canvas from the
 * optional sections the data will show, then paints a white card with half-circles cleared along
 * its edges, a gradient header, and an optional watermark and top-right logo decoded from the same
 * image bytes. Label/value rows are then laid out top to bottom, with one y baseline passed by ref
 * through the field helpers. Image decoding, orientation and rotation live in private helpers that
 * return null or skip drawing on any failure, so a bad image never stops the statement.
 */
using SkiaSharp;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using System;
using System.IO;

namespace JALRONO.Helpers
{
    public static class GeneradorImagenEstadoCuentaPersonalizado
    {
        public static byte[] GenerarEstadoCuentaPng(
            EstadoCuentaModel datos,
            byte[]? watermarkBytes = null,
            string colorEncabezadoHex = "#0A8754")
        {
            

            // Width is fixed; the edge loops below step by circleRadius * 2 = 24, so 600 / 24 = 25
            // circles centered at 12, 36, ..., 588 span the width exactly.
            int ancho = 600;
            float circleRadius = 12; // X + (circleRadius * 2) = X + 24 will be exact

            int lineHeight = 36;

            // --- CÁLCULO DE ALTURA ---
            int alturaBase = 400;
            // Rows are counted the way the drawing code below adds them: company block 3, client
            // and credit number 2, dates, loan value and last payment 4, paid installments 1, plus
            // one for each optional row.
            int alturaDinamica = 0;

            if (!string.IsNullOrEmpty(datos.NombreEmpresa))
            {
                alturaDinamica += (3 * lineHeight);
            }

            alturaDinamica += (2 * lineHeight);
            alturaDinamica += (4 * lineHeight);
            alturaDinamica += lineHeight;

            if (datos.CuotasAtrasadas > 0)
            {
                alturaDinamica += lineHeight;
            }

            // Espacio para el último pago por mora
            if (datos.ValorUltimoPagoMora > 0)
            {
                alturaDinamica += lineHeight;
            }

            alturaDinamica += 250; // Espacio extra para la caja de Saldo y el Footer

            // Example: with a company name and no arrears or late-interest payment, 400 + 108 + 72
            // + 144 + 36 + 250 = 1010 pixels; the two optional rows add 72 more.
            int alto = alturaBase + alturaDinamica;

            using var bmp = new SKBitmap(ancho, alto);
            using var canvas = new SKCanvas(bmp);

            canvas.Clear(SKColors.Transparent);

            using var backgroundPaint = new SKPaint
            {
                Color = SKColors.White,
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            canvas.DrawRect(0, 0, ancho, alto, backgroundPaint);

            // Marca de agua (opcional)
            DibujarMarcaAgua(canvas, ancho, alto, watermarkBytes);

            // ===== CIRCULITOS =====
            using var circlePaint = new SKPaint
            {
                Color = SKColors.Transparent,
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
                BlendMode = SKBlendMode.Clear
            };

            // BlendMode.Clear erases the pixels under each circle instead of painting them, so
            // circles centered on y = 0 and on y = alto cut half-circles out of the card's top and
            // bottom edges.
            for (float x = 0; x < ancho; x += circleRadius * 2)
            {
                canvas.DrawCircle(x + circleRadius, 0, circleRadius, circlePaint);
            }
            for (float x = 0; x < ancho; x += circleRadius * 2)
            {
                canvas.DrawCircle(x + circleRadius, alto, circleRadius, circlePaint);
            }

            // ===== ENCABEZADO =====
            SKColor headerColor;
            SKColor headerColorLight;

            // SKColor.Parse throws on text it cannot read as a color, so an invalid
            // colorEncabezadoHex falls back to a fixed default pair instead of failing the render.
            try
            {
                headerColor = SKColor.Parse(colorEncabezadoHex);
                // The light tone adds 35 to each channel; the default #0A8754 becomes (45, 170,
                // 119).
                headerColorLight = AclararColor(headerColor, 35);
            }
            catch
            {
                headerColor = SKColor.Parse("#0A8754");
                headerColorLight = SKColor.Parse("#2ECC71");
            }

            // Vertical gradient from the light tone at y = 0 to the base color at y = 120, the
            // height of the band drawn next; Clamp holds the end colors outside that span.
            using var gradientPaint = new SKPaint
            {
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, 0),
                    new SKPoint(0, 120),
                    new[] { headerColorLight, headerColor },
                    null,
                    SKShaderTileMode.Clamp),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };

            canvas.DrawRect(0, 0, ancho, 120, gradientPaint);

            // The same bytes are decoded again as a small logo, placed on the right just below the
            // 120-pixel band.
            DibujarLogoSuperiorDerecho(canvas, ancho, watermarkBytes);

            // ===== TEXTOS =====
            using var headerPaint = new SKPaint
            {
                Color = SKColors.White,
                TextSize = 44,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
            };

            using var labelPaint = new SKPaint
            {
                Color = SKColors.Black,
                TextSize = 24,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
            };

            using var valuePaint = new SKPaint
            {
                Color = headerColor,
                TextSize = 24,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
            };

            using var amountPaint = new SKPaint
            {
                Color = SKColors.Black,
                TextSize = 34,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
            };

            using var separatorPaint = new SKPaint
            {
                Color = SKColors.LightGray,
                StrokeWidth = 2,
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };

            using var footerPaint = new SKPaint
            {
                Color = SKColors.Gray,
                TextSize = 18,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
            };

            using var legalPaint = new SKPaint
            {
                Color = SKColors.Gray.WithAlpha(120),
                TextSize = 16,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Italic)
            };

            // y is the baseline of the next row: it starts below the header and each helper
            // advances it by ref, so rows are drawn strictly in this order.
            int y = 180;
            int margenIzq = 20;

            canvas.DrawText(AppResources.ESTADO_DE_CUENTA, ancho / 2, 80, headerPaint);

            if (!string.IsNullOrEmpty(datos.NombreEmpresa))
            {
                canvas.DrawText(datos.NombreEmpresa, margenIzq, y, labelPaint); y += lineHeight;
                canvas.DrawText(datos.DireccionEmpresa, margenIzq, y, labelPaint); y += lineHeight;
                canvas.DrawText($"Tel: {datos.TelefonoEmpresa}", margenIzq, y, labelPaint); y += lineHeight + 20;
                canvas.DrawLine(20, y, ancho - 20, y, separatorPaint);
                y += 20;
            }

            // maxWidth ancho - 20 = 580 keeps field text inside the 20-pixel right margin.
            DibujarCampoHibrido(canvas, AppResources.Cliente_, datos.Cliente, margenIzq, ref y, labelPaint, valuePaint, ancho - 20, lineHeight);
            DibujarCampo(canvas, "Crédito No.:", datos.NumeroPrestamo, margenIzq, ref y, labelPaint, valuePaint, ancho - 20);

            canvas.DrawLine(20, y, ancho - 20, y, separatorPaint);
            y += 20;

            // Dates use a fixed day-month-year pattern, while the C2 amounts follow the current
            // culture's currency format.
            DibujarCampo(canvas, $"{AppResources.Fecha_Inicial}:", $"{datos.FechaPrestamo:dd-MM-yyyy}", margenIzq, ref y, labelPaint, valuePaint, ancho - 20);
            DibujarCampo(canvas, $"{AppResources.FechaVencimiento}:", $"{datos.FechaVencimiento:dd-MM-yyyy}", margenIzq, ref y, labelPaint, valuePaint, ancho - 20);
            DibujarCampo(canvas, AppResources.Valor_del_crédito_ ?? "", $"{datos.ValorPrestamo:C2}", margenIzq, ref y, labelPaint, valuePaint, ancho - 20);
            // Date and amount share one value string, which DibujarCampoHibrido may wrap at spaces
            // onto extra rows.
            DibujarCampoHibrido(canvas, AppResources.ÚltimoPago ?? "", $"{datos.FechaUltimoPago:dd-MM-yyyy} - {datos.ValorUltimoPago:C2}", margenIzq, ref y, labelPaint, valuePaint, ancho - 20, lineHeight);

            // Mostrar el último pago por intereses de mora
            if (datos.ValorUltimoPagoMora > 0)
            {
                string textoUltimoMora = $"{datos.FechaUltimoPagoMora:dd-MM-yyyy} - {datos.ValorUltimoPagoMora:C2}";
                DibujarCampoHibrido(canvas, AppResources.Último_pago_por_interés_de_mora_ ?? "", textoUltimoMora, margenIzq, ref y, labelPaint, valuePaint, ancho - 20, lineHeight);
            }

            canvas.DrawLine(20, y, ancho - 20, y, separatorPaint);
            y += 20;

            DibujarCampo(canvas, $"{AppResources.Cuotas_pagadas}:", $"{datos.CuotasPagadas} de {datos.CantidadCuotasPrestamo}", margenIzq, ref y, labelPaint, valuePaint, ancho - 20);

            if (datos.CuotasAtrasadas > 0)
            {
                DibujarCampoHibrido(canvas, $"{AppResources.Cuotas_atrasadas}:", $"{datos.CuotasAtrasadas} = {datos.ValorCuotasAtrasadas:C2}", margenIzq, ref y, labelPaint, valuePaint, ancho - 20, lineHeight);
            }

            // The 8 + 12 pixel gaps around this separator put the balance box 20 pixels below the
            // last row.
            y += 8;
            canvas.DrawLine(20, y, ancho - 20, y, separatorPaint);
            y += 12;

            SKRect balanceRect = new SKRect(20, y, ancho - 20, y + 80);
            using (var boxPaint = new SKPaint { Color = SKColors.LightGray, Style = SKPaintStyle.Fill })
            {
                canvas.DrawRoundRect(balanceRect, 10, 10, boxPaint);
            }

            float centerX = balanceRect.MidX;
            float centerY = balanceRect.MidY;

            string saldoActualTexto = $"{AppResources.SaldoActual} {datos.Saldo:C2}";
            // Forzar salto de línea entre "SALDO ACTUAL:" y el importe
            string[] saldoLineas = { AppResources.SaldoActual, datos.Saldo.ToString("C2") };
            float balanceTextSize = amountPaint.TextSize;
            float lineH = balanceTextSize * 1.3f;
            float totalH = saldoLineas.Length * lineH;
            // Centers two lines in the 80-pixel box: TextSize 34 gives lineH 44.2 and totalH 88.4,
            // so the first baseline is MidY - 44.2 + 28.9 = MidY - 15.3 and the second MidY +
            // 28.9; 0.85 moves from a line's top to its baseline.
            float startY = centerY - totalH / 2 + balanceTextSize * 0.85f;

            foreach (var linea in saldoLineas)
            {
                canvas.DrawText(linea, centerX, startY, amountPaint);
                startY += lineH;
            }

            // The footer baseline sits 60 pixels below the box, within the 250 pixels reserved for
            // box and footer in the height estimate.
            y = (int)balanceRect.Bottom + 60;

            // The ID is RX, the local date as yyMMdd, a dash and the first 6 hex digits of a new
            // GUID in upper case; it is built fresh on every call, so rendering the same data
            // twice gives different IDs.
            string documento = $"RX{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper()}";
            string footerText = $"ID: {documento}   {AppResources.Generado_} {DateTime.Now:dd/MM/yyyy HH:mm}";
            canvas.DrawText(footerText, ancho / 2, y, footerPaint);

            y += 25;
            string legalText = AppResources.pieEstadoDeCuenta ?? "";
            canvas.DrawText(legalText, ancho / 2, y, legalPaint);

            // PNG is lossless; ToArray copies the encoded bytes so they outlive the disposed Skia
            // objects.
            using var image = SKImage.FromBitmap(bmp);
            using var encodedData = image.Encode(SKEncodedImageFormat.Png, 100);
            return encodedData.ToArray();
        }

        /// <summary>
        /// Adds incremento to R, G and B, each clamped at 255, and keeps alpha; a channel of 240
        /// plus 35 becomes 255 instead of wrapping to 19 in the byte cast.
        /// </summary>
        private static SKColor AclararColor(SKColor color, byte incremento)
        {
            byte r = (byte)Math.Min(color.Red + incremento, 255);
            byte g = (byte)Math.Min(color.Green + incremento, 255);
            byte b = (byte)Math.Min(color.Blue + incremento, 255);
            return new SKColor(r, g, b, color.Alpha);
        }

        /// <summary>
        /// Fits the image within 60% of the width and 28% of the height, keeping its aspect ratio,
        /// and centers it; the paint's alpha of 55 fades it. Example, a 400x400 image on 600x1010:
        /// limits 360 and 282.8, scale min(0.9, 0.707) = 0.707, drawn 282.8 square at left 158.6.
        /// Any error is swallowed and the watermark is simply left out.
        /// </summary>
        private static void DibujarMarcaAgua(SKCanvas canvas, int ancho, int alto, byte[]? watermarkBytes)
        {
            try
            {
                using var marcaAgua = ObtenerBitmapMarcaAgua(watermarkBytes);
                if (marcaAgua == null) return;

                float maxWidth = ancho * 0.6f;
                float maxHeight = alto * 0.28f;

                float scaleX = maxWidth / marcaAgua.Width;
                float scaleY = maxHeight / marcaAgua.Height;
                float scale = Math.Min(scaleX, scaleY);

                float drawWidth = marcaAgua.Width * scale;
                float drawHeight = marcaAgua.Height * scale;

                float left = (ancho - drawWidth) / 2f;
                float top = (alto - drawHeight) / 2f;

                using var paint = new SKPaint
                {
                    Color = SKColors.Gray.WithAlpha(55),
                    FilterQuality = SKFilterQuality.High,
                    IsAntialias = true
                };

                var destRect = new SKRect(left, top, left + drawWidth, top + drawHeight);

                canvas.DrawBitmap(marcaAgua, destRect, paint);
            }
            catch
            {
                // no hacer nada
            }
        }

        /// <summary>
        /// Fits the image in an 80x75 box, keeping its aspect ratio, 20 pixels from the right edge
        /// at y = 150. Example: 200x150 gives scales 0.4 and 0.5, uses 0.4, and draws 80x60 at left
        /// 600 - 80 - 20 = 500. Errors skip the logo.
        /// </summary>
        private static void DibujarLogoSuperiorDerecho(SKCanvas canvas, int ancho, byte[]? watermarkBytes)
        {
            try
            {
                using var logoBitmap = ObtenerBitmapMarcaAgua(watermarkBytes);
                if (logoBitmap == null) return;

                float logoMaxWidth = 80f;
                float logoMaxHeight = 75f;

                float scaleX = logoMaxWidth / logoBitmap.Width;
                float scaleY = logoMaxHeight / logoBitmap.Height;
                float scale = Math.Min(scaleX, scaleY);

                float drawWidth = logoBitmap.Width * scale;
                float drawHeight = logoBitmap.Height * scale;

                float left = ancho - drawWidth - 20f;
                float top = 150f;

                var destRect = new SKRect(left, top, left + drawWidth, top + drawHeight);

                using var paint = new SKPaint
                {
                    FilterQuality = SKFilterQuality.Medium,
                    IsAntialias = true,
                    IsDither = true
                };

                canvas.DrawBitmap(logoBitmap, destRect, paint);
            }
            catch
            {
                // no hacer nada
            }
        }

        /// <summary>
        /// Returns null for null or empty bytes, for data SKCodec does not recognize and for any
        /// exception. Otherwise it decodes to 8-bit RGBA with unpremultiplied alpha and returns a
        /// new orientation-corrected bitmap, which the caller disposes.
        /// </summary>
        private static SKBitmap? ObtenerBitmapMarcaAgua(byte[]? watermarkBytes)
        {
            try
            {
                if (watermarkBytes == null || watermarkBytes.Length == 0)
                    return null;

                using var stream = new MemoryStream(watermarkBytes);
                using var codec = SKCodec.Create(stream);

                if (codec == null)
                    return null;

                var imageInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                var bitmap = new SKBitmap(imageInfo);
                codec.GetPixels(imageInfo, bitmap.GetPixels());

                return AplicarOrientacionExif(bitmap, codec.EncodedOrigin);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// BottomRight turns 180 degrees, RightTop 90 and LeftBottom 270; TopLeft and every other
        /// origin, mirrored ones included, get an unrotated copy. Every branch returns a new
        /// bitmap.
        /// </summary>
        private static SKBitmap AplicarOrientacionExif(SKBitmap original, SKEncodedOrigin origin)
        {
            switch (origin)
            {
                case SKEncodedOrigin.TopLeft:
                    return original.Copy();

                case SKEncodedOrigin.BottomRight:
                    return RotarBitmap(original, 180);

                case SKEncodedOrigin.RightTop:
                    // Rotado 90° en sentido horario
                    return RotarBitmap(original, 90);

                case SKEncodedOrigin.LeftBottom:
                    // Rotado 270° en sentido horario
                    return RotarBitmap(original, 270);

                default:
                    return original.Copy();
            }
        }

        /// <summary>
        /// For 90 and 270 the output swaps width and height, so a 400x300 source yields 300x400.
        /// The transforms move the source center onto the output center and rotate about it; any
        /// other angle returns a plain copy.
        /// </summary>
        private static SKBitmap RotarBitmap(SKBitmap source, float degrees)
        {
            if (degrees == 90 || degrees == 270)
            {
                var rotated = new SKBitmap(source.Height, source.Width);
                using var canvas = new SKCanvas(rotated);

                canvas.Clear(SKColors.Transparent);
                canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                canvas.RotateDegrees(degrees);
                canvas.Translate(-source.Width / 2f, -source.Height / 2f);
                canvas.DrawBitmap(source, 0, 0);

                return rotated;
            }
            else if (degrees == 180)
            {
                var rotated = new SKBitmap(source.Width, source.Height);
                using var canvas = new SKCanvas(rotated);

                canvas.Clear(SKColors.Transparent);
                canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                canvas.RotateDegrees(degrees);
                canvas.Translate(-source.Width / 2f, -source.Height / 2f);
                canvas.DrawBitmap(source, 0, 0);

                return rotated;
            }

            return source.Copy();
        }

        /// <summary>
        /// Puts the value on the label's row when x + label width + 10 + value width fits within
        /// maxWidth, otherwise on the next 36-pixel row indented 20. Example: x 20, label 150 and
        /// value 300 give 480 ≤ 580, so the value starts at 180. y ends one row below the last row
        /// used.
        /// </summary>
        private static void DibujarCampo(SKCanvas c, string label, string value, float x, ref int y,
            SKPaint labelPaint, SKPaint valuePaint, int maxWidth)
        {
            float labelWidth = labelPaint.MeasureText(label);
            float valueWidth = valuePaint.MeasureText(value);
            float spacing = 10f;

            float totalWidth = labelWidth + valueWidth + spacing;

            if (x + totalWidth > maxWidth)
            {
                c.DrawText(label, x, y, labelPaint);
                y += 36;
                c.DrawText(value, x + 20, y, valuePaint);
            }
            else
            {
                c.DrawText(label, x, y, labelPaint);
                c.DrawText(value, x + labelWidth + spacing, y, valuePaint);
            }

            y += 36;
        }

        /// <summary>
        /// Draws the label once, then word-wraps the value at spaces into maxWidth minus the label
        /// width and 10 pixels, drawing each line at the same indent and advancing y by lineHeight
        /// per line. An empty value still advances one line, so every field takes at least one row.
        /// </summary>
        internal static void DibujarCampoHibrido(SKCanvas c, string label, string value, float x, ref int y,
            SKPaint labelPaint, SKPaint valuePaint, int maxWidth, int lineHeight)
        {
            c.DrawText(label, x, y, labelPaint);
            float labelWidth = labelPaint.MeasureText(label) + 10f;

            float maxValueWidth = maxWidth - labelWidth;

            string[] words = value.Split(' ');
            string currentLine = "";

            foreach (string word in words)
            {
                string testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                if (valuePaint.MeasureText(testLine) > maxValueWidth)
                {
                    c.DrawText(currentLine, x + labelWidth, y, valuePaint);
                    y += lineHeight;
                    currentLine = word;
                }
                else
                {
                    currentLine = testLine;
                }
            }

            if (!string.IsNullOrEmpty(currentLine))
            {
                c.DrawText(currentLine, x + labelWidth, y, valuePaint);
                y += lineHeight;
            }
            else
            {
                y += lineHeight;
            }
        }
    }
}
