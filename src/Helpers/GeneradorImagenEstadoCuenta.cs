/*
 * Renders an account statement as PNG bytes with SkiaSharp. The public method first works out a
 * canvas height from which optional sections the model will show. It then paints the background,
 * an optional watermark from the app package, circular edge cut-outs, a green header band and the
 * text rows from top to bottom. A single running baseline y is passed by reference to the two row
 * helpers, which draw at y and advance it by whole line heights, so the order of the calls is the
 * vertical order of the rows. The finished bitmap is encoded to PNG and returned.
 */
using JALRONO.Models;
using SkiaSharp;
using System;
using System.IO;
using JALRONO.Resources.Languages;
using Microsoft.Maui.Storage;

using Stream = System.IO.Stream;




namespace JALRONO.Helpers;

/// <summary>
/// Stateless: each call creates and disposes its own bitmap, canvas and paints.
/// </summary>
public static class GeneradorImagenEstadoCuenta
{
    /// <summary>
    /// Output is always 600 pixels wide, and its height depends on which optional sections the data
    /// fills.
    /// </summary>
    public static byte[] GenerarEstadoCuentaPng(EstadoCuentaModel datos)
    {
        // Configuración inicial
        int width = 600;
        float cornerRadius = 12f;
        int lineHeight = 36;
        int baseHeight = 400;

        // Calcular altura dinámica
        int extraHeight = 0;
        // The height is fixed before any drawing because the bitmap cannot grow later. For
        // example, with a company name and no arrears or late-fee payment, the extra height is 108
        // + 72 + 144 + 36 + 250 = 610, so the image is 1010 pixels tall. Each of the two optional
        // rows below adds 36 more.
        if (!string.IsNullOrEmpty(datos.NombreEmpresa))
            extraHeight += 3 * lineHeight;
        extraHeight += 2 * lineHeight; // Sección de fechas
        extraHeight += 4 * lineHeight; // Sección de valores
        extraHeight +=  lineHeight; // Sección de cuotas

        if (datos.CuotasAtrasadas > 0)
        {
            extraHeight += lineHeight; // Espacio adicional
        }

        if (datos.ValorUltimoPagoMora > 0)
        {
            extraHeight += lineHeight; // Espacio adicional para pago de mora
        }

        extraHeight += 250; // Sección de saldo actual

        int height = baseHeight + extraHeight;

        using var bmp = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bmp);
        // Starting from transparent lets the cut-out circles below leave see-through pixels in the
        // PNG.
        canvas.Clear(SKColors.Transparent);

        // Fondo principal
        using var cardPaint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };
        canvas.DrawRect(0, 0, width, height, cardPaint);

        // Marca de agua
        try
        {
            // The watermark is read synchronously from the app package. If opening or decoding it
            // throws, the empty catch lets the statement render without it.
            using var ms = FileSystem.OpenAppPackageFileAsync("marcaagua.png").Result;
            using var watermark = SKBitmap.Decode(ms);

            float watermarkWidth = width * 0.45f;
            // The watermark is scaled to 45% of the width with its aspect ratio kept. A
            // 540-pixel-wide image gets scale 0.5 and is drawn 270 pixels wide at px = (600 - 270)
            // / 2 = 165, which centres it in both directions.
            float scale = watermarkWidth / watermark.Width;
            float watermarkHeight = watermark.Height * scale;

            float px = (width - watermarkWidth) / 2f;
            float py = (height - watermarkHeight) / 2f;

            using var watermarkPaint = new SKPaint
            {
                Color = SKColors.Gray.WithAlpha(38),
                FilterQuality = SKFilterQuality.High, // Añadido para mejor calidad
                IsAntialias = true
            };

            var destRect = new SKRect(px, py, px + watermarkWidth, py + watermarkHeight);
            canvas.DrawBitmap(watermark, destRect, watermarkPaint);
        }
        catch (Exception)
        {
        }

        // Bordes ondulados
        using var wavePaint = new SKPaint
        {
            Color = SKColors.Transparent,
            Style = SKPaintStyle.Fill,
            BlendMode = SKBlendMode.Clear,
            IsAntialias = true
        };

        // These circles use the Clear blend mode, so they erase pixels to transparent. Stepping by
        // the 24-pixel diameter puts centres at 12, 36 … 588, which makes 25 touching circles per
        // edge. Because they are centred on y = 0 and y = height, only their inner halves fall
        // inside the bitmap.
        for (float wx = 0; wx < width; wx += cornerRadius * 2)
        {
            canvas.DrawCircle(wx + cornerRadius, 0, cornerRadius, wavePaint);
        }
        for (float wx = 0; wx < width; wx += cornerRadius * 2)
        {
            canvas.DrawCircle(wx + cornerRadius, height, cornerRadius, wavePaint);
        }

        // Banda superior con gradiente verde
        using (var headerPaint = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint(0, 120),
                new[] { SKColor.Parse("#2ECC71"), SKColor.Parse("#0A8754") },
                null,
                SKShaderTileMode.Clamp),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        })
        {
            // The gradient runs from y 0 to 120, the same span as the band, so the band shades
            // fully from the lighter green to the darker one.
            canvas.DrawRect(0, 0, width, 120, headerPaint);
        }

        // Textos principales
        using var titlePaint = new SKPaint
        {
            Color = SKColors.White,
            TextSize = 44,
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
        };

        // The label and value paints share size 24, so a label and its value on one row sit on the
        // same baseline. The value paint uses the header's dark green.
        using var textPaint = new SKPaint
        {
            Color = SKColors.Black,
            TextSize = 24,
            IsAntialias = true,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
        };

        using var valuePaint = new SKPaint
        {
            Color = SKColor.Parse("#0A8754"),
            TextSize = 24,
            IsAntialias = true,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
        };

        using var headerPaintText = new SKPaint
        {
            Color = SKColors.Black,
            TextSize = 34,
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
        };

        // Línea divisoria
        using var linePaint = new SKPaint
        {
            Color = SKColors.LightGray,
            StrokeWidth = 2,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        // Texto del pie de página
        using var footerPaint = new SKPaint
        {
            Color = SKColors.Gray,
            TextSize = 18,
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
            Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal)
        };

        // Contenido principal
        int y = 180;
        // y is the baseline of the next row and x is the left margin. Rows are limited to width -
        // 20 passed as maxWidth, which leaves 20-pixel margins on both sides.
        int x = 20;

        // Título principal
        canvas.DrawText(AppResources.ESTADO_DE_CUENTA, width / 2, 80, titlePaint);

        // Información de la empresa (si existe)
        if (!string.IsNullOrEmpty(datos.NombreEmpresa))
        {
            // Company rows are drawn directly and advance y themselves. They add 20 pixels before
            // and after their divider.
            canvas.DrawText(datos.NombreEmpresa, x, y, textPaint);
            y += lineHeight;

            canvas.DrawText(datos.DireccionEmpresa, x, y, textPaint);
            y += lineHeight;

            canvas.DrawText($"Tel: {datos.TelefonoEmpresa}", x, y, textPaint);
            y += lineHeight + 20;

            // Línea divisoria
            canvas.DrawLine(20, y, width - 20, y, linePaint);
            y += 20;
        }

        // Información del cliente y préstamo
        DrawTextWithWrapAndLabel(canvas, $"{AppResources.Cliente_}", datos.Cliente,
            x, ref y, textPaint, valuePaint, width - 20, lineHeight);
        // lineHeight is passed by reference, but the helper only reads it.
        DrawTextWithLabel(canvas, "Crédito No.:", datos.NumeroPrestamo,
            x, ref y, textPaint, valuePaint, width - 20, ref lineHeight);

        // Línea divisoria
        canvas.DrawLine(20, y, width - 20, y, linePaint);
        y += 20;

        // Dates use the dd-MM-yyyy format. Amounts use C2, which follows the current culture's
        // currency format.
        DrawTextWithLabel(canvas, $"{AppResources.Fecha_Inicial}:", $"{datos.FechaPrestamo:dd-MM-yyyy}",
           x, ref y, textPaint, valuePaint, width - 20, ref lineHeight);

        DrawTextWithLabel(canvas, $"{AppResources.FechaVencimiento}:", $"{datos.FechaVencimiento:dd-MM-yyyy}",
             x, ref y, textPaint, valuePaint, width - 20, ref lineHeight);


        DrawTextWithLabel(canvas, $"{AppResources.Valor_del_crédito_}", $"{datos.ValorPrestamo:C2}",
           x, ref y, textPaint, valuePaint, width - 20, ref lineHeight);

        // Información del último pago
        DrawTextWithWrapAndLabel(canvas, $"{ AppResources.ÚltimoPago}", $"{datos.FechaUltimoPago:dd-MM-yyyy} - {datos.ValorUltimoPago:C2}",
            x, ref y, textPaint, valuePaint, width - 20, lineHeight);

        // Información de pago de mora (si existe)
        if (datos.ValorUltimoPagoMora > 0)
        {
            // This row is drawn only when a late-fee amount exists, which matches the extra line
            // reserved in the height estimate.
            string moraInfo = $"{datos.FechaUltimoPagoMora:dd-MM-yyyy} - {datos.ValorUltimoPagoMora:C2}";
            DrawTextWithWrapAndLabel(canvas, $"{AppResources.Último_pago_por_interés_de_mora_}", moraInfo,
                x, ref y, textPaint, valuePaint, width - 20, lineHeight);
        }

        // Línea divisoria
        canvas.DrawLine(20, y, width - 20, y, linePaint);
        y += 20;

        // Información de cuotas
        DrawTextWithLabel(canvas, $"{AppResources.Cuotas_pagadas}:", $"{datos.CuotasPagadas} de {datos.CantidadCuotasPrestamo}",
            x, ref y, textPaint, valuePaint, width - 20, ref lineHeight);

        // Arrears likewise appear only when positive, matching their reserved line.
        if (datos.CuotasAtrasadas > 0)
        {
            DrawTextWithWrapAndLabel(canvas, $"{AppResources.Cuotas_atrasadas}:", $"{datos.CuotasAtrasadas} = {datos.ValorCuotasAtrasadas:C2}",
                x, ref y, textPaint, valuePaint, width - 20, lineHeight);
        }

        // Saldo actual (destacado)
        y += 8;
        // The 8 pixels above this divider and 12 below it separate the balance box from the
        // instalment rows.
        canvas.DrawLine(20, y, width - 20, y, linePaint);
        y += 12;

        // Fondo para saldo actual
        var saldoRect = new SKRect(20, y, width - 20, y + 80);
        using (var saldoPaint = new SKPaint
        {
            Color = SKColors.LightGray,
            Style = SKPaintStyle.Fill
        })
        {
            canvas.DrawRoundRect(saldoRect, 10, 10, saldoPaint);
        }

        // Texto del saldo
        float centerX = saldoRect.MidX;
        // Horizontal centring comes from the paint's Center alignment. Vertically, the baseline
        // sits at the box centre plus a third of the 34-pixel text size (about 11 pixels), which
        // puts the glyph bodies roughly mid-box.
        float centerY = saldoRect.MidY;

        string saldoText = $"{AppResources.SaldoActual} {datos.Saldo:C2}";
        canvas.DrawText(saldoText, centerX, centerY + headerPaintText.TextSize / 3, headerPaintText);

        // Espacio antes del pie de página
        y = (int)(saldoRect.Bottom) + 60;

        // Pie de página
        string generatedCode = $"RX{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper()}";

        // The ID is "RX", today's date as yyMMdd, a hyphen, and the first six hex digits of a new
        // GUID in upper case. It is created on each call and never stored, so rendering the same
        // data twice shows different IDs. The footer baseline sits 60 pixels below the balance
        // box.
        string footerText = $"ID: {generatedCode}   {AppResources.Generado_} {DateTime.Now:dd/MM/yyyy HH:mm}";
        canvas.DrawText(footerText, width / 2, y, footerPaint);

        using var image = SKImage.FromBitmap(bmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100); // Máxima calidad

        // The byte array is the only output, since the bitmap, image and encoded data are all
        // disposed when the method returns.
        return data.ToArray();
    }
    /// <summary>
    /// Puts the label and value on one row if they fit inside maxWidth, and otherwise drops the
    /// value to the next line, indented 20 pixels. Example: with x 20, a 150-pixel label and a
    /// 420-pixel value, 20 + 150 + 420 + 10 = 600 &gt; 580, so the value moves to x 40 and y
    /// advances by 72 instead of 36.
    /// </summary>
    static void DrawTextWithLabel(SKCanvas c, string label, string value,
        float x, ref int y, SKPaint labelPaint, SKPaint valuePaint, int maxWidth, ref int lineHeight)
    {
        float labelWidth = labelPaint.MeasureText(label);
        float valueWidth = valuePaint.MeasureText(value);
        float totalWidth = labelWidth + valueWidth + 10; // 10px de separación

        // Si no cabe en una línea, poner el valor debajo
        if (x + totalWidth > maxWidth)
        {
            c.DrawText(label, x, y, labelPaint);
            y += lineHeight;
            c.DrawText(value, x + 20, y, valuePaint); // Indentación para mejor visualización
        }
        else
        {
            c.DrawText(label, x, y, labelPaint);
            c.DrawText(value, x + labelWidth + 10, y, valuePaint);
        }

        y += lineHeight;
    }

    /// <summary>
    /// Draws the label once at the current y, then wraps the value's words into a column starting
    /// 10 pixels to the right of the label. Every wrapped line shares that indent. y advances one
    /// lineHeight per value line drawn, and by one line even for an empty value, so each call uses
    /// at least one row.
    /// </summary>
    internal static void DrawTextWithWrapAndLabel(SKCanvas c, string label, string value,
        float x, ref int y, SKPaint labelPaint, SKPaint valuePaint, int maxWidth, int lineHeight)
    {
        c.DrawText(label, x, y, labelPaint);

        float labelWidth = labelPaint.MeasureText(label) + 10;
        // With maxWidth 580 and a 120-pixel label, this width is 450, and a line wraps once it
        // would exceed 450 pixels.
        float availableWidth = maxWidth - labelWidth;

        // Splitting on single spaces means repeated spaces yield empty words, which keep their
        // extra spaces when lines are rebuilt.
        string[] words = value.Split(' ');
        string currentLine = "";

        foreach (string word in words)
        {
            // Wrapping is greedy: each word is appended tentatively, and if that makes the line
            // too wide, the line so far is drawn and the word starts a new line.
            string testLine = string.IsNullOrEmpty(currentLine) ? word : $"{currentLine} {word}";

            if (valuePaint.MeasureText(testLine) > availableWidth)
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

        // This flushes the last partial line. An empty value splits into one empty word and
        // reaches the else branch, which still reserves a line.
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
