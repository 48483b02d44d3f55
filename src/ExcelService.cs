/*
 * Fills an Excel template with DataSet contents and also holds smaller conversion helpers. Execute
 * needs Content and Config sheets. Config cells carry #var, #foreach and #set directives that bind
 * names to DataSet tables. Content cells carry {$name.column} placeholders, filled from a table's
 * first row, and {!item.column} placeholders, which mark template rows that insertRow copies once
 * per data row while CheckAndMerged stretches merged regions. Afterwards the template rows are
 * deleted, Config is removed, the sheet may be protected and :unlock cells get unlocked styles.
 * Other methods turn sheets into DataTables, HTML or typed lists, strip HTML tags and spell
 * amounts in Chinese uppercase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NPOI.HSSF.Util;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using System.Drawing;
using System.Text.RegularExpressions;
using NPOI.SS.Formula;
using NPOI.XSSF.UserModel;
using Npoi.Mapper;
using System.Web;

namespace TALVARIO.Util
{
    /// <summary>
    /// 打印输出操作类（Excel模板批量导出服务）
    /// </summary>
    public class ExcelService
    {

        public delegate void CreatePaperHandler(string paperName);
        /// <summary>
        /// Password given to ProtectSheet when Execute is called with allowEditExcel false. Cells
        /// registered through :unlock stay editable under that protection because they get styles
        /// with IsLocked false.
        /// </summary>
        private static string protectString = "SHEET_PROTECT_PASSWORD";

        /// <summary>
        /// 导出Excel
        /// </summary>
        /// <param name="templateFileByte">通过文件管理中，从文件库里面加载出来的文件。</param>
        /// <param name="ds">包括预定义表(#var=Tablename)，entireTable表的内容。</param>
        /// <param name="excelType">导出Excel类型</param>
        /// <param name="isOpen">是否打开Excel</param>
        /// <returns></returns>
        public static IWorkbook Export(byte[] templateFileByte, DataSet ds, string excelType = "xls", bool allowEditExcel = true, bool isOpen = true, String path = "")
        {
            // The byte array is wrapped without copying, and the stream goes to Execute, which
            // closes it once the workbook is built.
            MemoryStream memStream = new MemoryStream(templateFileByte);
            return Execute(memStream, ds, excelType, allowEditExcel, isOpen, path);
        }

        /// <summary>
        /// 导出Excel
        /// </summary>
        /// <param name="file">通过文件管理中，从文件库里面加载出来的文件。</param>
        /// <param name="dsResult">包括预定义表(#var=Tablename)，entireTable表的内容。</param>
        /// <param name="excelType">导出Excel类型</param>
        /// <param name="isOpen">是否打开Excel</param>
        /// <returns></returns>
        public static IWorkbook Execute(Stream file, DataSet dsResult, string excelType = "xls", bool allowEditExcel = true, bool isOpen = true, String path = "")
        {
            // Steps run in a fixed order: read the Config directives, bind tables to names, scan
            // Content for placeholders, insert data rows bottom-up, delete leftover template rows,
            // protect, rename Content to Sheet1, drop Config and apply unlock styles. Each step
            // reads maps filled by the steps before it, so reordering them breaks the lookups.
            IWorkbook workbook = null;
            ISheet sheet = null;
            ISheet sheetConfig = null;
            // Only "xlsx", in any letter case, selects XSSFWorkbook. Every other value, including
            // "xls" and an empty string, goes to HSSFWorkbook, and a null excelType throws at
            // ToLower.
            if (excelType.ToLower() == "xlsx")
            {
                workbook = new XSSFWorkbook(file);
            }
            else
            {
                workbook = new HSSFWorkbook(file);
            }
            // Both sheets are looked up by name and both are required. Config holds only
            // directives and is deleted before the workbook is returned.
            sheet = workbook.GetSheet("Content");
            sheetConfig = workbook.GetSheet("Config");
            if (sheet == null) throw new Exception("模板异常，请检查模板里是否有Content工作表！");
            if (sheetConfig == null) throw new Exception("模板异常，请检查模板里是否有Config工作表！");
            System.Collections.Hashtable _initialVariable = new System.Collections.Hashtable(); //放置需要预先定义的变量，如各种数据对象 如entireTable
            System.Collections.Hashtable _append = new System.Collections.Hashtable();//放置需要额外定义的数量如Today计算
            System.Collections.Hashtable _appendAndAlias = new System.Collections.Hashtable();//放置额外定义的变量要条件相对应
            System.Collections.Hashtable _varname_tablename = new System.Collections.Hashtable();  //放置foreach对应的表的关系  如 item
            System.Collections.Hashtable _foreachname_tableData = new System.Collections.Hashtable();  //放置foreach对应的表数据实体
            // Content row indexes that hold a {! placeholder, with one entry per template row.
            System.Collections.ArrayList _tablerow = new System.Collections.ArrayList();
            // Maps a #foreach variable name to the #var name it iterates, for example item to
            // order.
            System.Collections.Hashtable _rowtable = new System.Collections.Hashtable();
            // Maps a template row index to the DataTable whose rows insertRow copies under that
            // row.
            System.Collections.Hashtable _rowindex_tableData = new System.Collections.Hashtable();  //放置数据行号对应的表数据实体

            // Keys are "row,column,guid" and values are the cell's style at registration time. The
            // Guid keeps keys distinct, so the same cell can be registered twice without
            // Hashtable.Add throwing.
            System.Collections.Hashtable _unlockCell = new System.Collections.Hashtable();

            #region 整理模板变量DataTable

            // Every DataSet table becomes reachable by its TableName, which is the name #var
            // directives refer to. A null or empty DataSet leaves this map empty, and any #var
            // then throws.
            if (dsResult != null && dsResult.Tables.Count > 0)
            {
                for (int i = 0; i < dsResult.Tables.Count; i++)
                {
                    _initialVariable.Add(dsResult.Tables[i].TableName, dsResult.Tables[i]);
                }
            }
            // Config directives run top to bottom. A #foreach can only refer to a #var on an
            // earlier row, because the variable must already be in _varname_tablename.
            for (int i = 0; i <= sheetConfig.LastRowNum; i++)
            {
                if (sheetConfig.GetRow(i) != null)
                {
                    for (int j = 0; j < sheetConfig.GetRow(i).LastCellNum; j++)
                    {
                        ICell cell = sheetConfig.GetRow(i).GetCell(j);
                        if (cell != null && cell.CellType == CellType.String)
                        {
                            // Directives are text, so cells of other types are passed over. After
                            // one directive on a row, break skips the rest of that row.
                            if (cell.StringCellValue.IndexOf("#var") != -1)
                            {
                                // Example: "#var order = Orders" gives varname "order" and
                                // vartablename "Orders". The text must contain "=", otherwise
                                // IndexOf returns -1 and Substring throws. The table name must
                                // match a DataSet table's TableName or the export stops with an
                                // exception.
                                string vartemp = cell.StringCellValue.Replace("#var", "").Trim();
                                string varname = vartemp.Substring(0, vartemp.IndexOf("=")).Trim();
                                string vartablename = vartemp.Substring(vartemp.IndexOf("=") + 1).Trim();
                                if (_initialVariable.ContainsKey(vartablename))
                                {
                                    // A duplicate #var name throws from Hashtable.Add.
                                    _varname_tablename.Add(varname, vartablename);
                                    break;
                                }
                                else throw new Exception("#var指令定义的表变量在数据源中不存在!");
                            }
                            else if (cell.StringCellValue.IndexOf("#foreach") != -1)
                            {
                                // Example: "#foreach item in order" gives foreachname "item" and
                                // tablename "order". The right side names a #var variable, not a
                                // DataSet table. " in " needs its surrounding spaces; without them
                                // Substring receives -1 and throws.
                                string foreachtemp = cell.StringCellValue.Replace("#foreach", "").Trim();
                                string foreachname = foreachtemp.Substring(0, foreachtemp.IndexOf(" in ")).Trim();
                                string tablename = foreachtemp.Substring(foreachtemp.IndexOf(" in ") + 4).Trim();
                                if (_varname_tablename.ContainsKey(tablename))
                                {
                                    _rowtable.Add(foreachname, tablename);
                                    break;
                                }
                                else throw new Exception("#foreach遍历的表对象未定义!");
                            }
                            else if (cell.StringCellValue.IndexOf("#set") != -1)
                            {
                                // Example: "#set fixLines=10". Execute reads the keys fixLines and
                                // lastAppendRows from these entries. A key that is already set
                                // keeps its first value, and the duplicate cell does not reach
                                // break, so scanning continues along that row.
                                string settemp = cell.StringCellValue.Replace("#set", "").Trim();
                                string varkey = settemp.Substring(0, settemp.IndexOf("=")).Trim();
                                string varvalue = settemp.Substring(settemp.IndexOf("=") + 1).Trim();
                                if (!_append.ContainsKey(varkey))
                                {
                                    _append.Add(varkey, varvalue);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Binds data to names. Each table named by a #var contributes its first row as aliases
            // keyed "var.column", which {$ placeholders read. Each #foreach bound to that #var
            // receives the whole table for its {! rows. A table with no rows gives no aliases but
            // can still feed a #foreach.
            if (_appendAndAlias.Count == 0 && _foreachname_tableData.Count == 0)
            {
                foreach (DictionaryEntry variables in _initialVariable)
                {
                    foreach (DictionaryEntry tablename in _varname_tablename)
                    {
                        try
                        {
                            if (tablename.Value.ToString() == variables.Key.ToString())
                            {
                                DataTable TemplateData = (variables.Value as DataTable);
                                if (TemplateData != null && TemplateData.Rows.Count > 0)
                                {
                                    //如果存的有值,就把数据填充_appendAndAlias字段
                                    for (int i = 0; i < TemplateData.Columns.Count; i++)
                                    {
                                        // Example: "#var order=Orders", with columns No and
                                        // Amount, gives keys "order.No" and "order.Amount" holding
                                        // the values of Rows[0]. Later rows are not used here.
                                        _appendAndAlias.Add(tablename.Key?.ToString() + "." + TemplateData.Columns[i].ColumnName, TemplateData.Rows[0][i]);
                                    }
                                }
                                // The break stops at the first #var met for this table in
                                // Hashtable order. If two #var names point to the same table, only
                                // one of them gets aliases. Exceptions here, such as a duplicate
                                // alias key, are swallowed by the empty catch.
                                break;
                            }
                        }
                        catch { }
                    }
                    foreach (DictionaryEntry rowtablename in _rowtable)
                    {
                        try
                        {
                            // GetKeyFromValue returns the first #var name bound to this table, or
                            // "" when there is none. A #foreach therefore matches only when its
                            // #var is that returned name.
                            if (rowtablename.Value.ToString() == GetKeyFromValue(_varname_tablename, variables.Key).ToString())
                            {
                                _foreachname_tableData.Add(rowtablename.Key, (variables.Value as DataTable));
                            }
                        }
                        catch { }
                    }
                }
            }

            #endregion

            #region 整理模板Row数据

            // Scans Content top to bottom. String cells containing {$ are filled in place, and
            // cells containing {! register their row as a template row for the insertion step.
            for (int i = 0; i <= sheet.LastRowNum; i++)
            {
                if (sheet.GetRow(i) != null)
                {
                    for (int j = 0; j < sheet.GetRow(i).LastCellNum; j++)
                    {
                        ICell cell = sheet.GetRow(i).GetCell(j);
                        if (cell != null)
                        {
                            // Sets the lock flag on the style object the cell points at, so other
                            // cells sharing that style see the change too. Locking only takes
                            // effect if the sheet is protected later.
                            cell.CellStyle.IsLocked = true;
                            // Only string cells are inspected. Numbers, formulas and blanks leave
                            // cellstring empty and skip both placeholder checks.
                            string cellstring = string.Empty;
                            switch (cell.CellType)
                            {
                                case CellType.String:
                                    cellstring = cell.StringCellValue;
                                    break;
                                default:
                                    break;
                            }
                            if (cellstring.IndexOf("{$") != -1)
                            {
                                //1.简单替换标签如 属性等
                                Regex reg = new Regex(@"(?<=\{\$)[^}]+?(?=\})");
                                MatchCollection matches = reg.Matches(cellstring);
                                if (matches.Count > 0)
                                {
                                    string _aliasName = matches[0].Groups[0].Value;
                                    // A cell that is exactly one placeholder, such as
                                    // "{$order.Amount}", keeps the value's type, so a decimal 12.5
                                    // becomes the number 12.5. Any other text goes through string
                                    // replacement below and ends as a string cell.
                                    if (matches.Count == 1 && cellstring == "{$" + _aliasName + "}")
                                    {
                                        try
                                        {
                                            // The Hashtable indexer gives null for an unknown
                                            // alias. A misspelt name therefore clears the cell,
                                            // just as a DBNull value does.
                                            object val = _appendAndAlias[_aliasName];
                                            if (val != null && val != System.DBNull.Value)
                                            {
                                                if (val is String)
                                                {
                                                    cell.SetCellValue(val.ToString());
                                                }
                                                else if (val is decimal || val is int || val is Int64 || val is double)
                                                {
                                                    // The listed numeric types are stored as doubles.
                                                    // Other types, such as float or short, fall through
                                                    // to the final else and are written as text.
                                                    cell.SetCellValue(Convert.ToDouble(val));
                                                }
                                                else if (val is Boolean)
                                                {
                                                    cell.SetCellValue(Convert.ToBoolean(val));
                                                }
                                                else if (val is byte[])//byte[]
                                                {
                                                    // A byte[] that decodes as JPEG, PNG, WMF, EMF or an
                                                    // in-memory bitmap is added to the workbook and
                                                    // anchored at this cell, with column j and row i for
                                                    // both corners. Resize then sets the picture to its
                                                    // own dimensions. Whatever the bytes contain, the
                                                    // cell text is cleared.
                                                    PictureType pictureType = GetImageFormat(val as byte[]);
                                                    if (pictureType != PictureType.None)
                                                    {
                                                        int pictureIndex = workbook.AddPicture(val as byte[], pictureType);
                                                        IClientAnchor anchor = null;
                                                        if (cell is NPOI.HSSF.UserModel.HSSFCell)
                                                            anchor = new NPOI.HSSF.UserModel.HSSFClientAnchor(0, 0, 0, 0, j, i, j, i);
                                                        else
                                                            anchor = new NPOI.XSSF.UserModel.XSSFClientAnchor(0, 0, 0, 0, j, i, j, i);
                                                        anchor.AnchorType = AnchorType.DontMoveAndResize;// 不移动且不调整大小
                                                        IDrawing patriarch = sheet.CreateDrawingPatriarch();
                                                        patriarch.CreatePicture(anchor, pictureIndex).Resize();
                                                    }
                                                    cell.SetCellValue(string.Empty);
                                                }
                                                else if (val is DateTime)
                                                {
                                                    // The date is stored as text in yyyy-MM-dd form, not
                                                    // as an Excel date value, so the cell's date format
                                                    // does not apply to it.
                                                    cell.SetCellValue(val.ToDateTime().ToString("yyyy-MM-dd"));//设置日期格式,有外部设定批量设定（ExcelOperation.SetDateFormat）
                                                }
                                                else
                                                {
                                                    cell.SetCellValue(val.ToString());
                                                }
                                            }
                                            else
                                            {
                                                cell.SetCellValue(string.Empty);
                                            }
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        // Mixed text or several placeholders: each match is
                                        // replaced in turn. With order.No = "A17" and order.Amount
                                        // = 12.5, "No. {$order.No} ({$order.Amount})" becomes "No.
                                        // A17 (12.5)", stored as a string.
                                        foreach (Match match in matches)
                                        {
                                            _aliasName = match.Groups[0].Value.Replace(":unlock", string.Empty);
                                            // The test looks at the whole cell text, so the first
                                            // match in a cell containing any ":unlock}" registers
                                            // the cell. Replace then strips every ":unlock", and
                                            // later matches in the same cell no longer trigger
                                            // registration.
                                            if (cellstring.IndexOf(":unlock}") != -1)//一次性解锁多个变量也只会解锁一个字段
                                            {
                                                _unlockCell.Add(i.ToString() + "," + j.ToString() + "," + Guid.NewGuid().ToString(), cell.CellStyle);
                                                cellstring = cellstring.Replace(":unlock", string.Empty);
                                            }

                                            // This is also a whole-cell test: while ".blank"
                                            // appears anywhere in the remaining text, each
                                            // placeholder met is removed. In
                                            // "{$a.blank}{$order.No}" the first is removed and the
                                            // second is filled; in "{$order.No}{$a.blank}" both
                                            // are removed.
                                            if (cellstring.IndexOf(".blank") != -1)//如果数据内容显示为空
                                                cellstring = cellstring.Replace("{$" + _aliasName + "}", string.Empty);
                                            else
                                            {
                                                object val = null;
                                                try
                                                {
                                                    // An unknown alias leaves val null. Pictures become
                                                    // an empty string after insertion, and dates become
                                                    // yyyy-MM-dd text before the replacement below.
                                                    // Unlike the whole-cell case, the picture anchor
                                                    // here keeps its default AnchorType.
                                                    val = _appendAndAlias[_aliasName];
                                                    //1.判断是否是图片
                                                    if (val is byte[])//byte[]
                                                    {
                                                        PictureType pictureType = GetImageFormat(val as byte[]);//通过转换成图片格式看是否是图片类型，说明是图片
                                                        if (pictureType != PictureType.None)
                                                        {
                                                            //获取该图片在workbook的索引
                                                            int pictureIndex = workbook.AddPicture(val as byte[], pictureType);
                                                            IClientAnchor anchor = null;
                                                            if (cell is NPOI.HSSF.UserModel.HSSFCell)
                                                                anchor = new NPOI.HSSF.UserModel.HSSFClientAnchor(0, 0, 0, 0, j, i, j, i);
                                                            else
                                                                anchor = new NPOI.XSSF.UserModel.XSSFClientAnchor(0, 0, 0, 0, j, i, j, i);

                                                            IDrawing patriarch = sheet.CreateDrawingPatriarch();
                                                            patriarch.CreatePicture(anchor, pictureIndex).Resize();
                                                        }
                                                        val = string.Empty;
                                                    }
                                                    else if (val is DateTime)
                                                    {
                                                        val = val.ToDateTime().ToString("yyyy-MM-dd");//设置日期格式,有外部设定批量设定（ExcelOperation.SetDateFormat）
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                                // Replace swaps every occurrence of this placeholder
                                                // in the cell. A repeated placeholder is therefore
                                                // filled at once, and its later matches find nothing
                                                // left to replace.
                                                cellstring = cellstring.Replace("{$" + _aliasName + "}", val.ToStringHasNull());
                                            }
                                        }
                                        cell.SetCellValue(cellstring);
                                    }
                                }
                            }
                            // Any {! cell marks its row as a template row. The first {! match
                            // decides: the part before its dot must be a #foreach name, or the
                            // export stops. For example, "{!item.Qty}" gives "item".
                            if (cellstring.IndexOf("{!") != -1)
                            {
                                Regex reg = new Regex(@"(?<=\{\!)[^}]+?(?=\})");
                                MatchCollection matches = reg.Matches(cellstring);
                                bool tableHasFind = false;
                                string tablename = string.Empty;
                                foreach (Match match in matches)
                                {
                                    tablename = match.Groups[0].Value.Split('.')[0];
                                    if (_rowtable.ContainsKey(tablename))
                                    {
                                        tableHasFind = true;
                                        break;
                                    }
                                    else throw new Exception("{!对象未在#foreach指令中定义!");
                                }
                                // The break leaves this row's column loop, so each template row is
                                // recorded once and bound to the table of its leftmost {! cell. A
                                // second Add for the same row index would otherwise throw.
                                if (tableHasFind)
                                {
                                    _tablerow.Add(i);
                                    _rowindex_tableData.Add(i, _foreachname_tableData[tablename] as DataTable);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Row indexes were added in ascending scan order. The loop below walks them from the
            // bottom up, so each insertRow shifts only rows beneath it and the template rows still
            // waiting above keep their recorded indexes.
            _tablerow.Sort();

            ///插入数据行
            int fixLines = 0;
            bool lastAppendRows = false;
            // "#set fixLines=N" makes each template row produce at least N rows, and a value that
            // is not an integer makes Convert.ToInt32 throw. lastAppendRows is on only for the
            // exact text "1".
            if (_append.ContainsKey("fixLines")) fixLines = Convert.ToInt32(_append["fixLines"].ToString());
            if (_append.ContainsKey("lastAppendRows")) lastAppendRows = _append["lastAppendRows"].ToString() == "1";
            for (int i = _tablerow.Count - 1; i >= 0; i--)
            {
                int rowOffset = Convert.ToInt32(_tablerow[i].ToString());
                insertRow(_unlockCell, rowOffset, sheet, _rowindex_tableData[rowOffset] as DataTable, fixLines, lastAppendRows);
            }

            #endregion

            #region 生成Excel文件

            string filename = DateTime.Now.ToString("yyyyMMddHHmmss") + new Random().Next(100, 999).ToString();
            if (!StringExt.IsEmpty(path)) filename = path;
            //直接清理没有值的行
            for (int i = 0; i < sheet.LastRowNum; i++)
            {
                // Removes rows that still hold {!. After insertion these are the template rows
                // themselves, because copied rows carry values or nothing. The loop bound leaves
                // out the last row, but insertRow appends a filler row after a template row that
                // was last, so a template row is never the final row.
                if (sheet.GetRow(i) != null)
                {
                    for (int j = 0; j < sheet.GetRow(i).LastCellNum; j++)
                    {
                        if (sheet.GetRow(i).GetCell(j) != null)
                        {
                            string cellstring = string.Empty;
                            switch (sheet.GetRow(i).GetCell(j).CellType)
                            {
                                case CellType.String:
                                    cellstring = sheet.GetRow(i).GetCell(j).StringCellValue;
                                    break;
                                default:
                                    break;
                            }
                            if (!string.IsNullOrEmpty(cellstring))
                            {
                                if (cellstring.IndexOf("{!") != -1)
                                {
                                    try
                                    {
                                        // NPOI's ShiftRows drops the merged regions of the rows it
                                        // moves and of the deleted row, so those below it are moved
                                        // here and those reaching over it lose that row.
                                        List<int> below = Enumerable.Range(0, sheet.NumMergedRegions).Where(m => sheet.GetMergedRegion(m).LastRow > i).ToList();
                                        List<CellRangeAddress> moved = below.Select(sheet.GetMergedRegion).ToList();
                                        sheet.RemoveMergedRegions(below);
                                        sheet.ShiftRows(i + 1, sheet.LastRowNum, -1, true, false);
                                        // Example with i = 3: a region over rows 5–7 becomes 4–6,
                                        // and one over rows 2–6 becomes 2–5. A region ending on
                                        // row 3 is not in the list and keeps its bounds.
                                        foreach (CellRangeAddress range in moved) sheet.AddMergedRegion(new CellRangeAddress(range.FirstRow > i ? range.FirstRow - 1 : range.FirstRow, range.LastRow - 1, range.FirstColumn, range.LastColumn));
                                        // Stays on the same index after the shift so the row that
                                        // moved up into it is checked too. A failed shift moves on.
                                        i--;
                                    }
                                    catch
                                    {
                                    }
                                    // After one {! cell the row has been handled, so its remaining
                                    // cells are not examined.
                                    break;
                                }

                            }
                        }
                    }
                }
            }

            // Protection applies only to the Content sheet. It is what gives effect to the lock
            // flags set during the scan and to the unlocked styles applied below.
            if (!allowEditExcel)
            {
                sheet.ProtectSheet(protectString);
            }

            // Excel recalculates formulas when the file is opened, so formulas copied or shifted
            // by the row insertion show results for the filled data.
            sheet.ForceFormulaRecalculation = true;

            // The Content sheet is renamed before Config is removed, so indices do not move under
            // it.
            workbook.SetSheetName(workbook.GetSheetIndex(sheet), "Sheet1");
            //Config工作表一定要删除否则模板二次使用会出错
            if (workbook.GetSheetIndex("Config") >= 0)
                workbook.RemoveSheetAt(workbook.GetSheetIndex("Config"));
            // An optional sheet with this name is removed as well. Any other template sheets stay
            // in the returned workbook.
            if (workbook.GetSheetIndex("标签对照表") >= 0)
                workbook.RemoveSheetAt(workbook.GetSheetIndex("标签对照表"));

            /// 设置工作簿全体cell格式，并解锁特定的单元格
            foreach (DictionaryEntry cellinfo in _unlockCell)
            {
                // Each registered cell gets a fresh style, so unlocking one cell does not unlock
                // other cells that shared its template style. Only borders, data format, vertical
                // alignment and font carry over; fill and horizontal alignment take the new
                // style's defaults.
                ICellStyle cellStyle = workbook.CreateCellStyle();
                cellStyle.BorderBottom = (cellinfo.Value as ICellStyle).BorderBottom;
                cellStyle.BorderLeft = (cellinfo.Value as ICellStyle).BorderLeft;
                cellStyle.BorderRight = (cellinfo.Value as ICellStyle).BorderRight;
                cellStyle.BorderTop = (cellinfo.Value as ICellStyle).BorderTop;
                cellStyle.DataFormat = (cellinfo.Value as ICellStyle).DataFormat;
                cellStyle.VerticalAlignment = (cellinfo.Value as ICellStyle).VerticalAlignment;
                cellStyle.SetFont((cellinfo.Value as ICellStyle).GetFont(workbook));
                cellStyle.IsLocked = false;//不对锁定进行设定的情况下，设置protectString后都是锁定状态，所以特定解锁解锁单元格
                // Example: the key "12,3,<guid>" points at row 12, column 3. The Guid part is only
                // there for uniqueness and is not read.
                string[] pos = cellinfo.Key.ToString().Split(',');
                int rowindex = Convert.ToInt32(pos[0]);
                int cellindex = Convert.ToInt32(pos[1]);
                // Row and column come from the template pass; insertRow moves the rows of cells
                // below a template row to where they end up.
                sheet.GetRow(rowindex).GetCell(cellindex).CellStyle = cellStyle;
            }

            // This closes the caller's stream, including the one Export created. The caller cannot
            // read from it after Execute returns.
            file.Close();
            return workbook;
            #endregion  生成Excel文件
        }

        public static IWorkbook ExprotExcel(DataSet sourceData, string filePath)
        {
            // Reads the whole template file into memory and takes the format from its extension.
            // "report.xlsx" gives "xlsx", and a path without an extension gives "", which is read
            // as .xls. The other Export options keep their defaults, so editing stays allowed.
            IWorkbook workbook = null;
            FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            byte[] fileByte = new byte[file.Length];
            file.Read(fileByte, 0, fileByte.Length);
            file.Close();
            file.Dispose();
            string excelType = System.IO.Path.GetExtension(filePath)?.TrimStart('.');
            workbook = Export(fileByte, sourceData, excelType);
            return workbook;
        }

        #region 工具方法
        /// <summary>
        /// 通过图片类型（byte[]）判断是否图片类型，并返回图片类型
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static PictureType GetImageFormat(byte[] bytes)
        {
            // Decodes the bytes with System.Drawing and maps the detected format. Bytes that fail
            // to decode, and formats outside the five checked, such as GIF or BMP files, give
            // PictureType.None, which the callers treat as not a picture.
            try
            {
                MemoryStream stream = new MemoryStream(bytes);
                stream.Position = 0;
                using (System.Drawing.Image img = System.Drawing.Image.FromStream(stream))
                {
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
                    {
                        return PictureType.JPEG;
                    }
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
                    {
                        return PictureType.PNG;
                    }
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Wmf))
                    {
                        return PictureType.WMF;
                    }
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Emf))
                    {
                        return PictureType.EMF;
                    }
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.MemoryBmp))
                    {
                        return PictureType.PICT;
                    }
                }
                stream.Close();
            }
            catch { }
            return PictureType.None;
        }

        /// <summary>
        /// 获取2003格式的单元格边线表格样式
        /// </summary>
        /// <param name="hssfworkbook"></param>
        /// <returns></returns>
        private static HSSFCellStyle getCellStyle(HSSFWorkbook hssfworkbook)
        {
            HSSFCellStyle cellstyle = hssfworkbook.CreateCellStyle() as HSSFCellStyle;
            cellstyle.BorderBottom = BorderStyle.Thin;
            cellstyle.BorderLeft = BorderStyle.Thin;
            cellstyle.BorderRight = BorderStyle.Thin;
            cellstyle.BorderTop = BorderStyle.Thin;
            return cellstyle;
        }

        /// <summary>
        /// 通过值对象取对应的属性名称
        /// </summary>
        /// <param name="target">目标Hashtable</param>
        /// <param name="value">目标Value</param>
        /// <returns></returns>
        private static object GetKeyFromValue(Hashtable target, object value)
        {
            // Searches linearly by the string forms of the values, so Hashtable order decides
            // which key wins when several map to the same value. Example: with order mapped to
            // Orders, the value "Orders" returns "order". No match returns "".
            foreach (DictionaryEntry var in target)
            {
                if (var.Value.ToString() == value.ToString()) return var.Key;
            }
            return "";
        }

        /// <summary>
        /// 在模板行下插入数据行，并用数据表内容填充
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="startRow"></param>
        /// <param name="srcData"></param>
        /// <param name="fixlines"></param>
        private static void insertRow(Hashtable unlockcells, int startRow, ISheet sheet, DataTable srcData, int fixlines, bool lastAppendRows = false)
        {
            IRow srcRow = sheet.GetRow(startRow);
            // rowlines is the number of rows inserted under the template row: the data row count,
            // raised to fixlines. With fixlines 10, 3 data rows give 10 and 13 rows give 13. With
            // lastAppendRows it rounds up to a multiple of fixlines, so 13 gives 20. With no data
            // and fixlines 0 nothing is inserted, and Execute later deletes the template row.
            int rowlines = fixlines;
            if (rowlines < srcData.Rows.Count) rowlines = srcData.Rows.Count;
            if (lastAppendRows && fixlines > 0)
            {
                if (rowlines % fixlines != 0) rowlines += fixlines - rowlines % fixlines; //采用既定行数插值
            }
            ExcelHandler.MoveUnlockCells(unlockcells, startRow, rowlines);
            // When the template row is the last row, a filler row with height 1 (in twentieths of
            // a point) is appended. ShiftRows then has a range below the template row, and
            // Execute's cleanup, which skips the last row, still reaches the template row.
            if (startRow >= sheet.LastRowNum) //如果当前行号和最后的行号比较，小于代表后面的行数不止一行
            {
                IRow tmprow = sheet.CreateRow(sheet.LastRowNum + 1);
                tmprow.Height = 1;
            }
            // Moves every row below the template down by rowlines, carrying their heights, to free
            // rows startRow+1 to startRow+rowlines for the copies. The template row itself stays
            // in place.
            sheet.ShiftRows(startRow + 1, sheet.LastRowNum, rowlines, true, false);
            for (int i = 0; i < rowlines; i++)
            {
                IRow row = sheet.CreateRow(startRow + i + 1);
                row.Height = srcRow.Height;
                // Copies every cell from the first to the last physical cell. A gap in the
                // template row is copied as a blank cell.
                int firstindex = srcRow.FirstCellNum;
                while (firstindex < srcRow.LastCellNum)
                {
                    ICell cell = srcRow.GetCell(firstindex, MissingCellPolicy.CREATE_NULL_AS_BLANK);
                    ICell dstCell = row.CreateCell(firstindex);
                    dstCell.CellStyle = cell.CellStyle;
                    // The copy starts with the template cell's style and type. The value is filled
                    // below, or left unset for padding rows.
                    dstCell.SetCellType(cell.CellType);

                    // This is called for every new cell; it adds a merged region once a row, in
                    // line with the template cell's merge.
                    CheckAndMerged(sheet, startRow, firstindex, rowlines, startRow + i + 1);

                    //在原先基础上进行显性扩展,模拟插值

                    string cellstring = GetCellValueToString(cell);

                    // Padding rows beyond the data, added for fixLines, keep only style, type and
                    // merges. Template placeholders never appear in them, so the cleanup in
                    // Execute leaves them in place.
                    if (i >= srcData.Rows.Count)
                    {
                        //如果数据填充到一半或者小于Rows中行数，将原先说存留下来的变量标记也删除掉
                        firstindex++;
                        continue;
                    }

                    // Template cells without {! are copied as they are. Formulas go through
                    // ExcelHandler.CopyFormula with copy number i + 1; everything else is written
                    // as the text from GetCellValueToString, so a numeric constant becomes a
                    // string cell in each copy.
                    if (cellstring.IndexOf("{!") != -1)
                    {
                        Regex reg = new Regex(@"(?<=\{\!)[^}]+?(?=\})");
                        MatchCollection matches = reg.Matches(cellstring);
                        if (matches.Count > 0)
                        {
                            // The part before the dot is not checked against srcData; only the
                            // column name after it is used. A placeholder without a dot makes the
                            // [1] index throw, and the export stops.
                            string tablename = matches[0].Groups[0].Value.Split('.')[0];
                            string columnname = matches[0].Groups[0].Value.Split('.')[1];
                            // As in Execute, a cell that is exactly one placeholder keeps the
                            // value's type, so "{!item.Qty}" with Qty 3 in data row i becomes the
                            // number 3. Mixed text goes to the else branch and becomes a string.
                            if (matches.Count == 1 && cellstring == "{!" + tablename + "." + columnname + "}")
                            {
                                try
                                {
                                    // A column missing from srcData throws here, and the empty
                                    // catch leaves the new cell without a value.
                                    object val = srcData.Rows[i][columnname];
                                    if (val != null && val != System.DBNull.Value)
                                    {
                                        if (val is String)
                                        {
                                            dstCell.SetCellValue(val.ToString());
                                        }
                                        else if (val is decimal || val is int || val is Int64 || val is double)
                                        {
                                            dstCell.SetCellValue(Convert.ToDouble(val));
                                        }
                                        else if (val is Boolean)
                                        {
                                            dstCell.SetCellValue(Convert.ToBoolean(val));
                                        }
                                        else if (val is DateTime)
                                        {
                                            //************************特别注意，这里设定的是单元格内部时间的格式************************
                                            dstCell.SetCellValue(Convert.ToDateTime(val).ToString("yyyy-MM-dd"));//设置日期格式,有外部设定批量设定（ExcelOperation.SetDateFormat）
                                        }
                                        else
                                        {
                                            dstCell.SetCellValue(val.ToString());
                                        }
                                    }
                                    else
                                    {
                                        dstCell.SetCellValue(string.Empty);
                                    }
                                }
                                catch { }
                            }
                            else
                            {
                                foreach (Match match in matches)
                                {
                                    tablename = match.Groups[0].Value.Split('.')[0];
                                    columnname = match.Groups[0].Value.Split('.')[1].Replace(":unlock", string.Empty);
                                    if (cellstring.IndexOf(":unlock}") != -1)//一次性解锁多个变量也只会解锁一个字段
                                    {
                                        cellstring = cellstring.Replace(":unlock", string.Empty);
                                        // The key uses startRow + i, which is one row above the new
                                        // row (startRow + i + 1). It is also checked against the
                                        // later ShiftRows adjustments.
                                        unlockcells.Add((startRow + i).ToString() + "," + firstindex.ToString() + "," + Guid.NewGuid().ToString(), dstCell.CellStyle);
                                    }
                                    // "{!item.blank}", in any letter case, is removed without
                                    // reading data. Unlike Execute's .blank rule, only this
                                    // placeholder is affected, not its neighbours.
                                    if (columnname.ToLower() == "blank") cellstring = cellstring.Replace("{!" + tablename + "." + columnname + "}", string.Empty);
                                    else
                                    {
                                        string val = string.Empty;
                                        try
                                        {
                                            // A missing column throws inside the try and leaves
                                            // val empty. Dates become yyyy-MM-dd text rather than
                                            // Excel dates.
                                            if (srcData.Rows[i][columnname] is DateTime)
                                                val = srcData.Rows[i][columnname].ToDateTime().ToString("yyyy-MM-dd");
                                            else
                                                val = srcData.Rows[i][columnname].ToStringHasNull();
                                        }
                                        catch
                                        { }
                                        cellstring = cellstring.Replace("{!" + tablename + "." + columnname + "}", val);
                                    }
                                }
                                dstCell.SetCellValue(cellstring);
                            }
                        }
                    }
                    else if (cell.CellType == CellType.Formula)
                        ExcelHandler.CopyFormula(cell, dstCell, i + 1);
                    else
                        dstCell.SetCellValue(cellstring);
                    firstindex++;
                }
            }
        }

        /// <summary>
        /// 获取单元格合并信息
        /// </summary>
        /// <param name="sheet">excel 的 sheel 薄</param>
        /// <param name="rowIndex">行</param>
        /// <param name="colIndex">列</param>
        /// <returns></returns>
        private static void GetMergedInfo(ISheet sheet, int rowIndex, int colIndex, out CellRangeAddress range, out bool isByRowMerged)
        {
            // Returns the first merged region, in sheet order, that contains the cell, with
            // isByRowMerged set to true. With no such region, range stays null and the flag false.
            // The flag is also set for vertical regions, so it only means a region was found.
            isByRowMerged = false;
            range = null;
            int sheetMergerCount = sheet.NumMergedRegions;// 合并单元格的个数

            for (int i = 0; i < sheetMergerCount; i++)
            {
                CellRangeAddress ca = sheet.GetMergedRegion(i);
                if (ca != null)
                {
                    if (rowIndex >= ca.FirstRow && rowIndex <= ca.LastRow)
                    {
                        if (colIndex >= ca.FirstColumn && colIndex <= ca.LastColumn)
                        {
                            range = ca;
                            isByRowMerged = true; //横向合并行为true
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 确保 在 插值 单元格的 时候 合并项处理 
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        /// <param name="addRows"></param>
        /// <param name="currRows"></param>
        private static void CheckAndMerged(ISheet sheet, int rowIndex, int colIndex, int addRows, int currRows)
        {
            // For a single-row region, each new row gets its own copy. A template row 4 merged
            // over columns 1–3 gives row 5 a region over columns 1–3, then row 6, and so on.
            bool isByRowMerged = false;
            CellRangeAddress range = null;
            // rowIndex is the template row and currRows is the new row being filled, so the lookup
            // is made on the template cell, not on the copy.
            GetMergedInfo(sheet, rowIndex, colIndex, out range, out isByRowMerged);
            // Only the region's first column adds it, so each new row gets it once.
            if (isByRowMerged && colIndex == range.FirstColumn)
            {
                // A region spanning several rows is stretched down over the addRows new rows, once,
                // on the first new row. A single-row region is copied onto the new row currRows.
                if (range.FirstRow != range.LastRow)
                {
                    //以原始被合并单元格的起始行,列,结束行,列 创建一个立方体 (注意：新创建的立方体是不受旧位置移动而发生位置变化的),
                    ///// 从而达到合并的目的
                    if (currRows == rowIndex + 1)
                    {
                        // Example: a region over rows 4–5 and columns 0–1, with template row 4 and
                        // addRows 3, is replaced on the first new row by a region over rows 4–8.
                        // Later rows find the stretched region, which still contains row 4, and
                        // leave it alone. The old region is matched by its text form, here
                        // "A5:B6".
                        sheet.RemoveMergedRegion(sheet.MergedRegions.FindIndex(r => r.FormatAsString() == range.FormatAsString()));
                        sheet.AddMergedRegion(new CellRangeAddress(range.FirstRow, range.LastRow + addRows, range.FirstColumn, range.LastColumn));
                    }
                }
                else
                {
                    ////不对行进行合并。
                    sheet.AddMergedRegion(new CellRangeAddress(currRows, currRows, range.FirstColumn, range.LastColumn));
                }
            }
        }

        /// <summary>
        ///  将单元转化为string 
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        private static string GetCellValueToString(ICell cell)
        {
            string value = string.Empty;
            if (cell == null) return string.Empty;
            // General-format numbers (DataFormat 0) use the raw double's text; other formats go
            // through the cell's own ToString. Formula, blank and other types fall outside the
            // switch and give "", which is why insertRow copies formulas separately. The result is
            // trimmed, so a cell containing only spaces gives "".
            switch (cell.CellType)
            {
                case CellType.String:
                    value = cell.StringCellValue.ToStringHasNull();
                    break;
                case CellType.Numeric:
                    if (cell.CellStyle.DataFormat == 0)
                    {
                        value = cell.NumericCellValue.ToStringHasNull();
                    }
                    else
                    {
                        value = cell.ToString();//日期类型目前肯定比较复杂，暂时不设定空格
                    }
                    break;
                case CellType.Boolean:
                    value = cell.BooleanCellValue.ToStringHasNull();
                    break;
                case CellType.Error:
                    value = cell.ErrorCellValue.ToStringHasNull();
                    break;
            }
            return value.Trim();
        }
        #endregion

        #region Excel模板转HTML

        /// <summary>
        /// 导出文件列表数据成为HTML
        /// </summary>
        /// <param name="sourceData"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static DataSet ParseExcelToDataSet(DataSet sourceData, string filePath)
        {
            #region 整理数据
            // Reads the workbook's first sheet into a table named List$, adds it to sourceData and
            // returns that same DataSet. Row 0 only defines the columns, which are left unnamed so
            // DataTable names them Column1, Column2 and so on. Each later non-null row becomes one
            // DataRow. Adding List$ to a DataSet that already holds it throws.
            IWorkbook workbook = null;
            ISheet sheet = null;
            DataSet ds = sourceData;
            DataTable dt = new DataTable("List$");
            using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] fileByte = new byte[file.Length];
                file.Read(fileByte, 0, fileByte.Length);
                string excelType = System.IO.Path.GetExtension(filePath)?.TrimStart('.');
                // The format is chosen by file extension, as in Execute, so a path without an
                // extension is read as .xls.
                if (excelType.ToLower() == "xlsx")
                {
                    workbook = new XSSFWorkbook(new MemoryStream(fileByte));
                }
                else
                {
                    workbook = new HSSFWorkbook(new MemoryStream(fileByte));
                }
                // Only the first sheet is read, whatever its name.
                sheet = workbook.GetSheetAt(0);
                IRow headerRow = sheet.GetRow(0);
                // LastCellNum is one past the header's last cell, so a header with gaps keeps its
                // trailing columns.
                int cellCount = headerRow.LastCellNum;
                int rowCount = sheet.LastRowNum;
                for (int rowNumber = sheet.FirstRowNum; rowNumber <= sheet.LastRowNum; rowNumber++)
                {
                    IRow row = sheet.GetRow(rowNumber);
                    if (row == null) continue;
                    // A null row adds no DataRow, so blank sheet rows are dropped instead of being
                    // kept as empty rows.
                    if (rowNumber > 0) dt.Rows.Add(dt.NewRow());
                    for (int columnIndex = row.FirstCellNum; columnIndex < cellCount; columnIndex++)
                    {
                        ICell cell = row.GetCell(columnIndex);
                        if (rowNumber == 0)
                        {
                            dt.Columns.Add();
                        }
                        else
                        {
                            if (cell != null)
                            {
                                switch (cell.CellType)
                                {
                                    case CellType.Boolean:
                                        dt.Rows[dt.Rows.Count - 1][columnIndex] = cell.BooleanCellValue;
                                        break;
                                    case CellType.Numeric:
                                        // Only a numeric cell with a date format is read as a date;
                                        // percentages or currency formats stay numbers.
                                        if (DateUtil.IsCellDateFormatted(cell))
                                        {
                                            var val = cell.DateCellValue.ToString();
                                            if (val != string.Empty)
                                            {
                                                dt.Rows[dt.Rows.Count - 1][columnIndex] = cell.DateCellValue.ToDateTime();
                                            }
                                        }
                                        else
                                        {
                                            dt.Rows[dt.Rows.Count - 1][columnIndex] = cell.NumericCellValue;
                                        }
                                        break;
                                    case CellType.String:
                                        dt.Rows[dt.Rows.Count - 1][columnIndex] = cell.StringCellValue;
                                        break;
                                    default:
                                        // Other types, such as formulas or blanks, are converted
                                        // to string cells before reading. This changes only the
                                        // in-memory workbook, not the file on disk.
                                        cell.SetCellType(CellType.String);
                                        dt.Rows[dt.Rows.Count - 1][columnIndex] = cell.StringCellValue;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            ds.Tables.Add(dt);
            #endregion
            return ds;
        }
        #endregion

        /// <summary>
        /// 打印日期添加列
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DataTable AddColunmnPrintDate(DataTable dt)
        {
            // Adds a Today text column and sets it on the first row only, the row Execute reads
            // for its "var.Today" alias. Other rows hold DBNull. A table that already has a Today
            // column throws.
            dt.Columns.Add("Today", typeof(string));
            if (dt.Rows.Count > 0)
            {
                dt.Rows[0]["Today"] = DateTime.Now.ToString("yyyy-MM-dd");
            }
            return dt;
        }

        public static void ExcelToHtml(MemoryStream ms, string htmlUrl)
        {
            // ToArray copies the whole content of ms regardless of its Position, and
            // WorkbookFactory detects .xls or .xlsx from the bytes. The converter's HTML document
            // is then saved to the file path htmlUrl.
            IWorkbook workbook = WorkbookFactory.Create(new MemoryStream(ms.ToArray()));
            NPOI.SS.Converter.ExcelToHtmlConverter converter = new NPOI.SS.Converter.ExcelToHtmlConverter();
            converter.ProcessWorkbook(workbook);
            converter.Document.Save(htmlUrl);
        }

        /// <summary>
        /// 增加列
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="name"></param>
        /// <param name="infor"></param>
        /// <returns></returns>
        public static DataTable AddInformation(DataTable dt, string name, string infor)
        {
            // Same pattern as AddColunmnPrintDate for any name. The value lands on the first row,
            // which Execute exposes as the alias "var.name". A name already in the table throws.
            dt.Columns.Add(name, typeof(string));
            if (dt.Rows.Count > 0)
            {
                dt.Rows[0][name] = infor;
            }
            return dt;
        }

        /// <summary>
        /// 替换html标签
        /// </summary>
        /// <param name="html"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string ReplaceHtmlTag(string html, int length = 0)
        {
            string strText = "";
            if (!string.IsNullOrEmpty(html))
            {
                // The line-break replacements run first because the general tag removal would
                // otherwise erase them. Entities are deleted, not decoded. Example:
                // "<p>a&nbsp;b</p><br/>c" becomes "ab", two line breaks, then "c".
                strText = System.Text.RegularExpressions.Regex.Replace(html, "</p>", "\n");
                // "<br>" tags, with or without attributes and slash, become line breaks.
                strText = System.Text.RegularExpressions.Regex.Replace(strText, "<br[^>]*>", "\n");
                strText = System.Text.RegularExpressions.Regex.Replace(strText, "<[^>]+>", "");
                strText = System.Text.RegularExpressions.Regex.Replace(strText, "&[^;]+;", "");
            }
            // A positive length cuts the text to that many characters; 0 or less returns it whole.
            if (length > 0 && strText.Length > length)
                return strText.Substring(0, length);
            return strText;
        }

        /// <summary>
        /// 人民币数字转换成大写
        /// </summary>
        /// <param name="strAmount"></param>
        /// <returns></returns>
        public static string MoneyToUpper(string strAmount)
        {

            //功能：人民币数字转换成大写 
            string strUpper = null;
            // The input must be non-empty after trimming, because Substring(0, 1) throws on "". A
            // leading minus is stripped here and restored as 负 at the end, so "-12" gives 负壹拾贰圆整.
            bool isMinus = false;
            if (strAmount.Trim().Substring(0, 1) == "-")
            {
                strAmount = strAmount.Trim().Remove(0, 1);
                isMinus = true;
            }
            string StrNumber = null;
            string StrChinese = null;
            string FinallyChinese = null;
            int i = 0;
            // Rounds to two decimals and pads to exactly two digits after the point, so "12.5"
            // becomes "12.50" and "12" becomes "12.00". double.Parse and ToString use the current
            // culture, and the digit walk below expects "." as the separator.
            strAmount = Math.Round(double.Parse(strAmount), 2).ToString();
            if (strAmount.IndexOf(".") > 0)
            {
                if (strAmount.IndexOf(".") == strAmount.Length - 2)
                {
                    strAmount = strAmount + "0";
                }
            }
            else
            {
                strAmount = strAmount + ".00";
            }
            StrNumber = strAmount;
            i = 1;
            FinallyChinese = "";
            // Walks characters from the right. Position 1 is 分, 2 is 角, 3 is the point (圆), 4 is
            // the units digit, then 拾 佰 仟 万 拾 佰 仟 亿 拾 佰 仟 万 up to position 16; digits further left
            // get no unit. Example: "1005.30" builds 壹仟零佰零拾伍圆叁角零分.
            while (i <= StrNumber.Length)
            {
                switch (StrNumber.Substring(StrNumber.Length - i, 1))
                {
                    case ".":
                        StrChinese = "圆";
                        break;
                    case "0":
                        StrChinese = "零";
                        break;
                    case "1":
                        StrChinese = "壹";
                        break;
                    case "2":
                        StrChinese = "贰";
                        break;
                    case "3":
                        StrChinese = "叁";
                        break;
                    case "4":
                        StrChinese = "肆";
                        break;
                    case "5":
                        StrChinese = "伍";
                        break;
                    case "6":
                        StrChinese = "陆";
                        break;
                    case "7":
                        StrChinese = "柒";
                        break;
                    case "8":
                        StrChinese = "捌";
                        break;
                    case "9":
                        StrChinese = "玖";
                        break;
                }
                switch (i)
                {
                    case 1:
                        StrChinese = StrChinese + "分"; break;
                    case 2:
                        StrChinese = StrChinese + "角"; break;
                    case 3:
                        StrChinese = StrChinese + ""; break;
                    case 4:
                        StrChinese = StrChinese + ""; break;
                    case 5:
                        StrChinese = StrChinese + "拾"; break;
                    case 6:
                        StrChinese = StrChinese + "佰"; break;
                    case 7:
                        StrChinese = StrChinese + "仟"; break;
                    case 8:
                        StrChinese = StrChinese + "万"; break;
                    case 9:
                        StrChinese = StrChinese + "拾"; break;
                    case 10:
                        StrChinese = StrChinese + "佰"; break;
                    case 11:
                        StrChinese = StrChinese + "仟"; break;
                    case 12:
                        StrChinese = StrChinese + "亿"; break;
                    case 13:
                        StrChinese = StrChinese + "拾"; break;
                    case 14:
                        StrChinese = StrChinese + "佰"; break;
                    case 15:
                        StrChinese = StrChinese + "仟"; break;
                    case 16:
                        StrChinese = StrChinese + "万"; break;
                }
                FinallyChinese = StrChinese + FinallyChinese;
                i = i + 1;
            }
            // Collapses zero units in a fixed order; continuing the example, 壹仟零佰零拾伍圆叁角零分 becomes
            // 壹仟零伍圆叁角整. The order matters: 零角零分 must become 整 before 零分 and 零角 are handled on
            // their own.
            FinallyChinese = FinallyChinese.Replace("零拾", "零");
            FinallyChinese = FinallyChinese.Replace("零佰", "零");
            FinallyChinese = FinallyChinese.Replace("零仟", "零");
            FinallyChinese = FinallyChinese.Replace("零零零", "零");
            FinallyChinese = FinallyChinese.Replace("零零", "零");
            FinallyChinese = FinallyChinese.Replace("零角零分", "整");
            FinallyChinese = FinallyChinese.Replace("零分", "整");
            FinallyChinese = FinallyChinese.Replace("零角", "零");
            // These handle whole 亿 or 万 groups of zeros so that no 零 is left in front of the unit.
            // For example, 零万零圆 becomes 万圆.
            FinallyChinese = FinallyChinese.Replace("零亿零万零圆", "亿圆");
            FinallyChinese = FinallyChinese.Replace("亿零万零圆", "亿圆");
            FinallyChinese = FinallyChinese.Replace("零亿零万", "亿");
            FinallyChinese = FinallyChinese.Replace("零万零圆", "万圆");
            FinallyChinese = FinallyChinese.Replace("零亿", "亿");
            FinallyChinese = FinallyChinese.Replace("零万", "万");
            FinallyChinese = FinallyChinese.Replace("零圆", "圆");
            FinallyChinese = FinallyChinese.Replace("零零", "零");
            //如果首位是圆 则去掉
            if (FinallyChinese.Substring(0, 1) == "圆")
            {
                // Leading 圆, 零, 角 or 分 come from amounts below one. "0.5" builds 零圆伍角零分, which the
                // replacements turn into 圆伍角整 and this strip turns into 伍角整.
                FinallyChinese = FinallyChinese.Substring(1, FinallyChinese.Length - 1);
            }
            //如果首位是零 则去掉
            if (FinallyChinese.Substring(0, 1) == "零")
            {
                FinallyChinese = FinallyChinese.Substring(1, FinallyChinese.Length - 1);
            }
            //如果首位是角 则去掉
            if (FinallyChinese.Substring(0, 1) == "角")
            {
                FinallyChinese = FinallyChinese.Substring(1, FinallyChinese.Length - 1);
            }
            //如果首位是分 则去掉
            if (FinallyChinese.Substring(0, 1) == "分")
            {
                FinallyChinese = FinallyChinese.Substring(1, FinallyChinese.Length - 1);
            }
            // Zero reduces to 整: "0" builds 零圆零角零分, which becomes 零圆整, then 圆整, then 整 after the
            // strips. Here it is replaced by the full 零圆整.
            if (FinallyChinese.Substring(0, 1) == "整")
            {
                FinallyChinese = "零圆整";
            }
            strUpper = FinallyChinese;
            if (isMinus)
            {
                return "负" + strUpper;
            }
            return strUpper;
        }

        /// <summary>
        /// 泛型列表导出为Excel
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="sheetName"></param>
        /// <returns></returns>
        public static MemoryStream ParseListToExcel<T>(List<T> list, string sheetName = "sheet1", bool overwrite = true, bool xlsx = true) where T : class
        {
            // A new Mapper writes the whole list into a fresh MemoryStream under sheetName. That
            // stream is returned to the caller, who owns it from then on.
            Mapper mapper = new Mapper();
            MemoryStream ms = new MemoryStream();
            //whether to overwrite existing file. Take effect when using filename to save
            //xlsx = ture, overwrite excel 2007 or later version，or excel 2003
            mapper.Save<T>(ms, list, sheetName, overwrite, xlsx);
            return ms;
        }

        /// <summary>
        /// 解析Excel文件，映射成类型列表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fileStream"></param>
        /// <param name="sheetname"></param>
        /// <returns></returns>
        public static List<T> ParseExcelToList<T>(Stream fileStream, string sheetname = "") where T : class
        {
            List<T> result = new List<T>();
            // Mapper reads from fileStream. A sheet name selects the sheet by name; otherwise the
            // first sheet (index 0) is read.
            Mapper mapper = new Mapper(fileStream);
            List<RowInfo<T>> list = new List<RowInfo<T>>();
            if (!string.IsNullOrEmpty(sheetname))
            {
                list = mapper.Take<T>(sheetname, 10).ToList();
            }
            else
            {
                list = mapper.Take<T>(0, 10).ToList();
            }
            if (list != null && list.Count > 0)
            {
                // Each RowInfo's Value, the mapped T, is added to the result in the order Take
                // returns the rows.
                foreach (var row in list)
                {
                    result.Add(row.Value);
                }
            }
            return result;
        }

    }
}
