/*
 * Builds Excel (.xlsx) reports with Syncfusion XlsIO and passes each finished file to the injected
 * file saver. The reports cover credits, payments, expenses, a financial summary, clients, overdue
 * credits, portfolio balance and late instalments. The three date-range listings fetch rows from
 * ReportesService and may narrow them by collector name in memory. The summary asks the service
 * with route and collector ids, and the other four reports take their data from the caller. Every
 * public method runs the same sequence: show the loading overlay, fill one sheet with title, logo,
 * header, rows, totals and styles, save it to a memory stream, hand that to IFileOperations.Save
 * and show the returned path in an alert.
 */
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using Syncfusion.XlsIO;
using Color = Syncfusion.Drawing.Color;

namespace JALRONO.Services;

/// <summary>
/// Both dependencies come from the primary constructor and are copied into fields. The overlay and
/// the alerts come from the static DialogService and RxAlertHelper, so they are not injected. The
/// report methods keep no state between calls, so they do not depend on each other or on call
/// order.
/// </summary>
public class DocumentService(
    IFileOperations fileOperations,ReportesService reportesService
) : IDocumentService
{
    /// <summary>
    /// Receives each finished workbook stream and returns the string that the confirmation alert
    /// shows as its whole message.
    /// </summary>
    private readonly IFileOperations fileOperations = fileOperations;
    /// <summary>
    /// Supplies the rows for the credits, payments and expenses reports and the model for the
    /// financial summary. The clients, overdue, balance and late-instalment reports never call it.
    /// </summary>
    private readonly ReportesService _reportesService = reportesService;

    /// <summary>
    /// Returns an already completed task. The await before every save therefore finishes at once
    /// and changes nothing in the order of the steps that follow.
    /// </summary>
    private static async Task PedirPermisoNotificacionesSiAplica()
    {
        // No-op en .NET/MAUI.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Places the packaged image marcaagua.png in the top-left corner of the sheet. Any failure,
    /// such as a missing asset or an unreadable stream, is swallowed by the empty catch, so the
    /// report is still produced without the picture.
    /// </summary>
    private static async Task InsertarLogoAsync(Syncfusion.XlsIO.IWorksheet worksheet)
    {
        // The using declarations dispose both streams when the try block ends, whether the picture
        // was added or an exception jumped to the catch.
        try
        {
            using Stream logoStream = await FileSystem.OpenAppPackageFileAsync("marcaagua.png");
            using MemoryStream logoMs = new();
            // The package stream is copied into memory before the picture is added.
            await logoStream.CopyToAsync(logoMs);
            // CopyToAsync leaves the memory stream positioned at its end. Without this reset,
            // AddPicture would start reading past the data.
            logoMs.Position = 0;
            // Row 1, column 1 is cell A1. That cell sits just left of the B1:E1 title block, which
            // every caller merges before calling this method.
            var pic = worksheet.Pictures.AddPicture(1, 1, logoMs);
            // The picture has a fixed 40 by 40 size. Each report later gives row 1 a height of 47,
            // the tallest row in its header.
            pic.Height = 40;
            pic.Width = 40;
        }
        catch
        {
            // Si no se puede agregar el logo, no interrumpir la generación del reporte.
        }
    }

    /// <summary>
    /// Exports the loans found for codUser in the date range to a sixteen-column sheet (A to P),
    /// optionally narrowed to one collector, with a Total row for five money columns. Both dates
    /// are cut to their date part, so any time of day passed in is ignored both in the query and in
    /// the printed header.
    /// </summary>
    public async Task CrearReporteCreditosExcel(
        string nameFile,
        string codUser,
        DateTime fechaInicial,
        DateTime fechaFinal
        ,int? idCobrador
        ,string nombreCobradorFiltro
    )
    {
        // Everything from the overlay to the alerts runs inside this try, so the catch and finally
        // below cover the service call, the sheet building and the save.
        try
        {
            // The overlay is opened inside the try so that the finally block closes it on every
            // path: the confirmation, the no-records alert and the error alert.
            DialogService.ShowLoading("Un momento por favor..",false);
            // pathFile holds the value returned by Save and is shown in the confirmation alert.
            string pathFile = "";

            // The dates go to the service as yyyy-MM-dd strings. The financial summary formats its
            // own dates as yyyyMMdd instead.
            var rpt = await _reportesService.RptPrestamosPorFechasYCodigoUsuarioCreador(codUser, fechaInicial.Date.ToString("yyyy-MM-dd"), fechaFinal.Date.ToString("yyyy-MM-dd"));

            // The collector filter is applied in memory after the service call. A null id or -1
            // keeps every row. 0 keeps only rows whose collector name is "Admin" or null, both of
            // which print as Admin. Any other id keeps rows whose name equals
            // nombreCobradorFiltro. The id itself is never compared, so the name must match
            // exactly.
            if (rpt.Success && rpt.Data!=null && idCobrador!=null && ((int)idCobrador)!=-1)
            {
                // The null check in the condition above makes this cast safe. Example: with
                // idCobrador 0 and rows named "Admin", null and "Luis", the first two rows stay.
                // With idCobrador 7 and nombreCobradorFiltro "Luis", only the third row stays.
                if(((int)idCobrador) == 0)
                {
                    //quiere decir que estamos dentro del filtro donde se pretende que aparezcan solo prestamos realizados por el admin

                        rpt.Data = rpt.Data.Where(item=>item.NombreCobrador=="Admin" || item.NombreCobrador==null).ToList();
                }
                else
                {
                    // String == is ordinal and case-sensitive, so "luis" does not match "Luis". A
                    // null nombreCobradorFiltro keeps only rows whose collector name is null.
                    rpt.Data = rpt.Data.Where(item=>item.NombreCobrador==nombreCobradorFiltro).ToList();
                }
            }

            // Success is the only gate. A successful response with an empty list, or with Data
            // null, still produces a workbook with headers and zero totals. The no-records alert
            // appears only when Success is false.
            if (rpt.Success)
            {
                // The engine is disposed at the end of this block, after the workbook has been
                // saved and closed.
                using (ExcelEngine excelEngine = new())
                {
                    // Xlsx makes SaveAs write an Open XML workbook, which matches the MIME type
                    // passed to Save.
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    //Declaración de Workbooks
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    // Create(1) yields one sheet, and all content of this report goes to that
                    // first sheet.
                    IWorksheet worksheet = workbook.Worksheets[0];

                    //Ocultar líneas de cuadrícula
                    worksheet.IsGridLinesVisible = false;
                    // Merging before the title is written makes B1 span B to E. A1 stays free for
                    // the logo placed by the next call.
                    worksheet.Range["B1:E1"].Merge();
                    // The logo failure is handled inside the helper, so a missing image never
                    // reaches the catch of this method.
                    await InsertarLogoAsync(worksheet);
                    //Título del reporte
                    worksheet.Range["B1"].Text = "Reporte de créditos";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    // This green (8, 127, 26) is the single accent colour of the file. It is used
                    // for the title font, the header fills and the section bars.
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // Rows 3 and 4 form a small two-cell header: the labels in row 3 on a green
                    // fill and the selected range in bold in row 4. Rows 5 and 6 stay empty in
                    // this report.
                    worksheet.Range["A3"].Text = "FECHA INICIAL";
                    worksheet.Range["B3"].Text = "FECHA FINAL";

                    //AQUÍ EN VEZ DE COLOCAR LA FECHA DE HOY COLOCAMOS LA FECHA DE INICIO Y FIN DEL FILTRO SELECCIONADO
                    worksheet.Range["A4"].Text = fechaInicial.Date.ToString("dd/MM/yyyy");
                    // The dates are written as text, not as Excel dates. In a .NET custom format
                    // the slash is replaced by the current culture's date separator.
                    worksheet.Range["B4"].Text = fechaFinal.Date.ToString("dd/MM/yyyy");

                    worksheet.Range["A3:B3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:B3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range["A4:B4"].CellStyle.Font.Bold = true;

                    // Row 7 holds the column headers and the data starts at row 8. Every later
                    // range and SUM in this method is built from that start and the final value of
                    // fila.
                    int fila = 8;

                    // The headers run from A to P in the same order the loop writes them. Adding a
                    // column means changing the header list, the loop, and the A7:P7 and A8:P
                    // ranges below.
                    worksheet.Range[$"A7"].Text = "AGENTE DE COBRO";
                    worksheet.Range[$"B7"].Text = "ID CRÉDITO";
                    worksheet.Range[$"C7"].Text = "CLIENTE";
                    worksheet.Range[$"D7"].Text = "TOTAL PAGADO";
                    worksheet.Range[$"E7"].Text = "SALDO";
                    worksheet.Range[$"F7"].Text = "FECHA VENCIMIENTO";
                    worksheet.Range[$"G7"].Text = "DOCUMENTO CLIENTE";
                    worksheet.Range[$"H7"].Text = "DIRECCIÓN";
                    worksheet.Range[$"I7"].Text = "TELÉFONO";
                    worksheet.Range[$"J7"].Text = "CARTERA";
                    worksheet.Range[$"K7"].Text = "FECHA CRÉDITO";
                    worksheet.Range[$"L7"].Text = "VALOR CRÉDITO";
                    worksheet.Range[$"M7"].Text = "% INTERÉS";
                    worksheet.Range[$"N7"].Text = "TOTAL A PAGAR";
                    worksheet.Range[$"O7"].Text = "NÚMERO DE CUOTAS";
                    worksheet.Range[$"P7"].Text = "CUOTA PROMEDIO";

                    // With Data null the loop is skipped, and fila stays 8 for the Total row
                    // arithmetic that follows.
                    if (rpt.Data!=null)
                        foreach (var item in rpt.Data)
                        {
                            // A null collector name is printed as Admin, the same rule the id-0
                            // filter uses when it keeps rows.
                            worksheet.Range[$"A{fila}"].Text = item.NombreCobrador!= null ? item.NombreCobrador : "Admin";
                            // The credit id and, in column O, the instalment count are written as
                            // text. They are left out of the totals and are not treated as numbers
                            // by Excel.
                            worksheet.Range[$"B{fila}"].Text = item.IdPrestamo;
                            worksheet.Range[$"C{fila}"].Text = item.Cliente;
                            // Total paid is computed here and not read from the data:
                            // TotalPagarPrestamo minus Saldo. Example: 1200 to pay with 450 still
                            // owed gives 750 in D and 450 in E.
                            worksheet.Range[$"D{fila}"].Number = item.TotalPagarPrestamo - item.Saldo; 
                            worksheet.Range[$"E{fila}"].Number = item.Saldo; 
                            worksheet.Range[$"F{fila}"].Text = item.FechaVencimiento.Date.ToString("dd/MM/yyyy");
                            worksheet.Range[$"G{fila}"].Text = item.NumDocCliente;
                            worksheet.Range[$"H{fila}"].Text = item.DireccionCliente;
                            worksheet.Range[$"I{fila}"].Text = item.NumeroContactoCliente;
                            worksheet.Range[$"J{fila}"].Text = item.NombreRuta;
                            worksheet.Range[$"K{fila}"].Text = item.FechaPrestamo.Date.ToString("dd/MM/yyyy");
                            worksheet.Range[$"L{fila}"].Number = item.ValorPrestamo;
                            // Interest is written as a bare number with no percent format and is
                            // not part of the Total row.
                            worksheet.Range[$"M{fila}"].Number = item.Interes;
                            worksheet.Range[$"N{fila}"].Number = item.TotalPagarPrestamo;
                            // CantidadCuotasPrestamo is written as text, so the cell keeps the
                            // value exactly as the model provides it.
                            worksheet.Range[$"O{fila}"].Text = item.CantidadCuotasPrestamo;
                            worksheet.Range[$"P{fila}"].Number = item.CuotaPrestamo;

                            // After the loop, fila is the first empty row below the data. With no
                            // records it is still 8.
                            fila++;
                        }

                    // The compound assignment moves fila two rows past the last record before
                    // the label is written. From here on, fila means the Total row. With three
                    // records, fila is 11 after the loop and 13 here.
                    worksheet.Range[$"C{fila+=2}"].Text = "Total";


                    //APLICAMOS ESTILOS
                    //Enunciados de las columnas
                    worksheet.Range[$"A7:P7"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    // The header row is centred both ways. Its green fill and white text are
                    // applied further down.
                    worksheet.Range[$"A7:P7"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // Each total sums from row 8 through the row just above Total, which includes
                    // the empty spacer row and adds nothing. Example: two records in rows 8 and 9
                    // leave fila at 10, Total in row 12, and D12 = SUM(D8:D11).
                    worksheet.Range[$"D{fila}"].Formula = $"=SUM(D8:D{fila-1})";
                    worksheet.Range[$"E{fila}"].Formula = $"=SUM(E8:E{fila-1})";
                    // Only D, E, L, N and P are summed. Interest (M) and the text columns get no
                    // total.
                    worksheet.Range[$"L{fila}"].Formula = $"=SUM(L8:L{fila-1})";
                    worksheet.Range[$"N{fila}"].Formula = $"=SUM(N8:N{fila-1})";
                    worksheet.Range[$"P{fila}"].Formula = $"=SUM(P8:P{fila-1})";

                    //Bordes de los registros -> Aquí en vez de aplicarlos a fila+3 los aplicamos a fila porque ya se incrementó
                    worksheet.Range[$"A8:P{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    // The thin grey top and bottom edges run from row 8 through the spacer row, so
                    // with no records rows 8 and 9 still get the grid lines.
                    worksheet.Range[$"A8:P{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A8:P{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color =  ExcelKnownColors.Grey_25_percent;
                    worksheet.Range[$"A8:P{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color =  ExcelKnownColors.Grey_25_percent;

                    //Bordes de el total
                    worksheet.Range[$"A{fila}:P{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    // Only the Total row gets black top and bottom edges, which set it apart from
                    // the grey record lines.
                    worksheet.Range[$"A{fila}:P{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A{fila}:P{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color =  ExcelKnownColors.Black;
                    worksheet.Range[$"A{fila}:P{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color =  ExcelKnownColors.Black;


                    //Enunciados de las columnas -> color de fondo y de letra, y alineación de los registros
                    worksheet.Range["A7:P7"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    // The header fill and font colour are applied here, after the borders. They
                    // affect only row 7, so this order has no effect on the data rows.
                    worksheet.Range["A7:P7"].CellStyle.Font.Color = ExcelKnownColors.White;
                    // The alignment ranges end at fila, so they cover the Total row as well as
                    // the records.
                    worksheet.Range[$"A8:A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"B8:B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"C8:C{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"D8:D{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"E8:E{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"F8:F{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"G8:G{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    // Columns H and I (address and phone) get no alignment setting and keep
                    // Excel's default: text left, numbers right.
                    worksheet.Range[$"J8:J{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"K8:K{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"L8:L{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"M8:M{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"N8:N{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"O8:O{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"P8:P{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;


                    //Aplicar tamaño de columnas
                    worksheet.Range["A1"].ColumnWidth = 12;
                    // Fixed widths are given only to A through E. The autofit call further down
                    // then sizes every column of the used range to its content.
                    worksheet.Range["B1"].ColumnWidth = 15;
                    worksheet.Range["C1"].ColumnWidth = 15;
                    worksheet.Range["D1:E1"].ColumnWidth = 15;

                    //Aplicar alto de columnas
                    worksheet.Range["A1"].RowHeight = 47;
                    // The row heights are set by address and do not depend on how many records
                    // were written. Row 6 is the tallest of the spacer rows at 29.
                    worksheet.Range["A2"].RowHeight = 15;
                    worksheet.Range["A3:A4"].RowHeight = 15;
                    worksheet.Range["A5"].RowHeight = 18;
                    worksheet.Range["A6"].RowHeight = 29;
                    worksheet.Range["A7"].RowHeight = 18;
                    worksheet.Range["A8"].RowHeight = 15;
                    worksheet.Range["A9:A14"].RowHeight = 15;
                    // Rows 15 to 23 get height 18 whether they hold records, the Total row or
                    // nothing.
                    worksheet.Range["A15:A23"].RowHeight = 18;

                    // Autofit runs only after all text and formulas are in place, so the widths
                    // reflect the final content.
                    worksheet.UsedRange.AutofitColumns();

                    // The memory stream lives only for this block and is disposed right after Save
                    // returns.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // SaveAs writes the whole workbook into memory. The reset that follows
                        // lets Save read the stream from its first byte.
                        workbook.SaveAs(ms);
                        ms.Position=0;
                        // Close comes after SaveAs because the bytes are already in ms. Moving it
                        // before SaveAs would leave nothing to save.
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        // Save gets the caller's file name, the xlsx MIME type and the stream. It
                        // works synchronously, so the stream is still open while Save uses it.
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                // This alert shows only the returned path, with no extra text.
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}" , RxAlertType.Success);
            }
            else
            {
                 // This branch is reached only when the service reports Success false. The
                 // collector filter was also skipped in that case.
                 await RxAlertHelper.ShowAlertAsync("Alerta!","No se encontrarn registros de créditos en el rango de fechas seleccionada.",RxAlertType.Success);
            }


         
        }
        catch (Exception ex)
        {
            // Any exception from the service, the sheet building or Save ends here, and only its
            // Message reaches the user. The exception is not rethrown.
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally 
        {
            // The finally block runs after the awaited alert call has returned, so the overlay
            // closes last on every path.
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Runs the same flow as the credits report over payment rows: eight columns A to H, one grand
    /// total, and two rows below it that split the amount by payment method with SUMIF.
    /// </summary>
    public async Task CrearReportePagosExcel(
        string nameFile,
        string codUser,
        DateTime fechaInicial,
        DateTime fechaFinal
        ,int? idCobrador
        ,string nombreCobradorFiltro
    )
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..",false);
            string pathFile = "";

            // The query uses the same yyyy-MM-dd date strings and creator code as the credits
            // report.
            var rpt = await _reportesService.RptPagosPorFechasYCodigoUsuarioCreador(codUser, fechaInicial.Date.ToString("yyyy-MM-dd"), fechaFinal.Date.ToString("yyyy-MM-dd"));

            // Same filter rule as the credits report, applied to Cobrador. A null id or -1 keeps
            // every row, 0 keeps "Admin" or null, and any other id matches by name.
            if (rpt.Success && rpt.Data!=null && idCobrador!=null && ((int)idCobrador)!=-1)
            {
                // An id of 0 ignores nombreCobradorFiltro completely and keeps only rows whose
                // Cobrador is "Admin" or null.
                if(((int)idCobrador) == 0)
                {
                    //quiere decir que estamos dentro del filtro donde se pretende que aparezcan solo prestamos realizados por el admin

                        rpt.Data = rpt.Data.Where(item=>item.Cobrador=="Admin" || item.Cobrador==null).ToList();
                }
                else
                {
                    // Any id other than 0 or -1 falls through to a pure name match, so two
                    // collectors with the same name cannot be told apart here.
                    rpt.Data = rpt.Data.Where(item=>item.Cobrador==nombreCobradorFiltro).ToList();
                }
            }

            // As in the credits report, a successful but empty response still produces a workbook.
            if (rpt.Success)
            {
                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    //Declaración de Workbooks
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    //Ocultar líneas de cuadrícula
                    worksheet.IsGridLinesVisible = false;
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);
                    //Título del reporte
                    worksheet.Range["B1"].Text = "Reporte de pagos";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range["A3"].Text = "FECHA INICIAL";
                    worksheet.Range["B3"].Text = "FECHA FINAL";

                    //AQUÍ EN VEZ DE COLOCAR LA FECHA DE HOY COLOCAMOS LA FECHA DE INICIO Y FIN DEL FILTRO SELECCIONADO
                    worksheet.Range["A4"].Text =  fechaInicial.Date.ToString("dd/MM/yyyy");
                    worksheet.Range["B4"].Text = fechaFinal.Date.ToString("dd/MM/yyyy");

                    worksheet.Range["A3:B3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:B3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range["A4:B4"].CellStyle.Font.Bold = true;

                    int fila = 8;

                    // The eight headers match, in order, the columns the loop writes, A to H.
                    worksheet.Range[$"A7"].Text = "FECHA PAGO";
                    worksheet.Range[$"B7"].Text = "CLIENTE";
                    worksheet.Range[$"C7"].Text = "VALOR";
                    worksheet.Range[$"D7"].Text = "MÉTODO DE PAGO";
                    worksheet.Range[$"E7"].Text = "NOTA";
                    worksheet.Range[$"F7"].Text = "FECHA CREACIÓN";
                    worksheet.Range[$"G7"].Text = "AGENTE DE COBRO";
                    worksheet.Range[$"H7"].Text = "CARTERA";
                    

                    // The null check only skips the loop. The Total and split rows are still
                    // written below.
                    if (rpt.Data!=null)
                        foreach (var item in rpt.Data)
                        {
                            // The payment date is date-only text. FechaCreacionEdited is written
                            // exactly as the model gives it, with no formatting applied here.
                            worksheet.Range[$"A{fila}"].Text = item.FechaPago.Date.ToString("dd/MM/yyyy");
                            worksheet.Range[$"B{fila}"].Text = item.Cliente;
                            // C is the only numeric column in this report. It feeds the grand
                            // total and both SUMIF rows.
                            worksheet.Range[$"C{fila}"].Number = item.ValorPago; 
                            worksheet.Range[$"D{fila}"].Text = item.MetodoPago; 
                            worksheet.Range[$"E{fila}"].Text = item.NotaPago; 
                            worksheet.Range[$"F{fila}"].Text = item.FechaCreacionEdited; 
                            // The Admin fallback matches the rule the id-0 filter uses to keep
                            // rows with a null collector.
                            worksheet.Range[$"G{fila}"].Text = item.Cobrador!=null?item.Cobrador:"Admin"; 
                            worksheet.Range[$"H{fila}"].Text = item.NombreRuta;
                            

                            fila++;
                        }

                    //aquí guardamos la última fila de los registros realizados
                    int lastRowRegisters = fila-1;

                    //incrementamos 2 para agregar la fícticia y fila que va después -> se usará para colocar el texto total
                    worksheet.Range[$"B{fila+=2}"].Text = "Total"; 

                    // At this point fila is the Total row. Example: five payments in rows 8 to 12
                    // give lastRowRegisters 12, Total in row 15, Efectivo in row 16 and
                    // Transferencia in row 17.
                    worksheet.Range[$"B{fila+1}"].Text = "Efectivo";
                    // SUMIF adds C wherever D equals the label. Excel's text match ignores case,
                    // so "efectivo" counts too. Payments with any other method are part of the
                    // grand total but of neither split row.
                    worksheet.Range[$"C{fila+1}"].Formula = $"=SUMIF(D8:D{lastRowRegisters},\"Efectivo\",C8:C{lastRowRegisters})";

                    // Same formula with a different label. Both SUMIF ranges end at
                    // lastRowRegisters rather than at the Total row.
                    worksheet.Range[$"B{fila+2}"].Text = "Transferencia";
                    worksheet.Range[$"C{fila+2}"].Formula = $"=SUMIF(D8:D{lastRowRegisters},\"Transferencia\",C8:C{lastRowRegisters})";

                    // Only the two labels are bold. Their amounts in C keep the default style.
                    worksheet.Range[$"B{fila+1}:B{fila+2}"].CellStyle.Font.Bold=true;

                    //APLICAMOS ESTILOS
                    //Enunciados de las columnas
                    worksheet.Range[$"A7:H7"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"A7:H7"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // The grand total covers C8 through the row above Total, including the empty
                    // spacer rows. In the example above, C15 = SUM(C8:C14).
                    worksheet.Range[$"C{fila}"].Formula = $"=SUM(C8:C{fila-1})";


                    //Bordes de los registros -> Aquí en vez de aplicarlos a fila+3 los aplicamos a fila porque ya se incrementó
                    worksheet.Range[$"A8:H{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    // The grey record edges stop at the row just above Total. The two method rows
                    // below Total get no borders.
                    worksheet.Range[$"A8:H{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A8:H{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color =  ExcelKnownColors.Grey_25_percent;
                    worksheet.Range[$"A8:H{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color =  ExcelKnownColors.Grey_25_percent;

                    //Bordes de el total
                    worksheet.Range[$"A{fila}:H{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    // The black edges cover only the Total row, across A to H.
                    worksheet.Range[$"A{fila}:H{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A{fila}:H{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color =  ExcelKnownColors.Black;
                    worksheet.Range[$"A{fila}:H{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color =  ExcelKnownColors.Black;


                    //Enunciados de las columnas -> color de fondo y de letra, y alineación de los registros
                    worksheet.Range["A7:H7"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A7:H7"].CellStyle.Font.Color = ExcelKnownColors.White;
                    // The alignment ranges stop at the Total row, so the Efectivo and
                    // Transferencia rows below keep the default alignment.
                    worksheet.Range[$"A8:A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"B8:B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"C8:C{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"D8:D{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"E8:E{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"F8:F{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"G8:G{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"H8:H{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                   

                    //Aplicar tamaño de columnas
                    worksheet.Range["A1"].ColumnWidth = 12;
                    // Fixed widths cover A to E only. The autofit below resizes every used column
                    // to its content, including F to H.
                    worksheet.Range["B1"].ColumnWidth = 15;
                    worksheet.Range["C1"].ColumnWidth = 15;
                    worksheet.Range["D1:E1"].ColumnWidth = 15;

                    //Aplicar alto de columnas
                    worksheet.Range["A1"].RowHeight = 47;
                    worksheet.Range["A2"].RowHeight = 15;
                    worksheet.Range["A3:A4"].RowHeight = 15;
                    worksheet.Range["A5"].RowHeight = 18;
                    worksheet.Range["A6"].RowHeight = 29;
                    worksheet.Range["A7"].RowHeight = 18;
                    worksheet.Range["A8"].RowHeight = 15;
                    worksheet.Range["A9:A14"].RowHeight = 15;
                    worksheet.Range["A15:A23"].RowHeight = 18;

                    // Autofit runs after the SUMIF rows exist, so their labels count toward column
                    // B's width.
                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The save sequence is identical to the credits report: write to memory,
                        // rewind, close the workbook, then hand the stream to Save.
                        workbook.SaveAs(ms);
                        ms.Position=0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        // The same xlsx MIME type is passed as in every other report of this
                        // class.
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }

                // The user sees the saved path as the entire confirmation message.
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}" , RxAlertType.Success);
            }
            else
            {
                 // This alert appears only when the service reports Success false, not when the
                 // list is simply empty.
                 await RxAlertHelper.ShowAlertAsync("Alerta!","No se encontrarn registros de pagos en el rango de fechas seleccionada.",RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            // Errors are shown by message only. Nothing is logged or rethrown.
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally 
        {
            // The overlay closes here no matter which alert was shown.
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// The expense version of the same flow: six columns A to F, the same collector filter, and one
    /// total for column C.
    /// </summary>
    public async Task CrearReporteGastosExcel(
        string nameFile,
        string codUser,
        DateTime fechaInicial,
        DateTime fechaFinal
        ,int? idCobrador
        ,string nombreCobradorFiltro
    )
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..",false);
            string pathFile = "";

            // The expense query takes the same three arguments, formatted the same way, as the
            // credits and payments queries.
            var rpt = await _reportesService.RptGastosPorFechasYCodigoUsuarioCreador(codUser, fechaInicial.Date.ToString("yyyy-MM-dd"), fechaFinal.Date.ToString("yyyy-MM-dd"));

            // The filter is identical to the other two listings and reads Cobrador. With
            // idCobrador 0 the value of nombreCobradorFiltro plays no part.
            if (rpt.Success && rpt.Data!=null && idCobrador!=null && ((int)idCobrador)!=-1)
            {
                if(((int)idCobrador) == 0)
                {
                    //quiere decir que estamos dentro del filtro donde se pretende que aparezcan solo prestamos realizados por el admin

                        rpt.Data = rpt.Data.Where(item=>item.Cobrador=="Admin" || item.Cobrador==null).ToList();
                }
                else
                {
                    rpt.Data = rpt.Data.Where(item=>item.Cobrador==nombreCobradorFiltro).ToList();
                }
            }

            // Success alone decides between the workbook and the no-records alert.
            if (rpt.Success )
            {
                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    //Declaración de Workbooks
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    //Ocultar líneas de cuadrícula
                    worksheet.IsGridLinesVisible = false;
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);
                    //Título del reporte
                    worksheet.Range["B1"].Text = "Reporte de gastos";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range["A3"].Text = "FECHA INICIAL";
                    worksheet.Range["B3"].Text = "FECHA FINAL";

                    //AQUÍ EN VEZ DE COLOCAR LA FECHA DE HOY COLOCAMOS LA FECHA DE INICIO Y FIN DEL FILTRO SELECCIONADO
                    worksheet.Range["A4"].Text = fechaInicial.Date.ToString("dd/MM/yyyy");
                    worksheet.Range["B4"].Text = fechaFinal.Date.ToString("dd/MM/yyyy");

                    worksheet.Range["A3:B3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:B3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range["A4:B4"].CellStyle.Font.Bold = true;

                    int fila = 8;

                    // FECHA CREACIÓN here comes from a DateTime the method formats itself, unlike
                    // the payments report, which receives that column as a ready-made string.
                    worksheet.Range[$"A7"].Text = "FECHA GASTO";
                    worksheet.Range[$"B7"].Text = "DETALLE";
                    worksheet.Range[$"C7"].Text = "VALOR";
                    worksheet.Range[$"D7"].Text = "FECHA CREACIÓN";
                    worksheet.Range[$"E7"].Text = "AGENTE DE COBRO";
                    worksheet.Range[$"F7"].Text = "CARTERA";
                    

                    // With Data null no rows are written, and the Total row lands at row 10.
                    if (rpt.Data!=null)
                        foreach (var item in rpt.Data)
                        {
                            // The expense date is shown without time. The creation date two
                            // columns later keeps its time.
                            worksheet.Range[$"A{fila}"].Text = item.FechaGasto.Date.ToString("dd/MM/yyyy");
                            worksheet.Range[$"B{fila}"].Text = item.DetalleGasto;
                            worksheet.Range[$"C{fila}"].Number = item.ValorGasto; 
                            // hh is the 12-hour clock and tt is the current culture's AM/PM
                            // designator, so a creation time of 14:05:09 prints as 02:05:09 with
                            // the afternoon designator.
                            worksheet.Range[$"D{fila}"].Text = item.FechaCreacion.ToString("dd/MM/yyyy hh:mm:ss tt"); 
                            worksheet.Range[$"E{fila}"].Text = item.Cobrador!=null?item.Cobrador:"Admin"; 
                            worksheet.Range[$"F{fila}"].Text = item.NombreRuta;
                            

                            fila++;
                        }

                    // fila jumps two rows past the last expense. With four expenses in rows 8
                    // to 11, Total is row 14.
                    worksheet.Range[$"B{fila+=2}"].Text = "Total";


                    //APLICAMOS ESTILOS
                    //Enunciados de las columnas
                    worksheet.Range[$"A7:F7"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"A7:F7"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // The total sums C8 through the spacer row. Example: two expenses in rows 8
                    // and 9 put Total in row 12 and the formula SUM(C8:C11).
                    worksheet.Range[$"C{fila}"].Formula = $"=SUM(C8:C{fila-1})";


                    //Bordes de los registros -> Aquí en vez de aplicarlos a fila+3 los aplicamos a fila porque ya se incrementó
                    worksheet.Range[$"A8:F{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    // The grey edges cover the records and the spacer row, and stop just above
                    // Total.
                    worksheet.Range[$"A8:F{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A8:F{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color =  ExcelKnownColors.Grey_25_percent;
                    worksheet.Range[$"A8:F{fila - 1}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color =  ExcelKnownColors.Grey_25_percent;

                    //Bordes de el total
                    worksheet.Range[$"A{fila}:F{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    // The Total row alone gets black edges, across A to F.
                    worksheet.Range[$"A{fila}:F{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle =  Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A{fila}:F{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color =  ExcelKnownColors.Black;
                    worksheet.Range[$"A{fila}:F{fila}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color =  ExcelKnownColors.Black;


                    //Enunciados de las columnas -> color de fondo y de letra, y alineación de los registros
                    worksheet.Range["A7:F7"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A7:F7"].CellStyle.Font.Color = ExcelKnownColors.White;
                    // Here column A is centred, while the credits and payments reports right-align
                    // their first column.
                    worksheet.Range[$"A8:A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"B8:B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"C8:C{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    worksheet.Range[$"D8:D{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"E8:E{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range[$"F8:F{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                   

                    //Aplicar tamaño de columnas
                    worksheet.Range["A1"].ColumnWidth = 12;
                    // The same fixed width block is used by the credits and payments reports. The
                    // autofit below then applies.
                    worksheet.Range["B1"].ColumnWidth = 15;
                    worksheet.Range["C1"].ColumnWidth = 15;
                    worksheet.Range["D1:E1"].ColumnWidth = 15;

                    //Aplicar alto de columnas
                    worksheet.Range["A1"].RowHeight = 47;
                    worksheet.Range["A2"].RowHeight = 15;
                    worksheet.Range["A3:A4"].RowHeight = 15;
                    worksheet.Range["A5"].RowHeight = 18;
                    worksheet.Range["A6"].RowHeight = 29;
                    worksheet.Range["A7"].RowHeight = 18;
                    worksheet.Range["A8"].RowHeight = 15;
                    worksheet.Range["A9:A14"].RowHeight = 15;
                    worksheet.Range["A15:A23"].RowHeight = 18;

                    // Autofit follows the formula, so column C's width accounts for the Total
                    // cell.
                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        workbook.SaveAs(ms);
                        ms.Position=0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        // The returned path is the only feedback the user gets about where the
                        // file went.
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}" , RxAlertType.Success);
            }
            else
            {
                 // As in the other listings, this branch means the service call failed, not that
                 // the range held no expenses.
                 await RxAlertHelper.ShowAlertAsync("Alerta!","No se encontrarn registros de gastos en el rango de fechas seleccionada.",RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            // The exception message is shown as is.
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally 
        {
            // Always closes the overlay opened at the top of the try.
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Unlike the three listings, this report sends idRuta and idCobrador to the service and
    /// filters nothing itself. The two name strings are only printed in the header. The result is a
    /// two-column sheet of labels and values built by the section and row helpers.
    /// </summary>
    public async Task CrearReporteResumenFinancieroExcel(
        string nameFile,
        string codUser,
        DateTime fechaInicial,
        DateTime fechaFinal
        ,int? idRuta
        ,int? idCobrador
        ,string nombreRutaFiltro
        ,string nombreCobradorFiltro
    )
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..",false);
            string pathFile = "";

            // The dates go as yyyyMMdd, with no separators. The last argument is always null from
            // this method.
            var rpt = await _reportesService.ObtenerResumenFinanciero(codUser, fechaInicial.Date.ToString("yyyyMMdd"), fechaFinal.Date.ToString("yyyyMMdd"), idRuta, idCobrador, null);

            // Both Success and a non-null model are required. The nested parts Creditos, Cobranza,
            // Gastos, Clientes and Caja are read without checks, so a null part throws and ends in
            // the error alert.
            if (rpt.Success && rpt.Data!=null)
            {
                // A local copy of the model keeps the section code below short.
                RptResumenFinancieroModel data = rpt.Data;

                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    //Declaración de Workbooks
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    //Ocultar líneas de cuadrícula
                    worksheet.IsGridLinesVisible = false;
                    // The same title block as every other report: B1:E1 merged, logo in A1.
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);
                    //Título del reporte
                    worksheet.Range["B1"].Text = "Resumen financiero";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range["A3"].Text = "FECHA INICIAL";
                    worksheet.Range["B3"].Text = "FECHA FINAL";
                    worksheet.Range["A4"].Text = fechaInicial.Date.ToString("dd/MM/yyyy");
                    worksheet.Range["B4"].Text = fechaFinal.Date.ToString("dd/MM/yyyy");

                    worksheet.Range["A3:B3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A4:B4"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                    worksheet.Range["A3:B3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:B3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range["A4:B4"].CellStyle.Font.Bold = true;

                    // Filtros aplicados al reporte
                    worksheet.Range["A5"].Text = "CARTERA";
                    worksheet.Range["B5"].Text = "AGENTE DE COBRO";
                    worksheet.Range["A6"].Text = string.IsNullOrWhiteSpace(nombreRutaFiltro) ? "Todas" : nombreRutaFiltro;
                    worksheet.Range["B6"].Text = string.IsNullOrWhiteSpace(nombreCobradorFiltro) ? "Todos" : nombreCobradorFiltro;
                    worksheet.Range["A5:B5"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A5:B5"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A5:B5"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range["A6:B6"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A6:B6"].CellStyle.Font.Bold = true;

                    // Trace: sections start at rows 8, 13, 19, 23 and 27, the four later ones each
                    // preceded by one blank row. The last value lands in row 29, which leaves fila
                    // at 30.
                    int fila = 8;

                    // CRÉDITOS
                    CrearSeccionResumen(ref fila, worksheet, "CRÉDITOS (colocación del período)");
                    // Values are turned into strings before they are written, so the sheet holds
                    // text, not numbers. Counts use plain ToString, and money uses C2, the current
                    // culture's currency format with two decimals.
                    CrearFilaResumen(ref fila, worksheet, "Cantidad de créditos", data.Creditos.CantidadCreditos.ToString());
                    CrearFilaResumen(ref fila, worksheet, "Total colocado", data.Creditos.TotalColocado.ToString("C2"));
                    CrearFilaResumen(ref fila, worksheet, "Total seguros", data.Creditos.TotalSeguros.ToString("C2"));

                    // COBRANZA
                    fila++;
                    // Each helper moves fila itself. The blank row between sections comes only
                    // from the fila++ placed before each section call.
                    CrearSeccionResumen(ref fila, worksheet, "COBRANZA (recaudo del período)");
                    CrearFilaResumen(ref fila, worksheet, "Cantidad de pagos", data.Cobranza.CantidadPagos.ToString());
                    CrearFilaResumen(ref fila, worksheet, "Total recaudado", data.Cobranza.TotalRecaudado.ToString("C2"));
                    CrearFilaResumen(ref fila, worksheet, "Efectivo", data.Cobranza.TotalEfectivo.ToString("C2"));
                    CrearFilaResumen(ref fila, worksheet, "Transferencia", data.Cobranza.TotalTransferencia.ToString("C2"));

                    // GASTOS
                    fila++;
                    CrearSeccionResumen(ref fila, worksheet, "GASTOS (del período)");
                    CrearFilaResumen(ref fila, worksheet, "Cantidad de gastos", data.Gastos.CantidadGastos.ToString());
                    CrearFilaResumen(ref fila, worksheet, "Total gastos", data.Gastos.TotalGastos.ToString("C2"));

                    // CLIENTES
                    fila++;
                    CrearSeccionResumen(ref fila, worksheet, "CLIENTES");
                    CrearFilaResumen(ref fila, worksheet, "Clientes activos", data.Clientes.TotalClientes.ToString());
                    CrearFilaResumen(ref fila, worksheet, "Clientes nuevos en el período", data.Clientes.ClientesNuevos.ToString());

                    // CAJA
                    fila++;
                    CrearSeccionResumen(ref fila, worksheet, "CAJA (movimientos del período)");
                    CrearFilaResumen(ref fila, worksheet, "Entradas", data.Caja.TotalEntradas.ToString("C2"));
                    CrearFilaResumen(ref fila, worksheet, "Salidas", data.Caja.TotalSalidas.ToString("C2"));

                    // Anchos de columna
                    worksheet.Range["A1"].ColumnWidth = 12;
                    // Only A and B carry content below the header, which is why only they get
                    // widths here.
                    worksheet.Range["B1"].ColumnWidth = 30;

                    //Aplicar alto de columnas
                    worksheet.Range["A1"].RowHeight = 47;

                    // Autofit sizes the two columns to the longest section title and value, which
                    // are plain text.
                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        workbook.SaveAs(ms);
                        ms.Position=0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}" , RxAlertType.Success);
            }
            else
            {
                 // This branch covers both a failed call and a successful one that returned no
                 // model.
                 await RxAlertHelper.ShowAlertAsync("Alerta!","No se encontró información para el rango de fechas seleccionado.",RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally 
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Takes the client list from the caller and writes one row per client in seven columns
    /// starting at row 4, then a Total row that sums the balance. No service is called, so a null
    /// or empty list is the only case that shows the no-clients alert.
    /// </summary>
    public async Task CrearReporteClientesExcel(string nameFile, List<ClienteModel> clientes)
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..", false);
            string pathFile = "";

            // Any() runs only after the null check, so a null list does not throw here.
            if (clientes != null && clientes.Any())
            {
                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    worksheet.IsGridLinesVisible = false;
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);

                    worksheet.Range["B1"].Text = "Listado de clientes";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // This sheet has no date header. The column headers sit in row 3 and the data
                    // starts at row 4.
                    int fila = 4;

                    worksheet.Range["A3"].Text = "CLIENTE";
                    worksheet.Range["B3"].Text = "DOCUMENTO";
                    worksheet.Range["C3"].Text = "DIRECCIÓN";
                    worksheet.Range["D3"].Text = "TELÉFONO";
                    worksheet.Range["E3"].Text = "CARTERA";
                    worksheet.Range["F3"].Text = "SALDO";
                    worksheet.Range["G3"].Text = "FECHA DE REGISTRO";

                    // The loop writes every client passed in, with no filtering or sorting in this
                    // method.
                    foreach (var cliente in clientes)
                    {
                        worksheet.Range[$"A{fila}"].Text = cliente.NombreCompletoCliente;
                        worksheet.Range[$"B{fila}"].Text = cliente.NumDocCliente;
                        worksheet.Range[$"C{fila}"].Text = cliente.DireccionCliente;
                        worksheet.Range[$"D{fila}"].Text = cliente.NumeroContactoCliente;
                        worksheet.Range[$"E{fila}"].Text = cliente.NombreRuta;
                        // Number takes a double, so the balance is converted before it is written.
                        worksheet.Range[$"F{fila}"].Number = (double)cliente.Saldo;
                        // The registration date arrives already formatted and is written as given.
                        worksheet.Range[$"G{fila}"].Text = cliente.FechaRegistroEdited;

                        fila++;
                    }

                    // lastRowRegisters is fixed before fila moves, so the sum and the grey
                    // borders stop at the last client. The guard above ensures at least one
                    // client, so this value is at least 4.
                    int lastRowRegisters = fila - 1;

                    // Total sits after a single blank row, not two as in the date-range listings.
                    // Example: clients in rows 4 to 6 leave fila at 7, so Total lands in row 8 and
                    // F8 = SUM(F4:F6).
                    worksheet.Range[$"A{fila += 1}"].Text = "Total";
                    // Only column F is summed. All other client columns are text.
                    worksheet.Range[$"F{fila}"].Formula = $"=SUM(F4:F{lastRowRegisters})";

                    worksheet.Range["A3:G3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:G3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range[$"A4:G{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin; // Bordes superior e inferior de cada registro, columnas A a G
                    worksheet.Range[$"A4:G{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A4:G{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
                    worksheet.Range[$"A4:G{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;

                    // The header row gets the green fill with white text, the same style as the
                    // other reports.
                    worksheet.Range["A3:G3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:G3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    // These ranges end at fila, so they also cover the blank row and the Total
                    // row.
                    worksheet.Range[$"A4:A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // nombre
                    worksheet.Range[$"B4:B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // documento
                    worksheet.Range[$"C4:C{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // direccion
                    worksheet.Range[$"D4:D{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // telefono
                    worksheet.Range[$"E4:E{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // cartera
                    worksheet.Range[$"F4:F{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // saldo
                    worksheet.Range[$"G4:G{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // fecha

                    // Only rows 1 to 3 get fixed heights here, and data rows keep the default
                    // height.
                    worksheet.Range["A1"].RowHeight = 47;
                    worksheet.Range["A2"].RowHeight = 15;
                    worksheet.Range["A3"].RowHeight = 18;

                    // Autofit runs after the Total formula is written.
                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        workbook.SaveAs(ms);
                        ms.Position = 0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}", RxAlertType.Success);
            }
            else
            {
                // This alert is shown for a null or empty list and nothing is saved.
                await RxAlertHelper.ShowAlertAsync("Alerta!", "No se encontraron clientes registrados.", RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Writes the caller's list of overdue credits, one row per credit, starting at row 4. A route
    /// label sits in row 2 and a Total sums the overdue balance in column F.
    /// </summary>
    public async Task CrearReporteCarteraVencidaExcel(string nameFile, List<RptCarteraVencidaDetalleModel> detalle, string nombreRutaFiltro)
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..", false);
            string pathFile = "";

            // As in the clients report, only a null or empty list leads to the alert. There is no
            // service call that could fail.
            if (detalle != null && detalle.Any())
            {
                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    worksheet.IsGridLinesVisible = false;
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);

                    worksheet.Range["B1"].Text = "Cartera vencida";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // Row 2 shows the route name, or Todas when the name is blank. The name is
                    // only a label and does not filter detalle.
                    worksheet.Range["A2"].Text = "CARTERA";
                    worksheet.Range["B2"].Text = string.IsNullOrWhiteSpace(nombreRutaFiltro) ? "Todas" : nombreRutaFiltro;
                    worksheet.Range["A2"].CellStyle.Font.Bold = true;

                    // The data starts right under the headers in row 3. There is no spacer between
                    // the route label and the headers.
                    int fila = 4;
                    worksheet.Range["A3"].Text = "CLIENTE";
                    worksheet.Range["B3"].Text = "DIRECCIÓN";
                    worksheet.Range["C3"].Text = "TELÉFONO";
                    worksheet.Range["D3"].Text = "CARTERA";
                    worksheet.Range["E3"].Text = "ID CRÉDITO";
                    worksheet.Range["F3"].Text = "SALDO VENCIDO";
                    worksheet.Range["G3"].Text = "DÍAS DESPUÉS DEL VENCIMIENTO";
                    worksheet.Range["H3"].Text = "FECHA DE VENCIMIENTO";

                    // Rows are written in the order of detalle. The method does not sort them.
                    foreach (var item in detalle)
                    {
                        worksheet.Range[$"A{fila}"].Text = item.NombreCompletoCliente;
                        worksheet.Range[$"B{fila}"].Text = item.DireccionCliente;
                        worksheet.Range[$"C{fila}"].Text = item.NumeroContactoCliente;
                        worksheet.Range[$"D{fila}"].Text = item.NombreRuta;
                        // The credit id, overdue balance and days are written as numbers, so Excel
                        // can sort them numerically. FechaVencimiento is already a string and is
                        // written as is.
                        worksheet.Range[$"E{fila}"].Number = item.IdPrestamo;
                        worksheet.Range[$"F{fila}"].Number = item.SaldoPrestamo;
                        worksheet.Range[$"G{fila}"].Number = item.DiasDeMora;
                        worksheet.Range[$"H{fila}"].Text = item.FechaVencimiento;
                        fila++;
                    }

                    // Example: five credits in rows 4 to 8 give lastRowRegisters 8, Total in row
                    // 10 and F10 = SUM(F4:F8). The guard above keeps this value at 4 or more.
                    int lastRowRegisters = fila - 1;

                    // The compound assignment moves fila past one blank row before writing Total,
                    // and fila keeps that value for the formula and the alignment ranges.
                    worksheet.Range[$"A{fila += 1}"].Text = "Total";
                    worksheet.Range[$"F{fila}"].Formula = $"=SUM(F4:F{lastRowRegisters})";

                    // The header row is centred both ways before its colours are set further down.
                    worksheet.Range["A3:H3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:H3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin; // Bordes superior e inferior de cada registro, columnas A a H
                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;

                    // The same green fill and white font as the other header rows.
                    worksheet.Range["A3:H3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:H3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    // Address is the only left-aligned column. The other ranges run through the
                    // Total row like those of the clients report.
                    worksheet.Range[$"A4:A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // nombre
                    worksheet.Range[$"B4:B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft; // dirección
                    worksheet.Range[$"C4:C{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // telefono
                    worksheet.Range[$"D4:D{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // cartera
                    worksheet.Range[$"E4:E{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // ID crédito
                    worksheet.Range[$"F4:F{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // saldo vencido
                    worksheet.Range[$"G4:G{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // días mora
                    worksheet.Range[$"H4:H{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // fecha venc.

                    worksheet.Range["A1"].RowHeight = 47;
                    worksheet.Range["A2"].RowHeight = 15;
                    worksheet.Range["A3"].RowHeight = 18;

                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        workbook.SaveAs(ms);
                        ms.Position = 0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}", RxAlertType.Success);
            }
            else
            {
                // Shown when detalle is null or empty, and no file is written.
                await RxAlertHelper.ShowAlertAsync("Alerta!", "No se encontraron créditos vencidos.", RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Lays out a ready-made portfolio balance model passed by the caller as rows of labels and
    /// values. There is no date range and no list, and only a null model leads to the
    /// no-information alert.
    /// </summary>
    public async Task CrearReporteBalanceCarteraExcel(string nameFile, RptBalanceCarteraModel data, string nombreRutaFiltro)
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..", false);
            string pathFile = "";

            // Only the model itself is checked. Its fields are read directly below.
            if (data != null)
            {
                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    worksheet.IsGridLinesVisible = false;
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);

                    worksheet.Range["B1"].Text = "Balance de cartera";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    // The route block occupies rows 3 and 4, and each row is merged across A and B
                    // after its text and style are set.
                    worksheet.Range["A3"].Text = "CARTERA";
                    worksheet.Range["A4"].Text = string.IsNullOrWhiteSpace(nombreRutaFiltro) ? "Todas" : nombreRutaFiltro;
                    worksheet.Range["A3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range["A3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A4"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A4"].CellStyle.Font.Bold = true;
                    // Merging keeps the top-left cell's content, so the label and name written in
                    // A3 and A4 stay visible across both columns.
                    worksheet.Range["A3:B3"].Merge();
                    worksheet.Range["A4:B4"].Merge();

                    // Trace: sections start at rows 6, 12 and 16, with blank rows 11 and 15
                    // between them. The eight mora rows fill rows 17 to 24, which leaves fila at
                    // 25.
                    int fila = 6;

                    // CARTERA ACTIVA
                    CrearSeccionBalance(ref fila, worksheet, "CARTERA ACTIVA (foto a hoy)");
                    // Counts are written with plain ToString and balances with C2, all as text
                    // cells.
                    CrearFilaBalance(ref fila, worksheet, "Créditos activos", data.TotalCreditosActivos.ToString());
                    CrearFilaBalance(ref fila, worksheet, "Saldo total cartera", data.SaldoTotalCartera.ToString("C2"));
                    CrearFilaBalance(ref fila, worksheet, "Créditos al día", data.CreditosAlDia.ToString());
                    CrearFilaBalance(ref fila, worksheet, "Saldo al día", data.SaldoAlDia.ToString("C2"));

                    // CARTERA EN RIESGO
                    fila++;
                    CrearSeccionBalance(ref fila, worksheet, "CARTERA EN RIESGO");
                    CrearFilaBalance(ref fila, worksheet, "Saldo en riesgo", data.SaldoEnRiesgo.ToString("C2"));
                    // The value is printed as it is, with one decimal and a % sign appended,
                    // without multiplying by 100. So 12.34 becomes 12.3%, with the culture's
                    // decimal separator.
                    CrearFilaBalance(ref fila, worksheet, "Porcentaje en riesgo", data.PorcentajeEnRiesgo.ToString("0.0") + "%");

                    // DESCOMPOSICIÓN POR DÍAS DE MORA
                    fila++;
                    CrearSeccionBalance(ref fila, worksheet, "DESGLOSE POR RANGO DE MORA");
                    // Each mora bucket takes two rows, a count and then a balance. The buckets are
                    // not added up anywhere in the sheet.
                    CrearFilaBalance(ref fila, worksheet, "1 a 30 días · créditos", data.Creditos1a30.ToString());
                    CrearFilaBalance(ref fila, worksheet, "1 a 30 días · saldo", data.Saldo1a30.ToString("C2"));
                    CrearFilaBalance(ref fila, worksheet, "31 a 60 días · créditos", data.Creditos31a60.ToString());
                    CrearFilaBalance(ref fila, worksheet, "31 a 60 días · saldo", data.Saldo31a60.ToString("C2"));
                    CrearFilaBalance(ref fila, worksheet, "61 a 90 días · créditos", data.Creditos61a90.ToString());
                    CrearFilaBalance(ref fila, worksheet, "61 a 90 días · saldo", data.Saldo61a90.ToString("C2"));
                    CrearFilaBalance(ref fila, worksheet, "Más de 90 días · créditos", data.CreditosMas90.ToString());
                    CrearFilaBalance(ref fila, worksheet, "Más de 90 días · saldo", data.SaldoMas90.ToString("C2"));

                    // Anchos de columna
                    worksheet.Range["A1"].ColumnWidth = 22;
                    // A is wider than in the summary report because the bucket labels are longer.
                    // Autofit below still resizes both columns.
                    worksheet.Range["B1"].ColumnWidth = 20;

                    // Aplicar alto de columnas
                    worksheet.Range["A1"].RowHeight = 47;

                    // Autofit covers the merged header and the label column as well.
                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        workbook.SaveAs(ms);
                        ms.Position = 0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}", RxAlertType.Success);
            }
            else
            {
                // Shown only when the caller passes a null model.
                await RxAlertHelper.ShowAlertAsync("Alerta!", "No se encontró información de balance de cartera.", RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Uses the same layout as the overdue credits report, starting at row 4 with a route label in
    /// row 2, but the columns hold late instalment counts and amounts. Its Total sums only column
    /// G.
    /// </summary>
    public async Task CrearReporteCuotasAtrasadasExcel(string nameFile, List<RptCuotasAtrasadasDetalleModel> detalle, string nombreRutaFiltro)
    {
        try
        {
            DialogService.ShowLoading("Un momento por favor..", false);
            string pathFile = "";

            // A null or empty list shows the no-late-instalments alert instead of a file.
            if (detalle != null && detalle.Any())
            {
                using (ExcelEngine excelEngine = new())
                {
                    excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                    IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    worksheet.IsGridLinesVisible = false;
                    worksheet.Range["B1:E1"].Merge();
                    await InsertarLogoAsync(worksheet);

                    worksheet.Range["B1"].Text = "Cuotas atrasadas";
                    worksheet.Range["B1"].CellStyle.Font.Bold = true;
                    worksheet.Range["B1"].CellStyle.Font.RGBColor = Color.FromArgb(8, 127, 26);
                    worksheet.Range["B1"].CellStyle.Font.Size = 25;
                    worksheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range["A2"].Text = "CARTERA";
                    // The route name is a display label only, with Todas when it is blank.
                    worksheet.Range["B2"].Text = string.IsNullOrWhiteSpace(nombreRutaFiltro) ? "Todas" : nombreRutaFiltro;
                    worksheet.Range["A2"].CellStyle.Font.Bold = true;

                    int fila = 4;
                    worksheet.Range["A3"].Text = "CLIENTE";
                    worksheet.Range["B3"].Text = "DIRECCIÓN";
                    worksheet.Range["C3"].Text = "TELÉFONO";
                    worksheet.Range["D3"].Text = "CARTERA";
                    worksheet.Range["E3"].Text = "ID CRÉDITO";
                    worksheet.Range["F3"].Text = "CUOTAS ATRASADAS";
                    worksheet.Range["G3"].Text = "SALDO ATRASADO";
                    worksheet.Range["H3"].Text = "SALDO DEL CRÉDITO";

                    // One row per item, in the order the caller supplied.
                    foreach (var item in detalle)
                    {
                        worksheet.Range[$"A{fila}"].Text = item.NombreCompletoCliente;
                        worksheet.Range[$"B{fila}"].Text = item.DireccionCliente;
                        worksheet.Range[$"C{fila}"].Text = item.NumeroContactoCliente;
                        worksheet.Range[$"D{fila}"].Text = item.NombreRuta;
                        worksheet.Range[$"E{fila}"].Number = item.IdPrestamo;
                        // F is a count and H is the whole credit balance. Neither is totalled,
                        // only G, the overdue amount.
                        worksheet.Range[$"F{fila}"].Number = item.CuotasAtrasadas;
                        worksheet.Range[$"G{fila}"].Number = item.SaldoAtrasado;
                        worksheet.Range[$"H{fila}"].Number = item.SaldoPrestamo;
                        fila++;
                    }

                    // Example: a single credit in row 4 gives lastRowRegisters 4, Total in row 6
                    // and G6 = SUM(G4:G4).
                    int lastRowRegisters = fila - 1;

                    // Total goes in column A after one blank row, the same placement as the
                    // clients and overdue reports.
                    worksheet.Range[$"A{fila += 1}"].Text = "Total";
                    // The sum stops at the last data row, so the blank row and the Total cell
                    // itself stay out of the range.
                    worksheet.Range[$"G{fila}"].Formula = $"=SUM(G4:G{lastRowRegisters})";

                    worksheet.Range["A3:H3"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["A3:H3"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin; // Bordes superior e inferior de cada registro, columnas A a H
                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin;
                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
                    worksheet.Range[$"A4:H{lastRowRegisters}"].CellStyle.Borders[Syncfusion.XlsIO.ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;

                    // The header styling matches the overdue credits report column for column.
                    worksheet.Range["A3:H3"].CellStyle.Color = Color.FromArgb(8, 127, 26);
                    worksheet.Range["A3:H3"].CellStyle.Font.Color = ExcelKnownColors.White;
                    worksheet.Range[$"A4:A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // nombre
                    worksheet.Range[$"B4:B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft; // dirección
                    worksheet.Range[$"C4:C{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // telefono
                    worksheet.Range[$"D4:D{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // cartera
                    worksheet.Range[$"E4:E{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // ID crédito
                    worksheet.Range[$"F4:F{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter; // cuotas atras.
                    worksheet.Range[$"G4:G{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // atrasado
                    // The two money columns G and H are right-aligned through the Total row.
                    worksheet.Range[$"H4:H{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight; // saldo

                    worksheet.Range["A1"].RowHeight = 47;
                    worksheet.Range["A2"].RowHeight = 15;
                    worksheet.Range["A3"].RowHeight = 18;

                    worksheet.UsedRange.AutofitColumns();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        workbook.SaveAs(ms);
                        ms.Position = 0;
                        workbook.Close();
                        await PedirPermisoNotificacionesSiAplica();
                        pathFile = this.fileOperations.Save(nameFile,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
                    }
                }
                await RxAlertHelper.ShowAlertAsync("¡Confirmación!", $"{pathFile}", RxAlertType.Success);
            }
            else
            {
                // Shown when detalle is null or empty, and no file is created.
                await RxAlertHelper.ShowAlertAsync("Alerta!", "No se encontraron cuotas atrasadas.", RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync("Error", $"{ex.Message}", RxAlertType.Success);
        }
        finally
        {
            DialogService.HideLoading();
        }
    }

    // Helpers para llenar los reportes de resumen financiero y balance de cartera
    private static void CrearSeccionResumen(ref int fila, IWorksheet worksheet, string titulo)
    {
        // Writes a section bar: it merges A:B on the current row, puts the title in A with the
        // green fill, white bold text and centring, then advances the caller's fila through ref so
        // the next row follows directly.
        worksheet.Range[$"A{fila}:B{fila}"].Merge();
        worksheet.Range[$"A{fila}"].Text = titulo;
        worksheet.Range[$"A{fila}"].CellStyle.Font.Bold = true;
        worksheet.Range[$"A{fila}"].CellStyle.Color = Color.FromArgb(8, 127, 26);
        worksheet.Range[$"A{fila}"].CellStyle.Font.Color = ExcelKnownColors.White;
        worksheet.Range[$"A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
        // Because fila is passed by ref, the caller's counter moves here, and consecutive calls
        // stack rows without the caller tracking positions.
        fila++;
    }

    /// <summary>
    /// Writes a label in A and an already formatted value in B, right-aligned, then advances the
    /// caller's fila by one. The value is stored as text whatever it represents.
    /// </summary>
    private static void CrearFilaResumen(ref int fila, IWorksheet worksheet, string concepto, string valor)
    {
        worksheet.Range[$"A{fila}"].Text = concepto;
        worksheet.Range[$"B{fila}"].Text = valor;
        worksheet.Range[$"B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
        fila++;
    }

    /// <summary>
    /// Has the same layout and effect on fila as CrearSeccionResumen. Only the balance report calls
    /// it.
    /// </summary>
    private static void CrearSeccionBalance(ref int fila, IWorksheet worksheet, string titulo)
    {
        // The merge comes first, so the styles set on A apply to the visible merged cell.
        worksheet.Range[$"A{fila}:B{fila}"].Merge();
        worksheet.Range[$"A{fila}"].Text = titulo;
        worksheet.Range[$"A{fila}"].CellStyle.Font.Bold = true;
        worksheet.Range[$"A{fila}"].CellStyle.Color = Color.FromArgb(8, 127, 26);
        worksheet.Range[$"A{fila}"].CellStyle.Font.Color = ExcelKnownColors.White;
        worksheet.Range[$"A{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
        fila++;
    }

    /// <summary>
    /// Works like CrearFilaResumen: label in A, right-aligned text value in B, fila advanced by
    /// one. The balance report calls it.
    /// </summary>
    private static void CrearFilaBalance(ref int fila, IWorksheet worksheet, string concepto, string valor)
    {
        worksheet.Range[$"A{fila}"].Text = concepto;
        worksheet.Range[$"B{fila}"].Text = valor;
        worksheet.Range[$"B{fila}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
        // Incrementing through ref is what places the next label directly below this one.
        fila++;
    }
}
