/*
 * Builds an Excel template in memory, fills it from a DataSet through ExcelService.Export, saves
 * the result to the temp folder and prints each row, then round-trips a token through TokenHelper.
 * The Content sheet holds placeholders: {$h.X} reads column X of the table bound to h, and
 * {!row.X} reads column X of the current list row. The Config sheet holds the directives that make
 * those bindings and repeat the list row once per Lines row.
 */
using System.Data;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using TALVARIO.Util;

// A template with a Content sheet and a Config sheet, made in memory.
var template = new XSSFWorkbook();
var content = template.CreateSheet("Content");
content.CreateRow(0).CreateCell(0).SetCellValue("Orders of {$h.Customer}");
var line = content.CreateRow(1);
line.CreateCell(0).SetCellValue("{!row.Item}");
line.CreateCell(1).SetCellValue("{!row.Qty}");
var config = template.CreateSheet("Config");
// The directives bind h to the Header table and list to the Lines table, and #foreach repeats row
// 1 for each Lines row, so Pen and Ink each get their own line.
config.CreateRow(0).CreateCell(0).SetCellValue("#var h=Header");
config.CreateRow(1).CreateCell(0).SetCellValue("#var list=Lines");
config.CreateRow(2).CreateCell(0).SetCellValue("#foreach row in list");
var templateStream = new MemoryStream();
// MemoryStream.ToArray copies the whole buffer whatever the stream position, so the stream needs
// no rewind before the export reads it.
template.Write(templateStream);

var header = new DataTable("Header");
header.Columns.Add("Customer");
header.Rows.Add("Kim");
var lines = new DataTable("Lines");
lines.Columns.Add("Item");
lines.Columns.Add("Qty", typeof(int));
lines.Rows.Add("Pen", 3);
lines.Rows.Add("Ink", 5);
var data = new DataSet();
data.Tables.Add(header);
data.Tables.Add(lines);

IWorkbook report = ExcelService.Export(templateStream.ToArray(), data, "xlsx");
string path = Path.Combine(Path.GetTempPath(), "talvario-example.xlsx");
using (var file = File.Create(path)) report.Write(file);
ISheet sheet = report.GetSheetAt(0);
Console.WriteLine($"Saved {path}");
// GetRow gives null for a row that was never created, and the ?? [] then prints an empty line
// instead of throwing.
for (int r = 0; r <= sheet.LastRowNum; r++)
    Console.WriteLine(string.Join(" | ", sheet.GetRow(r)?.Cells.Select(c => c.ToString()) ?? []));

// Decode with the same secret gives back a tuple in the order user id, expiry and random text.
string token = TokenHelper.Encode(Guid.NewGuid(), DateTime.Now.AddHours(1), "abc", "my-secret");
var decoded = TokenHelper.Decode(token, "my-secret");
Console.WriteLine($"Token {token}");
Console.WriteLine($"Decoded user {decoded.Item1}, expires {decoded.Item2:yyyy-MM-dd HH:mm}, random {decoded.Item3}");
