// Stand-in for Syncfusion.XlsIO.IWorkbook (not served here): a ClosedXML workbook saved as .xlsx.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO;

public interface IWorkbook
{
    WorksheetCollection Worksheets { get; }

    /// <summary>Writes the workbook as .xlsx into the stream, formulas with their computed values.</summary>
    void SaveAs(Stream stream);

    void Close();
}

internal sealed class Workbook : IWorkbook
{
    private readonly XLWorkbook workbook = new();

    internal Workbook(int worksheetCount)
    {
        for (int i = 1; i <= worksheetCount; i++)
            workbook.Worksheets.Add($"Sheet{i}");
        Worksheets = new WorksheetCollection(workbook.Worksheets.Select(ws => (IWorksheet)new Worksheet(ws)).ToList());
    }

    public WorksheetCollection Worksheets { get; }

    public void SaveAs(Stream stream)
    {
        workbook.SaveAs(stream, new SaveOptions { EvaluateFormulasBeforeSaving = true });
    }

    public void Close() => workbook.Dispose();
}

public class WorksheetCollection
{
    private readonly List<IWorksheet> worksheets;

    internal WorksheetCollection(List<IWorksheet> worksheets) => this.worksheets = worksheets;

    public IWorksheet this[int index] => worksheets[index];
}
