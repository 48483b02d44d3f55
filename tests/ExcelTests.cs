/*
 * These tests run template export through both ExcelHandler and ExcelService, in xls and xlsx, and
 * also cover import to a DataSet, HTML output, list round trips, report column helpers and image
 * type detection. Template builds a Content sheet of placeholders, an :unlock suffix, a formula
 * and merged regions, plus a Config sheet of directives. Data supplies the matching Header and
 * Lines tables. AssertTemplateExport holds the shared assertions and receives either class through
 * the ExportCall delegate.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using TALVARIO.Util;
using Xunit;

namespace TALVARIO.Util.Tests;

public class MappedItem
{
    public string Name { get; set; }
    public int Qty { get; set; }
    public decimal Price { get; set; }
    public bool Active { get; set; }
    public DateTime When { get; set; }
    public int? Maybe { get; set; }
}

public class ExcelTests
{
    private delegate IWorkbook ExportCall(byte[] template, DataSet data, string type, bool allowEdit);

    /// <summary>
    /// Any type other than "xlsx" gets the older HSSF format.
    /// </summary>
    private static IWorkbook NewWorkbook(string type) => type == "xlsx" ? new XSSFWorkbook() : new HSSFWorkbook();

    private static byte[] Bytes(IWorkbook workbook)
    {
        var ms = new MemoryStream();
        // The true argument leaves the stream open, so ToArray can still copy it after Write.
        workbook.Write(ms, true);
        return ms.ToArray();
    }

    private static byte[] Picture(ImageFormat format)
    {
        // Saving a tiny bitmap gives real PNG or JPEG bytes for the picture tests.
        using var bitmap = new Bitmap(4, 3);
        var ms = new MemoryStream();
        bitmap.Save(ms, format);
        return ms.ToArray();
    }

    private static void Row(ISheet sheet, int index, params string[] values)
    {
        IRow row = sheet.CreateRow(index);
        // A null entry creates no cell, while "" creates an empty cell.
        for (int i = 0; i < values.Length; i++) if (values[i] != null) row.CreateCell(i).SetCellValue(values[i]);
    }

    private static byte[] Template(string type, bool withConfig = true)
    {
        IWorkbook book = NewWorkbook(type);
        ISheet content = book.CreateSheet("Content");
        // Row 0 holds a lone text placeholder, a lone decimal placeholder, two placeholders inside
        // text, the Logo picture bytes, an :unlock note, an empty cell and "Side", which is merged
        // down to G2.
        Row(content, 0, "{$h.Title}", "{$h.Total}", "Total {$h.Total} of {$h.Title}", "{$h.Logo}", "{$h.Title} note {$h.Note:unlock}", "", "Side");
        // Row 1 is the list row that repeats per Lines row. D2:E2 is merged and F2 gets a formula.
        Row(content, 1, "{!row.Item}", "{!row.Qty}", "#{!row.Item}-{!row.Qty:unlock}", null, "", "", "");
        content.GetRow(1).GetCell(5).SetCellFormula("B2*2");
        content.AddMergedRegion(new CellRangeAddress(1, 1, 3, 4));
        content.AddMergedRegion(new CellRangeAddress(0, 1, 6, 6));
        Row(content, 2, "Footer {$h.Note:unlock}");
        if (withConfig)
        {
            ISheet config = book.CreateSheet("Config");
            Row(config, 0, "#var h=Header");
            Row(config, 1, "#var list=Lines");
            Row(config, 2, "#foreach row in list");
            // Trace: the two Lines rows fill rows 1 and 2, padding to three rows adds row 3, and
            // the footer moves from row 2 to row 4.
            Row(config, 3, "#set fixLines=3");
        }
        return Bytes(book);
    }

    private static DataSet Data()
    {
        var header = new DataTable("Header");
        header.Columns.Add("Title");
        header.Columns.Add("Total", typeof(decimal));
        header.Columns.Add("Logo", typeof(byte[]));
        header.Columns.Add("Note");
        header.Rows.Add("Report", 12.5m, Picture(ImageFormat.Png), "n");
        var lines = new DataTable("Lines");
        lines.Columns.Add("Item");
        lines.Columns.Add("Qty", typeof(int));
        lines.Rows.Add("Pen", 3);
        lines.Rows.Add("Ink", 5);
        var ds = new DataSet();
        ds.Tables.Add(header);
        ds.Tables.Add(lines);
        return ds;
    }

    /// <summary>
    /// A missing row or cell reads as "".
    /// </summary>
    private static string Text(ISheet sheet, int row, int col) => sheet.GetRow(row)?.GetCell(col)?.ToString() ?? "";

    private static void AssertTemplateExport(ExportCall export, Func<DataSet, string, IWorkbook> exportFile, string type)
    {
        IWorkbook book = export(Template(type), Data(), type, false);

        // The Config sheet is gone from the result and Content is renamed Sheet1.
        Assert.Equal(1, book.NumberOfSheets);
        ISheet sheet = book.GetSheetAt(0);
        Assert.Equal("Sheet1", sheet.SheetName);
        Assert.Equal("Report", Text(sheet, 0, 0));
        Assert.Equal(CellType.Numeric, sheet.GetRow(0).GetCell(1).CellType);
        Assert.Equal(12.5, sheet.GetRow(0).GetCell(1).NumericCellValue);
        Assert.Equal("Total 12.5 of Report", Text(sheet, 0, 2));
        // The Logo cell text is cleared, and its bytes become the workbook's single picture.
        Assert.Equal("", Text(sheet, 0, 3));
        Assert.Single(book.GetAllPictures());
        Assert.Equal("Report note n", Text(sheet, 0, 4));
        // With allowEdit false the sheet is protected. Cells whose placeholder carries :unlock are
        // unlocked, and the others stay locked.
        Assert.True(sheet.Protect);
        Assert.False(sheet.GetRow(0).GetCell(4).CellStyle.IsLocked);
        Assert.True(sheet.GetRow(0).GetCell(0).CellStyle.IsLocked);
        Assert.False(sheet.GetRow(2).GetCell(2).CellStyle.IsLocked);

        Assert.Equal(("Pen", 3.0, "#Pen-3"), (Text(sheet, 1, 0), sheet.GetRow(1).GetCell(1).NumericCellValue, Text(sheet, 1, 2)));
        Assert.Equal(("Ink", "5", "#Ink-5"), (Text(sheet, 2, 0), Text(sheet, 2, 1), Text(sheet, 2, 2)));
        // The formula is copied per list row with its reference shifted, so B2*2 becomes B3*2.
        Assert.Equal(("B2*2", "B3*2"), (sheet.GetRow(1).GetCell(5).CellFormula, sheet.GetRow(2).GetCell(5).CellFormula));
        Assert.Equal("", Text(sheet, 3, 0)); // fixLines pads the list to three rows
        // D2:E2 is copied for each list and padding row, and G1:G2, which spans the list row,
        // grows to G1:G4.
        Assert.Equal(new[] { "D2:E2", "D3:E3", "D4:E4", "G1:G4" }, sheet.MergedRegions.Select(r => r.FormatAsString()).OrderBy(r => r));
        Assert.Equal("Footer n", Text(sheet, 4, 0));
        Assert.False(sheet.GetRow(4).GetCell(0).CellStyle.IsLocked);
        Assert.True(sheet.GetRow(2).GetCell(0).CellStyle.IsLocked);

        // A template without a Config sheet throws a plain Exception carrying this message.
        var error = Assert.Throws<Exception>(() => export(Template(type, withConfig: false), Data(), type, true));
        Assert.Equal("模板异常，请检查模板里是否有Config工作表！", error.Message);

        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + type);
        File.WriteAllBytes(path, Template(type));
        // ExprotExcel reads the template from a file path instead of bytes.
        Assert.Equal("Report", Text(exportFile(Data(), path).GetSheetAt(0), 0, 0));
        File.Delete(path);
    }

    [Theory]
    [InlineData("xls")]
    [InlineData("xlsx")]
    public void ExcelHandlerFillsTemplate(string type)
    {
        AssertTemplateExport((t, d, x, edit) => ExcelHandler.Export(t, d, x, edit), ExcelHandler.ExprotExcel, type);
    }

    [Theory]
    [InlineData("xls")]
    [InlineData("xlsx")]
    public void ExcelServiceFillsTemplate(string type)
    {
        AssertTemplateExport((t, d, x, edit) => ExcelService.Export(t, d, x, edit), ExcelService.ExprotExcel, type);
    }

    [Fact]
    public void CleanupMovesOnPastARowItCannotDelete()
    {
        // Both exporters must handle this template.
        foreach (ExportCall export in new ExportCall[] { (t, d, x, edit) => ExcelHandler.Export(t, d, x, edit), (t, d, x, edit) => ExcelService.Export(t, d, x, edit) })
        {
            IWorkbook book = NewWorkbook("xls");
            ISheet content = book.CreateSheet("Content");
            Row(content, 0, "{!note");
            Row(content, 1, "1");
            Row(content, 2, "2");
            content.SetArrayFormula("A2:A3*2", new CellRangeAddress(1, 2, 1, 1));
            book.CreateSheet("Config");

            // The array formula makes the shift that would delete row 0 fail.
            var run = Task.Run(() => export(Bytes(book), new DataSet(), "xls", true));
            // Wait returns false if the export is still running after 30 seconds, so a cleanup
            // that never stops fails the test instead of hanging it.
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            // The unclosed marker "{!note" stays in place because its row could not be removed.
            Assert.Equal("{!note", Text(run.Result.GetSheetAt(0), 0, 0));
        }
    }

    [Fact]
    public void ParseExcelToDataSetAddsTheListTable()
    {
        IWorkbook book = NewWorkbook("xlsx");
        ISheet sheet = book.CreateSheet("Data");
        Row(sheet, 0, "Name", "Qty", "Rate");
        Row(sheet, 1, "a");
        sheet.GetRow(1).CreateCell(1).SetCellValue(3);
        sheet.GetRow(1).CreateCell(2).SetCellValue(0.25);
        sheet.GetRow(1).GetCell(2).CellStyle = book.CreateCellStyle();
        // The 0% format changes only how 0.25 is shown, and the import still reads 0.25.
        sheet.GetRow(1).GetCell(2).CellStyle.DataFormat = book.CreateDataFormat().GetFormat("0%");
        Row(sheet, 2, "b");
        sheet.GetRow(2).CreateCell(1).SetCellValue(true);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        File.WriteAllBytes(path, Bytes(book));
        var given = new DataSet();
        given.Tables.Add(new DataTable("Given"));

        // The sheet is added as a table named List$ after the DataSet's existing tables. Every
        // value is read as text: 3 becomes "3", 0.25 becomes "0.25" and true becomes "True".
        DataSet ds = ExcelService.ParseExcelToDataSet(given, path);
        File.Delete(path);

        Assert.Equal(new[] { "Given", "List$" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
        DataTable list = ds.Tables["List$"];
        Assert.Equal(3, list.Columns.Count);
        Assert.Equal(("a", "3", "0.25"), (list.Rows[0][0], list.Rows[0][1], list.Rows[0][2]));
        Assert.Equal(("b", "True"), (list.Rows[1][0], list.Rows[1][1]));
    }

    [Fact]
    public void ExcelToHtmlWritesTheCells()
    {
        IWorkbook book = NewWorkbook("xlsx");
        Row(book.CreateSheet("S"), 0, "Hello", "World");
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");

        // ExcelToHtml reads the workbook from the stream and writes the HTML to the given path.
        ExcelService.ExcelToHtml(new MemoryStream(Bytes(book)), path);

        string html = File.ReadAllText(path);
        File.Delete(path);
        Assert.Contains("<table", html);
        Assert.Contains("Hello", html);
        Assert.Contains("World", html);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ListRoundTripsThroughExcel(bool xlsx)
    {
        var items = new List<MappedItem>
        {
            new MappedItem { Name = "a", Qty = 2, Price = 1.5m, Active = true, When = new DateTime(2024, 3, 5, 6, 7, 8), Maybe = 4 },
            new MappedItem { Name = "b", Qty = 0, Price = 0, Active = false, When = new DateTime(2023, 1, 1), Maybe = null },
        };

        // The stream comes back positioned at its start, ready for reading.
        MemoryStream ms = ExcelService.ParseListToExcel(items, "Items", xlsx: xlsx);
        // The xls case uses the sheet-index overload, and the xlsx case reads by sheet name.
        var back = xlsx ? ExcelService.ParseExcelToList<MappedItem>(ms, "Items") : ExcelService.ParseExcelToList<MappedItem>(ms);

        // The round trip must keep decimals, booleans, date and time, a zero Qty and a null Maybe,
        // which comes back from a blank cell.
        Assert.Equal(items.Select(i => (i.Name, i.Qty, i.Price, i.Active, i.When, i.Maybe)),
            back.Select(i => (i.Name, i.Qty, i.Price, i.Active, i.When, i.Maybe)));
    }

    [Fact]
    public void ReportColumnsAndTexts()
    {
        var dt = new DataTable();
        dt.Columns.Add("Amount");
        dt.Rows.Add("1234.50");
        dt.Rows.Add("1");

        // The helpers fill an incrementing row id in every row. Shop is set in every row. Maker,
        // Checker and the print date are set in the first row only.
        ExcelHandler.AddColumnRowID(dt);
        ExcelHandler.AddColumnInformation(dt, "Shop", "S1");
        ExcelHandler.AddInformation(dt, "Maker", "M");
        ExcelService.AddInformation(dt, "Checker", "C");
        ExcelHandler.AddColunmnPrintDate(dt);
        // Both rows get the uppercase form of the first row's Amount, so row two shows 1234.50's
        // form rather than that of 1.
        ExcelHandler.AddColumnUpperAmount(dt, "Amount");

        string today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal(new object[] { "1234.50", "1", "S1", "M", "C", today, "壹仟贰佰叁拾肆圆伍角整" }, dt.Rows[0].ItemArray);
        Assert.Equal(new object[] { "1", "2", "S1", DBNull.Value, DBNull.Value, DBNull.Value, "壹仟贰佰叁拾肆圆伍角整" }, dt.Rows[1].ItemArray);
        var printed = new DataTable();
        printed.Rows.Add();
        // On a table with no columns, AddColunmnPrintDate adds a Today column holding the current
        // date.
        Assert.Equal(today, ExcelService.AddColunmnPrintDate(printed).Rows[0]["Today"]);

        foreach (Func<string, string> upper in new Func<string, string>[] { ExcelHandler.MoneyToUpper, ExcelService.MoneyToUpper })
        {
            // Both classes must agree, including for negative and zero amounts.
            Assert.Equal("壹仟贰佰叁拾肆圆伍角整", upper("1234.50"));
            Assert.Equal("负伍圆整", upper("-5"));
            Assert.Equal("零圆整", upper("0"));
        }
        foreach (Func<string, int, string> strip in new Func<string, int, string>[] { ExcelHandler.ReplaceHtmlTag, ExcelService.ReplaceHtmlTag })
        {
            // Closing </p> and <br /> become line breaks, and other tags and &nbsp; are dropped. A
            // positive second argument cuts the result to that many characters, so 3 gives "a b".
            Assert.Equal("a b\nc\nd", strip("<p>a b</p>c<br />d&nbsp;", 0));
            Assert.Equal("a b", strip("<p>a b</p>c", 3));
        }
    }

    [Fact]
    public void GetImageFormatTellsPngJpegAndNoPicture()
    {
        byte[] png = Picture(ImageFormat.Png), jpeg = Picture(ImageFormat.Jpeg), junk = { 1, 2, 3, 4 };
        // The two classes report bytes that are no picture differently: ExcelHandler gives the
        // enum's zero value and ExcelService gives PictureType.None.
        Assert.Equal((PictureType.PNG, PictureType.JPEG, (PictureType)0),
            (ExcelHandler.GetImageFormat(png), ExcelHandler.GetImageFormat(jpeg), ExcelHandler.GetImageFormat(junk)));
        Assert.Equal((PictureType.PNG, PictureType.JPEG, PictureType.None),
            (ExcelService.GetImageFormat(png), ExcelService.GetImageFormat(jpeg), ExcelService.GetImageFormat(junk)));
    }
}
