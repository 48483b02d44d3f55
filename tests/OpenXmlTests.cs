/*
 * Tests ExcelUtil's Open XML spreadsheet helpers. Column and cell references are converted both
 * ways, merge ranges are built, and merges are added to and cleared from a worksheet. Table and
 * alternating-row styles are applied to a worksheet part held in an in-memory document. NewRow
 * builds string cells whose references come from ExcelUtil itself, so the merge and style tests
 * depend on those reference helpers.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TALVARIO.Util;
using Xunit;

namespace TALVARIO.Util.Tests;

public class OpenXmlTests
{
    /// <summary>
    /// The row index is 1-based while GetCellReference takes a 0-based row, hence index - 1; row 1,
    /// column 0 becomes "A1".
    /// </summary>
    private static Row NewRow(uint index, params string[] values) =>
        new Row(values.Select((v, i) => new Cell { CellReference = ExcelUtil.GetCellReference(i, (int)index - 1), DataType = CellValues.String, CellValue = new CellValue(v) })) { RowIndex = index };

    [Fact]
    public void ColumnNamesAndReferences()
    {
        // Column indexes are 0-based, so 25 is "Z" and 27 wraps to "AB"; the lower-case "a" shows
        // GetColumnIndex ignores case.
        Assert.Equal(("A", "Z", "AB"), (ExcelUtil.GetColumnName(0), ExcelUtil.GetColumnName(25), ExcelUtil.GetColumnName(27)));
        Assert.Equal((0, 25, 27), (ExcelUtil.GetColumnIndex("a"), ExcelUtil.GetColumnIndex("Z"), ExcelUtil.GetColumnIndex("AB")));
        Assert.Equal("C5", ExcelUtil.GetCellReference(2, 4));
        // Numeric arguments are 0-based column and row, so (0, 0) to (2, 1) covers A1 through C2;
        // the next overload takes letters and 1-based rows.
        Assert.Equal("A1:C2", ExcelUtil.CreateMergeCell(0, 0, 2, 1).Reference.Value);
        Assert.Equal("B2:D4", ExcelUtil.CreateMergeCell("B", 2, "D", 4).Reference.Value);
    }

    [Fact]
    public void MergesGoAfterSheetDataAndCanBeCleared()
    {
        var values = new[] { "a", "a", "a", "b", "c", "c" };
        // SheetProtection, AutoFilter and PageMargins are added so the test can check where
        // MergeCells lands among them: the spreadsheet schema puts mergeCells after autoFilter and
        // before pageMargins.
        var worksheet = new Worksheet(new SheetData(values.Select((v, i) => NewRow((uint)i + 1, v))), new SheetProtection(), new AutoFilter(), new PageMargins());

        // A list holding only null creates no MergeCells element at all.
        ExcelUtil.AddMergeCells(worksheet, new string[] { null });
        Assert.Null(worksheet.GetFirstChild<MergeCells>());
        // Column A reads a, a, a, b, c, c: the run of three becomes A1:A3, the lone b is not
        // merged, and the pair of c cells becomes A5:A6.
        Assert.Equal(new[] { "A1:A3", "A5:A6" }, ExcelUtil.MergeSameContentCells(worksheet, 0, 0, 9));
        ExcelUtil.AddMergeCell(worksheet, "B1:C1");
        ExcelUtil.AddMergeCells(worksheet, new[] { "D1:E1", null });

        Assert.IsType<MergeCells>(worksheet.GetFirstChild<AutoFilter>().NextSibling());
        // The Count attribute is expected to match the four merges, with the null entry skipped.
        Assert.Equal(4u, worksheet.GetFirstChild<MergeCells>().Count.Value);
        Assert.Equal(new[] { "A1:A3", "A5:A6", "B1:C1", "D1:E1" }, ExcelUtil.GetMergeCellReferences(worksheet));

        ExcelUtil.ClearMergeCells(worksheet);
        Assert.Empty(ExcelUtil.GetMergeCellReferences(worksheet));
        // After clearing, a new merge must again be placed right after AutoFilter.
        ExcelUtil.AddMergeCell(worksheet, "A1:B1");
        Assert.IsType<MergeCells>(worksheet.GetFirstChild<AutoFilter>().NextSibling());
    }

    [Fact]
    public void StylesCarryFillFontAndBorderAndAreReused()
    {
        using var document = SpreadsheetDocument.Create(new MemoryStream(), SpreadsheetDocumentType.Workbook);
        WorkbookPart workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        WorksheetPart part = workbookPart.AddNewPart<WorksheetPart>();
        // Row 4 holds one empty C4 cell, so the styling has a short, valueless last row to fill
        // in.
        part.Worksheet = new Worksheet(new SheetData(NewRow(1, "h1", "h2"), NewRow(2, "a", "b"), NewRow(3, "c", "d"), new Row(new Cell { CellReference = "C4" }) { RowIndex = 4 }));
        Stylesheet styles() => workbookPart.WorkbookStylesPart.Stylesheet;
        CellFormat format(Cell cell) => (CellFormat)styles().CellFormats.ElementAt((int)cell.StyleIndex.Value);
        Cell cellAt(uint row, int col) => part.Worksheet.GetFirstChild<SheetData>().Elements<Row>().First(r => r.RowIndex == row).Elements<Cell>().ElementAt(col);

        part.StyleTable(rowCount: 4);

        // After styling, the header row has 16 cells and the last row has 11, A4 through K4, while
        // the row count stays at 4.
        Assert.Equal(16, part.Worksheet.GetFirstChild<SheetData>().Elements<Row>().First().Elements<Cell>().Count());
        Assert.Equal(4, part.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Count());
        Assert.Equal(Enumerable.Range(0, 11).Select(i => ExcelUtil.GetCellReference(i, 3)), part.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Last().Elements<Cell>().Select(c => c.CellReference.Value));
        CellFormat header = format(cellAt(1, 15));
        var font = (Font)styles().Fonts.ElementAt((int)header.FontId.Value);
        Assert.NotNull(font.Bold);
        Assert.Equal("FFFFFF", font.Color.Rgb.Value);
        Assert.Equal("0070C0", ((Fill)styles().Fills.ElementAt((int)header.FillId.Value)).PatternFill.ForegroundColor.Rgb.Value);
        Assert.Equal(0u, header.BorderId.Value);
        var border = (Border)styles().Borders.ElementAt((int)format(cellAt(2, 0)).BorderId.Value);
        Assert.Equal(BorderStyleValues.Thin, border.LeftBorder.Style.Value);

        // Applying the style twice must not add cell formats, so matching formats are reused; the
        // Count attribute has to agree with the number of elements.
        part.StyleAlternatingRows();
        int formats = styles().CellFormats.Count();
        part.StyleAlternatingRows();
        Assert.Equal(formats, styles().CellFormats.Count());
        Assert.Equal(formats, (int)styles().CellFormats.Count.Value);
        Assert.Equal("FFFFFF", ((Fill)styles().Fills.ElementAt((int)format(cellAt(2, 0)).FillId.Value)).PatternFill.ForegroundColor.Rgb.Value);
        // Row 2 gets fill FFFFFF and row 3 gets C6E0B4, so the fill alternates by row.
        Assert.Equal("C6E0B4", ((Fill)styles().Fills.ElementAt((int)format(cellAt(3, 1)).FillId.Value)).PatternFill.ForegroundColor.Rgb.Value);
    }
}
