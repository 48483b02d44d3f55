// Stand-in for the Npoi.Mapper package, which is not served here. It holds only the members that
// TALVARIO.Util calls: a header row of property names, one row per object, mapped back by name.
using System.Reflection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Npoi.Mapper;

/// <summary>
/// One mapped row of a sheet.
/// </summary>
public class RowInfo<T>
{
    public T Value { get; set; }
}

public class Mapper
{
    private readonly IWorkbook workbook;

    public Mapper()
    {
    }

    public Mapper(Stream stream)
    {
        workbook = WorkbookFactory.Create(stream);
    }

    /// <summary>
    /// Writes a header row of T's public property names and one row per object. The stream is left
    /// open and positioned at its start, so it can be read again.
    /// </summary>
    public void Save<T>(Stream stream, IEnumerable<T> objects, string sheetName, bool overwrite = true, bool xlsx = true)
    {
        IWorkbook book = xlsx ? new XSSFWorkbook() : new HSSFWorkbook();
        ISheet sheet = book.CreateSheet(sheetName);
        PropertyInfo[] props = typeof(T).GetProperties();
        ICellStyle dateStyle = book.CreateCellStyle();
        dateStyle.DataFormat = book.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");

        IRow header = sheet.CreateRow(0);
        for (int i = 0; i < props.Length; i++)
            header.CreateCell(i).SetCellValue(props[i].Name);

        int rowIndex = 1;
        foreach (T obj in objects)
        {
            IRow row = sheet.CreateRow(rowIndex++);
            for (int i = 0; i < props.Length; i++)
            {
                object value = props[i].GetValue(obj);
                if (value == null) continue;
                ICell cell = row.CreateCell(i);
                switch (value)
                {
                    case bool b: cell.SetCellValue(b); break;
                    case DateTime d: cell.SetCellValue(d); cell.CellStyle = dateStyle; break;
                    case string s: cell.SetCellValue(s); break;
                    case IConvertible c when value.GetType().IsPrimitive || value is decimal:
                        cell.SetCellValue(c.ToDouble(null)); break;
                    default: cell.SetCellValue(value.ToString()); break;
                }
            }
        }

        book.Write(stream, true);
        if (stream.CanSeek) stream.Position = 0;
    }

    public IEnumerable<RowInfo<T>> Take<T>(string sheetName, int maxErrorRows = 10) where T : class
    {
        return Take<T>(workbook.GetSheet(sheetName), maxErrorRows);
    }

    public IEnumerable<RowInfo<T>> Take<T>(int sheetIndex = 0, int maxErrorRows = 10) where T : class
    {
        return Take<T>(workbook.GetSheetAt(sheetIndex), maxErrorRows);
    }

    /// <summary>
    /// The first row is the header. Each further row becomes a new T whose properties are set by
    /// header name. Reading stops once more than maxErrorRows rows held a value that did not convert.
    /// </summary>
    private static IEnumerable<RowInfo<T>> Take<T>(ISheet sheet, int maxErrorRows) where T : class
    {
        var result = new List<RowInfo<T>>();
        IRow header = sheet?.GetRow(sheet.FirstRowNum);
        if (header == null) return result;

        var columns = new Dictionary<int, PropertyInfo>();
        foreach (ICell cell in header)
        {
            PropertyInfo prop = typeof(T).GetProperty(cell.ToString().Trim());
            if (prop != null && prop.CanWrite) columns[cell.ColumnIndex] = prop;
        }

        int errorRows = 0;
        for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
        {
            IRow row = sheet.GetRow(r);
            if (row == null) continue;
            T obj = Activator.CreateInstance<T>();
            bool failed = false;
            foreach (var column in columns)
            {
                ICell cell = row.GetCell(column.Key);
                if (cell == null || cell.CellType == CellType.Blank) continue;
                try
                {
                    column.Value.SetValue(obj, Convert(cell, column.Value.PropertyType));
                }
                catch (Exception)
                {
                    failed = true;
                }
            }
            if (failed && ++errorRows > maxErrorRows) break;
            result.Add(new RowInfo<T> { Value = obj });
        }
        return result;
    }

    private static object Convert(ICell cell, Type type)
    {
        Type target = Nullable.GetUnderlyingType(type) ?? type;
        CellType cellType = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
        if (target == typeof(string)) return cell.ToString();
        if (target == typeof(DateTime))
            return cellType == CellType.Numeric ? cell.DateCellValue.Value : DateTime.Parse(cell.StringCellValue);
        object value = cellType switch
        {
            CellType.Numeric => cell.NumericCellValue,
            CellType.Boolean => cell.BooleanCellValue,
            _ => cell.StringCellValue
        };
        return System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }
}
