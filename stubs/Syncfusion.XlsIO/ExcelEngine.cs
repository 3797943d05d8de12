// Stand-in for Syncfusion.XlsIO.ExcelEngine (not served here): makes ClosedXML workbooks.
namespace Syncfusion.XlsIO;

public class ExcelEngine : IDisposable
{
    public ExcelApplication Excel { get; } = new();

    /// <summary>Closes every workbook the engine made that is still open.</summary>
    public void Dispose() => Excel.Workbooks.CloseAll();
}

public class ExcelApplication
{
    public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;

    public WorkbookCollection Workbooks { get; } = new();
}

public class WorkbookCollection
{
    private readonly List<Workbook> open = new();

    /// <summary>A new workbook with the given number of empty sheets, named Sheet1, Sheet2, …</summary>
    public IWorkbook Create(int worksheetCount)
    {
        var workbook = new Workbook(worksheetCount);
        open.Add(workbook);
        return workbook;
    }

    internal void CloseAll()
    {
        foreach (var workbook in open)
            workbook.Close();
        open.Clear();
    }
}

/// <summary>Only xlsx is written.</summary>
public enum ExcelVersion
{
    Xlsx,
}
