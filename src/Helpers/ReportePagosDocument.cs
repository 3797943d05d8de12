using JALRONO.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Drawing;

namespace JALRONO.Helpers;

/// <summary>
/// Genera el PDF del reporte de pagos de un cliente: cabecera con el logo de JALRONO, datos
/// del crédito (cliente, número, valor y saldo) y una tabla con todos los pagos que el
/// componente ya trae filtrados y ordenados.
/// </summary>
public class ReportePagosDocument
{
	// ---- Colores de la marca JALRONO ----

	private static readonly PdfColor ColorVerdeRX = new PdfColor(0x00, 0x68, 0x37);

	private static readonly PdfColor ColorGris = new PdfColor(0x6B, 0x72, 0x80);

	private static readonly PdfColor ColorNegro = new PdfColor(0x11, 0x18, 0x27);

	private static readonly PdfColor ColorBlanco = new PdfColor(0xFF, 0xFF, 0xFF);

	/// <summary>Nombre del cliente al que pertenece el reporte.</summary>
	public string NombreCliente { get; set; } = null!;

	/// <summary>Número del crédito (ej. "#245-1" o "#245"). Vacío si no hay crédito.</summary>
	public string NumeroCreditoTexto { get; set; } = null!;

	/// <summary>Valor del crédito ya formateado como moneda (ej. "C$ 50,000.00" o "$1,234.56").</summary>
	public string ValorCreditoTexto { get; set; } = null!;

	/// <summary>Saldo pendiente ya formateado como moneda.</summary>
	public string SaldoTexto { get; set; } = null!;

	/// <summary>Pagos a incluir en la tabla, ya filtrados y ordenados.</summary>
	public List<PagoModel> Pagos { get; set; } = new List<PagoModel>();

	/// <summary>Logo de JALRONO. Null si falla la carga (el PDF se genera igual, sin logo).</summary>
	public byte[] LogoBytes { get; set; } = null!;

	/// <summary>Arma el documento y devuelve sus bytes. Código síncrono puro.</summary>
	public byte[] Generar()
	{
		using PdfDocument document = new PdfDocument();
		// Margins apply to every page, so client coordinates below start at 0 inside them.
		document.PageSettings.Margins.All = 40f;
		PdfPage page = document.Pages.Add();
		PdfGraphics graphics = page.Graphics;
		SizeF pageSize = page.GetClientSize();

		PdfStandardFont fontTituloDoc = new PdfStandardFont(PdfFontFamily.Helvetica, 18f, PdfFontStyle.Bold);
		PdfStandardFont fontSubtitulo = new PdfStandardFont(PdfFontFamily.Helvetica, 10f);
		PdfStandardFont fontEtiqueta = new PdfStandardFont(PdfFontFamily.Helvetica, 9f);
		PdfStandardFont fontValorTotal = new PdfStandardFont(PdfFontFamily.Helvetica, 11f, PdfFontStyle.Bold);
		PdfStandardFont fontPie = new PdfStandardFont(PdfFontFamily.Helvetica, 8f, PdfFontStyle.Italic);
		PdfStandardFont fontCelda = new PdfStandardFont(PdfFontFamily.Helvetica, 9f);
		PdfStandardFont fontCeldaBold = new PdfStandardFont(PdfFontFamily.Helvetica, 9f, PdfFontStyle.Bold);

		PdfSolidBrush brushVerde = new PdfSolidBrush(ColorVerdeRX);
		PdfSolidBrush brushGris = new PdfSolidBrush(ColorGris);
		PdfSolidBrush brushNegro = new PdfSolidBrush(ColorNegro);

		float y = 0f;
		// A null or empty credit number leaves only the client name in the subtitle.
		string descripcionCredito = string.IsNullOrEmpty(NumeroCreditoTexto)
			? $"Cliente: {NombreCliente}"
			: $"Cliente: {NombreCliente} · Crédito {NumeroCreditoTexto}";

		float textoX = 0f;
		// Without a logo, the title and subtitle start at the left edge instead of 46 points in.
		if (LogoBytes != null)
		{
			using MemoryStream logoStream = new MemoryStream(LogoBytes);
			PdfBitmap logoBitmap = new PdfBitmap(logoStream);
			// The logo is drawn as a 36-point square, and the text starts 10 points after it.
			graphics.DrawImage(logoBitmap, 0f, y, 36f, 36f);
			textoX = 36f + 10f;
		}
		graphics.DrawString("Reporte de pagos", fontTituloDoc, brushVerde, new PointF(textoX, y));
		graphics.DrawString(descripcionCredito, fontSubtitulo, brushNegro, new PointF(textoX, y + 23f));
		// The title block is 46 points tall whether or not the logo is drawn.
		y += 46f;

		graphics.DrawLine(new PdfPen(ColorGris, 0.5f), 0f, y, pageSize.Width, y);
		y += 16f;

		DibujarEtiquetaValor(graphics, "Valor del crédito", ValorCreditoTexto, 0f, y, fontEtiqueta, fontValorTotal, brushGris, brushNegro);
		// The balance pair starts 10 points right of the centre, for example at 260 on a 500-point
		// width.
		DibujarEtiquetaValor(graphics, "Saldo actual", SaldoTexto, pageSize.Width / 2f + 10f, y, fontEtiqueta, fontValorTotal, brushGris, brushNegro);
		y += 32f;

		// With no payments this reads 0, and the table shows only its header row.
		graphics.DrawString($"Pagos registrados: {Pagos.Count}", fontEtiqueta, brushGris, new PointF(0f, y));
		y += 20f;

		(page, graphics, pageSize, y) = DibujarTablaPagos(document, page, graphics, pageSize, y, fontCelda, fontCeldaBold);
		if (y + 10f + 24f + fontPie.Height > pageSize.Height)
		{
			page = document.Pages.Add();
			graphics = page.Graphics;
			pageSize = page.GetClientSize();
			y = 0f;
		}

		// Page, graphics and y come back from the table, so the total follows the last row even
		// after page breaks.
		y += 10f;
		decimal totalPagado = Pagos.Sum(p => p.ValorPago);
		graphics.DrawString("Total pagado:", fontEtiqueta, brushGris, new PointF(0f, y + 2f));
		// C2 uses the current culture's currency format, and an empty list totals zero.
		graphics.DrawString(totalPagado.ToString("C2"), fontValorTotal, brushVerde,
			new RectangleF(0f, y, pageSize.Width, 16f), new PdfStringFormat(PdfTextAlignment.Right));
		y += 24f;

		// Uses the device's local time.
		graphics.DrawString($"Generado el {DateTime.Now:dd/MM/yyyy HH:mm}.", fontPie, brushGris, new PointF(0f, y));

		using MemoryStream output = new MemoryStream();
		// Save must run before ToArray; the document is disposed only after the bytes are
		// returned.
		document.Save(output);
		return output.ToArray();
	}

	/// <summary>Par etiqueta-valor (texto pequeño en gris arriba, valor grande en negro abajo) del resumen del crédito.</summary>
	private static void DibujarEtiquetaValor(PdfGraphics graphics, string etiqueta, string valor,
		float x, float y, PdfFont fontEtiqueta, PdfFont fontValor, PdfBrush brushEtiqueta, PdfBrush brushValor)
	{
		graphics.DrawString(etiqueta, fontEtiqueta, brushEtiqueta, new PointF(x, y));
		graphics.DrawString(valor, fontValor, brushValor, new PointF(x, y + 12f));
	}

	/// <summary>
	/// Dibuja la tabla de pagos con columnas proporcionales al ancho útil de la página.
	/// Repite la fila de encabezados al saltar a una página nueva (crédito con muchos pagos).
	/// </summary>
	private (PdfPage page, PdfGraphics graphics, SizeF pageSize, float y) DibujarTablaPagos(
		PdfDocument document, PdfPage page, PdfGraphics graphics, SizeF pageSize, float y,
		PdfFont fontCelda, PdfFont fontHeader)
	{
		PdfPen penBorde = new PdfPen(new PdfColor(0xE5, 0xE7, 0xEB), 0.75f);
		PdfSolidBrush brushFondoAlterno = new PdfSolidBrush(new PdfColor(0xF9, 0xFA, 0xFB));
		PdfSolidBrush brushBlanco = new PdfSolidBrush(ColorBlanco);
		PdfSolidBrush brushVerde = new PdfSolidBrush(ColorVerdeRX);
		PdfSolidBrush brushNegro = new PdfSolidBrush(ColorNegro);
		PdfStringFormat alineacionIzquierda = new PdfStringFormat(PdfTextAlignment.Left) { LineAlignment = PdfVerticalAlignment.Middle };
		PdfStringFormat alineacionDerecha = new PdfStringFormat(PdfTextAlignment.Right) { LineAlignment = PdfVerticalAlignment.Middle };

		string[] titulos = { "Fecha de pago", "Tipo", "Método", "Nota", "Valor pagado" };
		float[] anchos = new float[titulos.Length];
		(anchos[0], anchos[1], anchos[2], anchos[3]) = (
			pageSize.Width * 0.18f, pageSize.Width * 0.16f, pageSize.Width * 0.16f, pageSize.Width * 0.28f);
		// The last column takes the remainder, so the five widths always add up to the page width.
		// On 500 points the widths are 90, 80, 80, 140 and 110.
		anchos[4] = pageSize.Width - anchos[0] - anchos[1] - anchos[2] - anchos[3];

		// Solo la columna del valor va justificada a la derecha.
		PdfStringFormat FormatoColumna(int numColumna) =>
			numColumna == 4 ? alineacionDerecha : alineacionIzquierda;

		// Local functions capture graphics and y, so after a page break they draw on the new page
		// without needing parameters.
		void DibujarFila(string[] valores, PdfFont fuente, PdfBrush brushTexto, float alto)
		{
			float x = 0f;
			for (int n = 0; n < titulos.Length; n++)
			{
				// Null values print as empty text, and every cell is inset 4 points on each side.
				graphics.DrawString(valores[n] ?? "", fuente, brushTexto,
					new RectangleF(x + 4f, y, anchos[n] - 8f, alto), FormatoColumna(n));
				x += anchos[n];
			}
		}

		void DibujarHeader()
		{
			// The green band is filled first so the white header text sits on top of it.
			graphics.DrawRectangle(brushVerde, 0f, y, pageSize.Width, 22f);
			DibujarFila(titulos, fontHeader, brushBlanco, 22f);
			y += 22f;
		}

		DibujarHeader();

		for (int n = 0; n < Pagos.Count; n++)
		{
			// This checks for room for one 18-point row before drawing it.
			if (y + 18f > pageSize.Height)
			{
				// Repite el encabezado de la tabla en cada página nueva.
				page = document.Pages.Add();
				graphics = page.Graphics;
				pageSize = page.GetClientSize();
				y = 0f;
				DibujarHeader();
			}

			PagoModel pago = Pagos[n];
			// The index runs across pages, so striping continues after a break. The band is drawn
			// before the text.
			if (n % 2 == 1)
				graphics.DrawRectangle(brushFondoAlterno, 0f, y, pageSize.Width, 18f);

			DibujarFila(new[]
			{
				pago.FechaPago.ToString("dd/MM/yyyy"),
				pago.TipoPago,
				pago.MetodoPago,
				pago.NotaPago,
				pago.ValorPago.ToString("C2"),
			}, fontCelda, brushNegro, 18f);
			// The divider sits on the row's bottom edge.
			graphics.DrawLine(penBorde, 0f, y + 18f, pageSize.Width, y + 18f);
			y += 18f;
		}

		return (page, graphics, pageSize, y);
	}
}
