/*
 * Fills an Excel template from a DataSet and returns the workbook unsaved. Export and ExprotExcel
 * pass template bytes to Execute. Execute reads #var, #foreach and #set directives from the Config
 * sheet, fills {$var.Column} tags in Content from each table's first row, and notes each row that
 * holds a {!item.Column} tag. insertRow copies each such row once per data row, bottom row first,
 * with help from CheckAndMerged, CopyFormula and MoveUnlockCells. Execute then deletes the
 * template rows, renames Content, drops Config and unlocks :unlock cells. The other public methods
 * add table columns, strip HTML and spell amounts in Chinese capitals.
 */
using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.SS.Formula;
using NPOI.SS.Formula.PTG;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using Npoi.Mapper;
using System.Text.RegularExpressions;
using System.Linq;
using NPOI.XSSF.UserModel;
using System.Drawing;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.SS.UserModel.Charts;
using NPOI.OpenXmlFormats.Dml.Chart;

namespace TALVARIO.Util {
    /// <summary>
    /// Holds only static members; the one static field is the sheet protection password.
    /// </summary>
    public class ExcelHandler {

        /// <summary>
        /// Wraps the bytes in a MemoryStream, which Execute closes before returning. excelType
        /// "xlsx" in any case selects the XSSF reader; any other value, including the default,
        /// reads the bytes as legacy .xls.
        /// </summary>
        public static IWorkbook Export(byte[] templateFileByte, DataSet ds, string excelType = "xls", bool allowEditExcel = true,bool isOpen=true,string path="") {
            var memStream = new MemoryStream(templateFileByte);
            return Execute(memStream, ds, excelType, allowEditExcel,isOpen,path);
        }

        /// <summary>
        /// excel转换导出的核心方法（支持本地文件、EXCEL文件字节流导出）
        /// </summary>
        public static IWorkbook Execute(Stream file, DataSet dsResult, string excelType = "xls", bool allowEditExcel = true,bool isOpen=true,string path="") {
            // The passes run in a fixed order: directives, lookup tables, Content scan, row
            // expansion, template-row deletion, finishing. Each pass reads the tables built by the
            // earlier ones. Expansion must come before deletion, because deletion finds template
            // rows by the "{!" text they still hold.
            IWorkbook workbook = null;

            ISheet sheetContent = null;//内容页标签  
            ISheet sheetConfig = null;//配置页标签  


            // The reader must match the template's real format; the NPOI constructor throws when,
            // for example, xlsx bytes are read as HSSF.
            if (excelType.ToLower() == "xlsx") {
                workbook = new XSSFWorkbook(file);
            } else {
                workbook = new HSSFWorkbook(file);
            }

            // Both sheets are found by exact name. Content is the sheet that gets filled and
            // returned; Config only carries directives and is removed at the end.
            sheetContent = workbook.GetSheet("Content");

            sheetConfig = workbook.GetSheet("Config");
            if (sheetContent == null) throw new Exception("模板异常，请检查模板里是否有Content工作表！");
            if (sheetConfig == null) throw new Exception("模板异常，请检查模板里是否有Config工作表！");

            Hashtable hsTables = new Hashtable();//数据源list
            Hashtable hsVars = new Hashtable();//内存变量list 如#var rec=record
            Hashtable hsConstants = new Hashtable();//常量变更list  如#set fixLines=3
            Hashtable hsForeach = new Hashtable();//内存变量遍历表  如#foreach r in rec
            // htRecordSetting keys are "var.Column", e.g. "rec.Amount", and its values come from
            // the table's first row. htMergeSetting maps each #foreach name to its whole
            // DataTable.
            Hashtable htRecordSetting = new Hashtable();//过程对象， record为键值
            Hashtable htMergeSetting = new Hashtable();//过程对象， merge为键值

            // Keys are "row,column,guid" strings and values are the cell's style when it was
            // registered. The GUID part only keeps keys unique; the final pass reads the first two
            // parts.
            Hashtable htFixUnlock = new Hashtable();//单格解锁

            // alLines holds the index of each template row; htTake maps that index to the
            // DataTable its copies are filled from.
            ArrayList alLines = new ArrayList();
            Hashtable htTake = new Hashtable();
            Hashtable htAppendLines = new Hashtable();

            //保存数据源
            if (dsResult != null && dsResult.Tables.Count > 0) {
                // Tables are keyed by TableName, and #var directives refer to them by these names.
                // Two tables with the same name make Hashtable.Add throw.
                for (int l = 0; l < dsResult.Tables.Count; l++) {
                    hsTables.Add(dsResult.Tables[l].TableName, dsResult.Tables[l]);
                }
            }


            // Scans Config row by row, left to right. A directive that is acted on ends its row
            // through break, so a row yields at most one directive, except that a repeated #set is
            // skipped and the scan moves on. A #foreach must come after the #var it names, because
            // hsVars is checked at the moment the directive is read.
            for (int rowIndex = 0; rowIndex <= sheetConfig.LastRowNum; rowIndex++) {
                IRow row = sheetConfig.GetRow(rowIndex);
                if (row != null) {
                    for (int colIndex = 0; colIndex < sheetConfig.GetRow(rowIndex).LastCellNum; colIndex++) {
                        ICell cell = sheetConfig.GetRow(rowIndex).GetCell(colIndex);
                        // Directives are text, so cells of other types are passed over.
                        if (cell != null && cell.CellType == CellType.String) {

                            //变量定义
                            if (cell.StringCellValue.IndexOf("#var") != -1) {
                                // The text is split at the first '=', e.g. "#var rec = Orders"
                                // gives rec → Orders. IndexOf finds the directive anywhere in the
                                // cell. A cell without '=' makes Substring throw.
                                string vardata = cell.StringCellValue.Replace("#var", "").Trim();
                                string varName = vardata.Substring(0, vardata.IndexOf("=")).Trim();
                                string varTableName = vardata.Substring(vardata.IndexOf("=") + 1).Trim();
                                if (hsTables.ContainsKey(varTableName)) {
                                    // A repeated variable name makes Hashtable.Add throw here;
                                    // nothing catches it.
                                    hsVars.Add(varName, varTableName);
                                } else {
                                    throw new Exception("#var指令定义的表变量在数据源中不存在!");
                                }
                                break;
                            }

                            //内存变量遍历定义
                            if (cell.StringCellValue.IndexOf("#foreach") != -1) {
                                // The text is split at the first " in " with its spaces, e.g.
                                // "#foreach r in rec" gives r → rec. The right side must be a #var
                                // name, not a table name.
                                string vardata = cell.StringCellValue.Replace("#foreach", "").Trim();
                                string varName = vardata.Substring(0, vardata.IndexOf(" in ")).Trim();
                                string varTableName = vardata.Substring(vardata.IndexOf(" in ") + 4).Trim();
                                if (hsVars.ContainsKey(varTableName)) {
                                    hsForeach.Add(varName, varTableName);
                                } else {
                                    throw new Exception("#foreach遍历的表对象未定义!");
                                }
                                break;
                            }

                            //常量变量定义
                            if (cell.StringCellValue.IndexOf("#set") != -1) {
                                // The value is kept as text; fixLines and lastAppendRows are the
                                // names read later. The first definition of a name wins. A repeat
                                // is skipped without a break, so the scan goes on to the next
                                // cell.
                                string vardata = cell.StringCellValue.Replace("#set", "").Trim();
                                string varName = vardata.Substring(0, vardata.IndexOf("=")).Trim();
                                string varValue = vardata.Substring(vardata.IndexOf("=") + 1).Trim();
                                if (!hsConstants.ContainsKey(varName)) {
                                    hsConstants.Add(varName, varValue);
                                    break;
                                }
                            }
                        }
                    }
                }

            }

            //对象赋值
            if (htRecordSetting.Count == 0 && htMergeSetting.Count == 0) {
                // For each table, the first #var found that names it, in Hashtable order, gets one
                // entry per column from row 0. So with #var rec=Orders, {$rec.Amount} reads
                // Orders.Rows[0]["Amount"]. A table with no rows adds no entries, and its
                // single-tag {$ cells are later cleared.
                foreach (DictionaryEntry de in hsTables) {
                    foreach (DictionaryEntry vde in hsVars) {
                        try {
                            if (vde.Value.ToString() == de.Key.ToString()) {
                                DataTable dt = de.Value as DataTable;
                                if (dt != null && dt.Rows.Count > 0) {

                                    for (int j = 0; j < dt.Columns.Count; j++) {
                                        htRecordSetting.Add(vde.Key?.ToString() + "." + dt.Columns[j].ColumnName, dt.Rows[0][j]);
                                    }
                                }
                                // Only one variable per table is filled, even if several #var
                                // lines name it; the others get no record entries.
                                break;
                            }
                        } catch {
                        }
                    }

                    // Links each #foreach name to the table behind its variable. GetKeyFromValue
                    // returns the variable that names this table, so with #var rec=Orders and
                    // #foreach r in rec, htMergeSetting["r"] becomes the Orders table. When
                    // several variables name the same table, only the one GetKeyFromValue returns
                    // is matched.
                    foreach (DictionaryEntry vde in hsForeach) {
                        try {
                            if (vde.Value.ToString() == GetKeyFromValue(hsVars, de.Key).ToString()) {
                                htMergeSetting.Add(vde.Key, de.Value as DataTable);
                            }
                        } catch {
                        }
                    }
                }
            }

            //调用

            for (int rowIndex = 0; rowIndex <= sheetContent.LastRowNum; rowIndex++) {
                // Scans Content row by row. Every non-null cell visited is locked, so under
                // protection only cells restyled by the unlock pass stay editable. Only string
                // cells are checked for tags.
                IRow row = sheetContent.GetRow(rowIndex);
                if (row != null) {
                    for (int colIndex = 0; colIndex < sheetContent.GetRow(rowIndex).LastCellNum; colIndex++) {
                        ICell cell = sheetContent.GetRow(rowIndex).GetCell(colIndex);
                        if (cell != null) {

                            // The flag is set on the cell's style object, which other cells can
                            // share. The unlock pass therefore builds new styles rather than
                            // changing these.
                            cell.CellStyle.IsLocked = true;

                            string value = string.Empty;
                            if (cell.CellType == CellType.String) {
                                value = cell.StringCellValue;
                            }

                            //替换过程标签,(一般过程都是一行)
                            if (value.IndexOf("{$") != -1) {
                                // Captures the text between "{$" and the next "}". For example,
                                // "Total: {$rec.Amount}" gives "rec.Amount". The lazy match stops
                                // at the first closing brace.
                                Regex regex = new Regex(@"(?<=\{\$)[^}]+?(?=\})");
                                MatchCollection ms = regex.Matches(value);
                                if (ms.Count > 0) {
                                    //单记录 处理
                                    var key = ms[0].Groups[0].Value;
                                    //重置
                                    if (ms.Count == 1 && value == "{$" + key + "}") {
                                        // A cell that is exactly one tag keeps the field's type.
                                        // Decimal, int, long and double values become numeric
                                        // cells and bools become boolean cells. Byte arrays become
                                        // pictures, dates become yyyy-MM-dd text, and other types
                                        // such as float become ToString text. A missing key, null
                                        // or DBNull clears the cell.
                                        try {
                                            object fieldValue = htRecordSetting[key];
                                            if (fieldValue != null && fieldValue != DBNull.Value) {
                                                if (fieldValue is string) {
                                                    cell.SetCellValue(fieldValue.ToString());
                                                } else if (fieldValue is decimal || fieldValue is int || fieldValue is long || fieldValue is double) {
                                                    cell.SetCellValue(Convert.ToDouble(fieldValue));
                                                } else if (fieldValue is bool) {
                                                    cell.SetCellValue(Convert.ToBoolean(fieldValue));
                                                } else if (fieldValue is byte[]) {  //图片格式、先读取出其格式，然后转成IO对象读取
                                                    PictureType format = ExcelHandler.GetImageFormat(fieldValue as byte[]);
                                                    // GetImageFormat returns PictureType.None for
                                                    // bytes it cannot read as a picture. No picture is
                                                    // added then, but the cell is still cleared.
                                                    if (format != PictureType.None) {
                                                        // The picture is anchored to this cell with zero
                                                        // offsets, and Resize sets it to the image's own
                                                        // size, so it can spread over neighbouring cells.
                                                        int imgId = workbook.AddPicture(fieldValue as byte[], format);
                                                        IClientAnchor anchor;
                                                        if (cell is HSSFCell)
                                                            anchor = new HSSFClientAnchor(0, 0, 0, 0, colIndex, rowIndex, colIndex, rowIndex);
                                                        else
                                                            anchor = new XSSFClientAnchor(0, 0, 0, 0, colIndex, rowIndex, colIndex, rowIndex);
                                                        // Excel neither moves nor resizes the picture when
                                                        // the rows or columns around it change size.
                                                        anchor.AnchorType = NPOI.SS.UserModel.AnchorType.DontMoveAndResize;
                                                        //插入到任意单元格
                                                        sheetContent.CreateDrawingPatriarch().CreatePicture(anchor, imgId).Resize();
                                                    }
                                                    //删除原格子
                                                    cell.SetCellValue(string.Empty);
                                                } else if (fieldValue is DateTime) {
                                                    cell.SetCellValue(fieldValue.ToDateTime().ToString("yyyy-MM-dd"));
                                                } else {
                                                    cell.SetCellValue(fieldValue.ToString());
                                                }
                                            } else {
                                                cell.SetCellValue(string.Empty);
                                            }
                                        } catch {
                                        }
                                    } else {

                                        // Mixed text such as "Qty {$rec.Qty} of {$rec.Total}" is
                                        // rebuilt as one string, with each tag replaced by its
                                        // field's text. The result is written as a text cell even
                                        // when every part is a number.
                                        foreach (Match mk in ms) {
                                            key = mk.Groups[0].Value.Replace(":unlock", string.Empty);
                                            // ":unlock" anywhere in the cell registers the cell
                                            // once and strips every ":unlock" from value, so later
                                            // matches do not register it again. The strip must
                                            // come before the Replace below, because key has lost
                                            // ":unlock" and must match the text in value.
                                            if (value.IndexOf(":unlock}") != -1) {
                                                htFixUnlock.Add(rowIndex.ToString() + "," + colIndex.ToString() + "," + Guid.NewGuid().ToString(), cell.CellStyle);
                                                value = value.Replace(":unlock", string.Empty);
                                            }
                                            // When the cell text contains ".blank" anywhere, each
                                            // tag in the cell is removed instead of filled.
                                            if (value.IndexOf(".blank") != -1)
                                                value = value.Replace("{$" + key + "}", string.Empty);
                                            else {
                                                object fieldValue = null;
                                                try {
                                                    fieldValue = htRecordSetting[key];

                                                    if (fieldValue is byte[]) {  //图片格式、先读取出其格式，然后转成IO对象读取
                                                        PictureType format = ExcelHandler.GetImageFormat(fieldValue as byte[]);
                                                        if (format != PictureType.None) {
                                                            int imgId = workbook.AddPicture(fieldValue as byte[], format);
                                                            IClientAnchor anchor;
                                                            if (cell is HSSFCell)
                                                                anchor = new HSSFClientAnchor(0, 0, 0, 0, colIndex, rowIndex, colIndex, rowIndex);
                                                            else
                                                                anchor = new XSSFClientAnchor(0, 0, 0, 0, colIndex, rowIndex, colIndex, rowIndex);
                                                            //插入到任意单元格
                                                            sheetContent.CreateDrawingPatriarch().CreatePicture(anchor, imgId).Resize();
                                                        }
                                                        // A picture field leaves no text; the image is drawn
                                                        // over the cell instead.
                                                        fieldValue = string.Empty;
                                                    } else if (fieldValue is DateTime) {
                                                        fieldValue = fieldValue.ToDateTime().ToString("yyyy-MM-dd");
                                                    }
                                                } catch {
                                                }

                                                // Replace swaps every copy of this tag in the cell,
                                                // so a tag repeated in one cell is filled in one
                                                // step.
                                                value = value.Replace("{$" + key + "}", fieldValue.ToStringHasNull());
                                            }
                                        }
                                        cell.SetCellValue(value);
                                    }
                                }
                            }

                            // {! tags mark a template row that is repeated once for each row of a
                            // #foreach table. The row is recorded once, on its first tag, and its
                            // table is chosen from that tag's object name. The break then skips
                            // the rest of the row, so cells to its right are neither locked nor
                            // checked for {$ tags here; insertRow handles them as template cells.
                            if (value.IndexOf("{!") != -1) {

                                Regex regex = new Regex(@"(?<=\{\!)[^}]+?(?=\})");
                                MatchCollection ms = regex.Matches(value);
                                bool bmatch = false;
                                string objname = string.Empty;
                                // Only the first tag decides. If it names no #foreach the method
                                // throws. Later tags in the row are not checked, because every tag
                                // in the row is filled from the one table.
                                foreach (Match mk in ms) {
                                    objname = mk.Groups[0].Value.Split('.')[0];
                                    if (hsForeach.ContainsKey(objname)) {
                                        bmatch = true;
                                        break;
                                    } else {
                                        throw new Exception("{!对象未在#foreach指令中定义!");
                                    }
                                }
                                if (bmatch) {
                                    alLines.Add(rowIndex);
                                    htTake.Add(rowIndex, htMergeSetting[objname] as DataTable);
                                    break;
                                }
                            }
                        }



                    }
                }
            }

            // Sorted ascending so the loop below can walk it from the bottom.
            alLines.Sort();

            // fixLines sets the minimum number of copies per template row; at 0 there is one copy
            // per data row. lastAppendRows "1" rounds the count up to a multiple of fixLines (see
            // insertRow). A non-numeric fixLines makes Convert.ToInt32 throw.
            int fixLines = 0;
            bool lastAppendRows = false;
            if (hsConstants.ContainsKey("fixLines"))
                fixLines = Convert.ToInt32(hsConstants["fixLines"].ToString());
            if (hsConstants.ContainsKey("lastAppendRows"))
                lastAppendRows = hsConstants["lastAppendRows"].ToString() == "1";

            //forearch

            for (int j = alLines.Count - 1; j >= 0; j--) {
                // Expanding from the lowest template row upward keeps the indexes of the rows
                // above valid, because inserting only moves rows below the one being expanded.
                int iRow = Convert.ToInt32(alLines[j].ToString());

                insertRow(htFixUnlock, iRow, sheetContent, htTake[iRow] as DataTable, fixLines, lastAppendRows);
            }

            string tmpFile = DateTime.Now.ToString("yyyyMMddHHmmss") + new Random().Next(100, 999).ToString();

            if (!StringExt.IsEmpty(path)) tmpFile = path;

            #region 移除{!,过程标签

            //替换过程标签

            for (int rowcnt = 0; rowcnt < sheetContent.LastRowNum; rowcnt++) {

                // The loop stops before LastRowNum, so the sheet's last row is never examined.
                // insertRow always leaves at least one row under a template row, which keeps
                // template rows inside this range.
                if (sheetContent.GetRow(rowcnt) != null) {
                    for (int colnum = 0; colnum < sheetContent.GetRow(rowcnt).LastCellNum; colnum++) {
                        if (sheetContent.GetRow(rowcnt).GetCell(colnum) != null) {
                            string value = string.Empty;
                            if (sheetContent.GetRow(rowcnt).GetCell(colnum).CellType == CellType.String) {
                                value = sheetContent.GetRow(rowcnt).GetCell(colnum).StringCellValue;
                            }

                            if (!string.IsNullOrEmpty(value)) {
                                // Any row that still holds "{!" text at this point is deleted;
                                // normally these are the template rows, since copies carry filled
                                // values.
                                if (value.IndexOf("{!") != -1) {
                                    try {
                                        // Deletes the template row by shifting the rows below it
                                        // up by one. rowcnt-- then re-reads the same index, which
                                        // now holds the next row; a failed shift moves on instead.
                                        // NPOI's ShiftRows drops the merged regions of the rows it
                                        // moves and of the deleted row, so the regions below it are
                                        // moved here and those reaching over it lose that row.
                                        List<int> below = Enumerable.Range(0, sheetContent.NumMergedRegions).Where(m => sheetContent.GetMergedRegion(m).LastRow > rowcnt).ToList();
                                        List<NPOI.SS.Util.CellRangeAddress> moved = below.Select(sheetContent.GetMergedRegion).ToList();
                                        sheetContent.RemoveMergedRegions(below);
                                        sheetContent.ShiftRows(rowcnt + 1, sheetContent.LastRowNum, -1, true, false);
                                        foreach (NPOI.SS.Util.CellRangeAddress range in moved) sheetContent.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(range.FirstRow > rowcnt ? range.FirstRow - 1 : range.FirstRow, range.LastRow - 1, range.FirstColumn, range.LastColumn));
                                        rowcnt--;
                                    } catch {
                                    }

                                    break;
                                }
                            }

                        }
                    }
                }
            }

            #endregion

            #region 在其它的sheet页将设置放进空sheet以后。处理CONFIG

            // Only cells whose style ends up unlocked stay editable in Excel; every cell visited
            // during the Content scan was locked.
            if (!allowEditExcel) {
                sheetContent.ProtectSheet(protectString);
            }

            // Tells Excel to recalculate all formulas on open, since inserted rows and copied
            // formulas leave the stored results stale.
            sheetContent.ForceFormulaRecalculation = true;


            workbook.SetSheetName(workbook.GetSheetIndex(sheetContent), "Sheet1");
            // The Content sheet is renamed "Sheet1" just above, so it is never removed here.
            if (workbook.GetSheetIndex("Config") >= 0)
                workbook.RemoveSheetAt(workbook.GetSheetIndex("Config"));
            // A sheet with this exact name is removed too, if the template has one.
            if (workbook.GetSheetIndex("标签对照表") >= 0)
                workbook.RemoveSheetAt(workbook.GetSheetIndex("标签对照表"));

            // Builds a new unlocked style for each registered cell from its saved style. Only
            // borders, data format, vertical alignment and font are copied, so fill, horizontal
            // alignment and wrapping fall back to defaults. One new style is created per entry.
            foreach (DictionaryEntry de in htFixUnlock) {
                ICellStyle style = workbook.CreateCellStyle();
                style.BorderBottom = (de.Value as ICellStyle).BorderBottom;
                style.BorderLeft = (de.Value as ICellStyle).BorderLeft;
                style.BorderRight = (de.Value as ICellStyle).BorderRight;
                style.BorderTop = (de.Value as ICellStyle).BorderTop;
                style.DataFormat = (de.Value as ICellStyle).DataFormat;
                style.VerticalAlignment = (de.Value as ICellStyle).VerticalAlignment;
                style.SetFont((de.Value as ICellStyle).GetFont(workbook));
                style.IsLocked = false;

                // Parts 0 and 1 are the final row and column. Cells below a template row were
                // moved by MoveUnlockCells: a cell registered at row 10, under a template at row 4
                // with 3 copies, ends at row 12.
                string[] loc = de.Key.ToString().Split(new char[] { ',' });
                int rowIndex = Convert.ToInt32(loc[0]);
                int colIndex = Convert.ToInt32(loc[1]);
                sheetContent.GetRow(rowIndex).GetCell(colIndex).CellStyle = style;
            }

            // Closes the stream that was passed in, so a caller must not reuse it after Execute
            // returns.
            file.Close();

            #endregion

            // The workbook is only built in memory; writing it out is left to the caller.
            return workbook;

        }

        /// <summary>
        /// Reads the template file fully into memory and takes the format from its extension.
        /// "book.xlsx" gives "xlsx" and the XSSF reader; any other extension gives the HSSF one.
        /// The file handle is released before the workbook is built.
        /// </summary>
        public static IWorkbook ExprotExcel(DataSet sourceData, string filePath) {
            IWorkbook workbook = null;
            //循环保存用FileMode.Append方式
            FileStream templateFile = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            byte[] templateFileBuffer = new byte[templateFile.Length];
            templateFile.Read(templateFileBuffer, 0, templateFileBuffer.Length);

            templateFile.Close();
            templateFile.Dispose();

            string excelType = Path.GetExtension(filePath)?.TrimStart('.');
            workbook = ExcelHandler.Export(templateFileBuffer, sourceData, excelType);
            return workbook;
        }



        /// <summary>
        /// Returns the NPOI picture type for JPEG, PNG, WMF, EMF or an in-memory bitmap. Unreadable
        /// bytes or any other format give PictureType.None.
        /// </summary>
        public static PictureType GetImageFormat(byte[] bytes) {
            // Any exception, from null bytes or from data Image.FromStream cannot decode, is
            // caught and gives None. The decoded image is disposed by the using block; only its
            // RawFormat is read.
            try {
                MemoryStream ms = new MemoryStream(bytes);
                ms.Position = 0;
                using (Image img = Image.FromStream(ms)) {
                    if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg)) {
                        return PictureType.JPEG;
                    } else if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png)) {
                        return PictureType.PNG;
                    } else if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Wmf)) {
                        return PictureType.WMF;
                    } else if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Emf)) {
                        return PictureType.EMF;
                    } else if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.MemoryBmp)) {
                        // An in-memory bitmap is reported to NPOI as PICT.
                        return PictureType.PICT;
                    }
                }
                ms.Close();
            } catch { }
            return PictureType.None;
        }

        /// <summary>
        /// Password passed to ProtectSheet when allowEditExcel is false; unprotecting the sheet in
        /// Excel needs the same text.
        /// </summary>
        static string protectString = "SHEET_PROTECTION_PASSWORD";
        /// <summary>
        /// 设置单元款格式
        /// </summary>
        /// <param name="hssfworkbook"></param>
        /// <returns></returns>
        private static HSSFCellStyle getCellStyle(HSSFWorkbook hssfworkbook) {
            // Each call adds a new style to the workbook, with thin lines on all four borders and
            // every other attribute at its default.
            HSSFCellStyle cellStyle = hssfworkbook.CreateCellStyle() as HSSFCellStyle;
            cellStyle.BorderBottom = BorderStyle.Thin;
            cellStyle.BorderLeft = BorderStyle.Thin;
            cellStyle.BorderRight = BorderStyle.Thin;
            cellStyle.BorderTop = BorderStyle.Thin;
            return cellStyle;
        }

        /// <summary>
        /// 逆向根据值取键
        /// </summary>
        /// <param name="target"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static object GetKeyFromValue(Hashtable target, object value) {
            // Compares the ToString forms of values and returns the first matching key in
            // Hashtable enumeration order, which is not defined. It returns an empty string when
            // nothing matches.
            foreach (DictionaryEntry de in target) {
                if (de.Value.ToString() == value.ToString()) return de.Key;
            }
            return "";
        }

        public delegate void CreatePaperHandler(string paperName);
        /// <summary>
        /// 插入记录行及记录
        /// </summary>
        /// <param name="startRow"></param>
        /// <param name="sheet"></param>
        /// <param name="srcData"></param>
        private static void insertRow(Hashtable unlockcells, int startRow, ISheet sheet, DataTable srcData, int fixlines, bool lastAppendRows = false) {
            // srcRow is the template row, and insertRows is the number of copies placed under it:
            // at least fixlines, and at least one per data row. With fixlines 5, 2 data rows give
            // 5 copies and 12 give 12; with lastAppendRows as well, 12 rounds up to 15. Copies
            // past the last data row get style, type and merges but no value.
            IRow srcRow = sheet.GetRow(startRow);
            int insertRows = fixlines;

            if (insertRows < srcData.Rows.Count) insertRows = srcData.Rows.Count;

            if (lastAppendRows && fixlines > 0) {
                // For example, fixlines 3 and 7 rows: 7 % 3 = 1, so 2 are added, giving 9.
                if (insertRows % fixlines != 0) insertRows += fixlines - (insertRows % fixlines); //补足为FIXLINES的倍数
            }

            // Called before any row moves, so the stored positions are still the pre-insert ones
            // that it adjusts.
            MoveUnlockCells(unlockcells, startRow, insertRows);

            // When the template is the last row, a row 1 twip high is added under it. The
            // ShiftRows range below then starts at an existing row, and the template row is not
            // left last, where Execute's deletion pass would never reach it.
            if (startRow >= sheet.LastRowNum) {
                IRow srcLastRow = sheet.CreateRow(sheet.LastRowNum + 1);
                srcLastRow.Height = 1;
            }

            // Moves everything under the template row down by insertRows to make room. Merged
            // regions are not shifted here; CheckAndMerged adds new ones for each created row.
            sheet.ShiftRows(startRow + 1, sheet.LastRowNum, insertRows, true, false);
            for (int i = 0; i < insertRows; i++) {

                // Copy i goes to startRow + i + 1, directly under the template or the previous
                // copy, and takes the template's row height.
                IRow dstRow = sheet.CreateRow(startRow + i + 1);
                dstRow.Height = srcRow.Height;

                // A column of the template row without a cell is copied as a blank cell.
                for (int j = srcRow.FirstCellNum; j < srcRow.LastCellNum; j++) {
                    ICell cell = srcRow.GetCell(j, MissingCellPolicy.CREATE_NULL_AS_BLANK);
                    ICell dstCell = dstRow.CreateCell(j);
                    dstCell.CellStyle = cell.CellStyle;

                    dstCell.SetCellType(cell.CellType);

                    //合并判断
                    CheckAndMerged(sheet, startRow, j, insertRows, startRow + i + 1);
                    //赋记录值

                    if (i >= srcData.Rows.Count) continue;

                    // Reached only for copies that have a data row. GetCellValueToString yields ""
                    // for formula and blank cells, so formulas always go to the CopyFormula
                    // branch.
                    string value = GetCellValueToString(cell);
                    if (value.IndexOf("{!") != -1) {

                        // Each tag has the form object.field. The field is the DataTable column
                        // read from row i; the object name only has to match the text, since
                        // Execute fixed one table per row. A tag with no dot makes Split('.')[1]
                        // throw outside any catch.
                        Regex regex = new Regex(@"(?<=\{\!)[^}]+?(?=\})");
                        MatchCollection ms = regex.Matches(value);
                        if (ms.Count > 0) {
                            //单记录 处理
                            string objname = ms[0].Groups[0].Value.Split('.')[0];
                            string fieldname = ms[0].Groups[0].Value.Split('.')[1];
                            //重置

                            if (ms.Count == 1 && value == "{!" + objname + "." + fieldname + "}") {
                                // Types are handled as in Execute's {$ case, but without pictures,
                                // so a byte array is written as its ToString text. A missing
                                // column throws inside the try and leaves the copy blank.
                                try {
                                    object fieldValue = srcData.Rows[i][fieldname];

                                    if (fieldValue != null && fieldValue != DBNull.Value) {
                                        if (fieldValue is string) {
                                            dstCell.SetCellValue(fieldValue.ToString());
                                        } else if (fieldValue is decimal || fieldValue is int || fieldValue is long || fieldValue is double) {
                                            dstCell.SetCellValue(Convert.ToDouble(fieldValue));
                                        } else if (fieldValue is bool) {
                                            dstCell.SetCellValue(Convert.ToBoolean(fieldValue));
                                        } else if (fieldValue is DateTime) {
                                            dstCell.SetCellValue(Convert.ToDateTime(fieldValue).ToString("yyyy-MM-dd"));
                                        } else {
                                            dstCell.SetCellValue(fieldValue.ToString());
                                        }
                                    } else {
                                        dstCell.SetCellValue(string.Empty);
                                    }
                                } catch {
                                }
                            } else {

                                // Every tag is filled from row i and the result is written as
                                // text. A missing column turns its tag into empty text.
                                foreach (Match mk in ms) {
                                    objname = mk.Groups[0].Value.Split('.')[0];
                                    fieldname = mk.Groups[0].Value.Split('.')[1].Replace(":unlock", string.Empty);
                                    if (value.IndexOf(":unlock}") != -1) {
                                        value = value.Replace(":unlock", string.Empty);
                                        // The cell is registered under startRow + i. The GUID
                                        // suffix lets the same cell be added more than once
                                        // without a duplicate-key error.
                                        unlockcells.Add((startRow + i).ToString() + "," + j.ToString() + "," + Guid.NewGuid().ToString(), dstCell.CellStyle);
                                    }
                                    // Only a tag whose field is "blank" in any case is removed:
                                    // "{!r.blank}" vanishes while the other tags in the cell are
                                    // still filled.
                                    if (fieldname.ToLower() == "blank")
                                        value = value.Replace("{!" + objname + "." + fieldname + "}", string.Empty);
                                    else {
                                        string currVal = string.Empty;
                                        try {
                                            if (srcData.Rows[i][fieldname] is DateTime) currVal = srcData.Rows[i][fieldname].ToDateTime().ToString("yyyy-MM-dd"); else currVal = srcData.Rows[i][fieldname].ToStringHasNull();
                                        } catch {
                                        }
                                        value = value.Replace("{!" + objname + "." + fieldname + "}", currVal);
                                    }
                                }

                                dstCell.SetCellValue(value);
                            }
                        }


                    } else if (cell.CellType == CellType.Formula) {
                        // Copy i sits i + 1 rows below the template, so relative row references
                        // move by i + 1. For example, =B5*C5 on the template becomes =B7*C7 in the
                        // second copy.
                        CopyFormula(cell, dstCell, i + 1);
                    } else {
                        // Other cells are written as strings, so a numeric template cell holding 3
                        // becomes the text "3" in every copy.
                        dstCell.SetCellValue(value);
                    }

                }
            }
        }

        /// <summary>
        /// Cells queued for unlocking below the template row end up insertRows - 1 rows lower, once
        /// the rows are inserted and the template row is deleted.
        /// </summary>
        internal static void MoveUnlockCells(Hashtable unlockcells, int startRow, int insertRows) {
            // Keys are copied to a list first, so entries can be removed and re-added while
            // looping. Only rows strictly below startRow move. For example, startRow 4 with
            // insertRows 3 turns "10,2,g" into "12,2,g"; with insertRows 0 the shift is -1,
            // matching the deletion alone.
            foreach (string key in unlockcells.Keys.Cast<string>().ToList()) {
                string[] loc = key.Split(',');
                if (Convert.ToInt32(loc[0]) > startRow) {
                    object style = unlockcells[key];
                    unlockcells.Remove(key);
                    unlockcells.Add((Convert.ToInt32(loc[0]) + insertRows - 1) + "," + loc[1] + "," + loc[2], style);
                }
            }
        }

        /// <summary>
        /// Copies a template cell's formula to the cell rowsDown rows below it, moving its relative
        /// references by the same number of rows.
        /// </summary>
        internal static void CopyFormula(ICell from, ICell to, int rowsDown) {
            IWorkbook workbook = from.Sheet.Workbook;
            // Parsing needs the evaluation workbook of the matching format. Any workbook that is
            // not HSSF is cast to XSSFWorkbook, so other implementations throw
            // InvalidCastException.
            IFormulaParsingWorkbook parsing = workbook is HSSFWorkbook hssf ? HSSFEvaluationWorkbook.Create(hssf) : XSSFEvaluationWorkbook.Create((XSSFWorkbook)workbook);
            int sheetIndex = workbook.GetSheetIndex(from.Sheet);
            // The formula is parsed into tokens for the template's sheet and shifted as if its row
            // were copied rowsDown rows down; absolute references such as $B$5 stay put. The
            // tokens are then rendered back into formula text.
            Ptg[] ptgs = FormulaParser.Parse(from.CellFormula, parsing, FormulaType.Cell, sheetIndex);
            FormulaShifter.CreateForRowCopy(sheetIndex, from.Sheet.SheetName, from.RowIndex, from.RowIndex, rowsDown, workbook.SpreadsheetVersion).AdjustFormula(ptgs, sheetIndex);
            to.SetCellFormula(FormulaRenderer.ToFormulaString((IFormulaRenderingWorkbook)parsing, ptgs));
        }

        /// <summary>
        /// 根据行列获取合并区域(可用于修改指定区域的边框颜色，为了减少循环所以将此使能写在一个方法）
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        /// <param name="range"></param>
        /// <param name="isByRowMerged"></param>
        private static void GetMergedInfo(ISheet sheet, int rowIndex, int colIndex, out NPOI.SS.Util.CellRangeAddress range, out bool isByRowMerged) {
            // Linear scan over all merged regions. It returns the first region that contains the
            // cell, or null and false when none does.
            isByRowMerged = false;
            range = null;
            int regionCounts = sheet.NumMergedRegions;
            for (int i = 0; i < regionCounts; i++) {
                NPOI.SS.Util.CellRangeAddress curRange = sheet.GetMergedRegion(i);
                if (curRange != null && rowIndex >= curRange.FirstRow && rowIndex <= curRange.LastRow && colIndex >= curRange.FirstColumn && colIndex <= curRange.LastColumn) {
                    range = curRange;
                    isByRowMerged = true;
                    break;
                }
            }
        }

        /// <summary>
        /// 检查当前单元格是否处于合并区域范围，如果处于合并区域则执行单元格合并
        /// </summary>
        /// <param name="sheet">目标sheet</param>
        /// <param name="rowIndex">当前行号</param>
        /// <param name="colIndex">当前列号</param>
        /// <param name="addRows">每次循环迭加行数</param>
        private static void CheckAndMerged(ISheet sheet, int rowIndex, int colIndex, int addRows, int currRows) {
            NPOI.SS.Util.CellRangeAddress range;
            bool isByRowMerged = false;
            // The region is looked up on the template row, not on the new row, so every copy
            // follows the template's merge layout.
            GetMergedInfo(sheet, rowIndex, colIndex, out range, out isByRowMerged);

            // Only the region's first column adds it, so each new row gets it once.
            if (isByRowMerged && colIndex == range.FirstColumn) {
                if (range.FirstRow != range.LastRow) {
                    // The template cell is part of a merge spanning several rows. On the first new
                    // row the region is stretched down over the addRows new rows: rows 3..5 with
                    // addRows 4 give rows 3..9, and rows 3..8 once the template row is deleted.
                    if (currRows == rowIndex + 1) {
                        // FindIndex locates the region's current index by its address text, so it
                        // can be removed before the stretched one is added.
                        sheet.RemoveMergedRegion(sheet.MergedRegions.FindIndex(r => r.FormatAsString() == range.FormatAsString()));
                        sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(range.FirstRow, range.LastRow + addRows, range.FirstColumn, range.LastColumn));
                    }
                } else {
                    // A single-row merge on the template row is repeated on each new row. For
                    // example, columns B:D merged on the template are merged on every copy,
                    // padding copies included.
                    sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(currRows, currRows, range.FirstColumn, range.LastColumn));
                }
            }
        }

        /// <summary>
        /// 获取单元格类型
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        private static string GetCellValueToString(ICell cell) {
            // Numbers in the General format (index 0) give the raw double's text; other formats
            // use NPOI's ICell.ToString. Errors give the error code value. Formula and blank cells
            // fall through to default and return an empty string. Every result is trimmed.
            string strCell = string.Empty;
            if (cell == null)
                return string.Empty;
            switch (cell.CellType) {
                case CellType.String:
                    strCell = cell.StringCellValue.ToStringHasNull();
                    break;
                case CellType.Numeric:
                    if(cell.CellStyle.DataFormat == 0){
                        strCell = cell.NumericCellValue.ToStringHasNull();
                    }else{
                        strCell = cell.ToString();
                    }

                    break;
                case CellType.Boolean:
                    strCell = cell.BooleanCellValue.ToStringHasNull();
                    break;
                case CellType.Error:
                    strCell = cell.ErrorCellValue.ToStringHasNull();
                    break;
                default:
                    break;
            }
            return strCell.Trim();
        }

        #region 添加默认数据

        /// <summary>
        /// 添加列--打印日期
        /// <param name="dt">实体</param>
        public static DataTable AddColunmnPrintDate(DataTable dt) {
            //批业务单填写时间赋值
            dt.Columns.Add("Today", typeof(string));
            // Only row 0 is set, because a {$var.Today} tag reads only the first row; later rows
            // stay DBNull. The table must not already have a Today column, or Columns.Add throws.
            if (dt.Rows.Count > 0) {
                dt.Rows[0]["Today"] = DateTime.Now.ToString("yyyy-MM-dd");
            }
            return dt;
        }

        /// <summary>
        /// 添加行号到列
        /// <param name="dtLine">实体集合</param>
        public static DataTable AddColumnRowID(DataTable dtLine) {
            //第一列添加 行号
            if (dtLine != null && dtLine.Rows.Count > 0) {
                // Adds a text column RowID numbered 1..n in row order, usable as {!r.RowID} in a
                // repeated row. The int is stored as text because the column is typed string. Null
                // or empty tables come back unchanged.
                DataColumn dcRowID = new DataColumn();
                dcRowID.DataType = Type.GetType("System.String");
                dcRowID.ColumnName = "RowID";
                dtLine.Columns.Add(dcRowID);
                int index = 0;
                foreach (DataRow dr in dtLine.Rows) {
                    dtLine.Rows[index]["RowID"] = index + 1;
                    index += 1;
                }
            }
            return dtLine;
        }
        public static DataTable AddColumnInformation(DataTable dtLine, string name, string infor) {
            //第一列添加 行号
            if (dtLine != null && dtLine.Rows.Count > 0) {
                // Appends a string column called name after the existing ones and puts infor in
                // every row. AddInformation fills only row 0; this method fills every row, which
                // suits {! tags that read each row.
                DataColumn dcRowID = new DataColumn();
                dcRowID.DataType = Type.GetType("System.String");
                dcRowID.ColumnName = name;
                dtLine.Columns.Add(dcRowID);
                int index = 0;
                foreach (DataRow dr in dtLine.Rows) {
                    dtLine.Rows[index][name] = infor;
                    index += 1;
                }
            }
            return dtLine;
        }

        //添加列
        public static DataTable AddInformation(DataTable dt, string name, string infor) {
            //批业务单填写时间赋值
            dt.Columns.Add(name, typeof(string));
            // Only row 0 receives infor, which matches {$ tags. On an empty table the column is
            // still added but no value is set.
            if (dt.Rows.Count > 0) {
                dt.Rows[0][name] = infor;
            }
            return dt;
        }
        #endregion

        #region 替换页面上传的HTML中的标签信息及对空格符

        /// <summary>
        /// 替换带有标签的文本
        /// </summary>
        /// <param name="html">html源文本字符串</param>
        /// <param name="length">截取的长度</param>
        /// <returns></returns> 
        public static string ReplaceHtmlTag(string html, int length = 0) {
            // For example, "<p>a&nbsp;b</p><br/>c" becomes "ab\n\nc". The patterns are
            // case-sensitive, so "</P>" and "<BR>" are stripped without leaving a line break.
            string strText = "";
            if (!string.IsNullOrEmpty(html)) {
                // Paragraph ends and "<br>" tags, with or without attributes and slash, become line
                // breaks before the generic tag strip on the next lines. Otherwise they would be
                // removed with no break.
                strText = System.Text.RegularExpressions.Regex.Replace(html, "</p>", "\n");
                strText = System.Text.RegularExpressions.Regex.Replace(strText, "<br[^>]*>", "\n");
                strText = System.Text.RegularExpressions.Regex.Replace(strText, "<[^>]+>", "");
                // Entities such as "&nbsp;" are removed, not decoded.
                strText = System.Text.RegularExpressions.Regex.Replace(strText, "&[^;]+;", "");
            }
            // Truncation applies to the stripped text. A length of 0 or less returns the text
            // whole, and null or empty html gives "".
            if (length > 0 && strText.Length > length)
                return strText.Substring(0, length);
            else
                return strText;
        }
        #endregion

        #region 添加人民币颁

        /// <summary>
        /// 添加人名币量化表示
        /// <param name="dtMan">实体</param>
        /// <param name="colName">添加量化的列名</param>
        /// </summary>
        public static DataTable AddColumnUpperAmount(DataTable dtMan, string colName) {
            // Does nothing when colName is missing. Otherwise it adds UpperAmount with the capital
            // form of row 0's amount as the column default. An empty table or an empty row 0 value
            // leaves the column with no default.
            if (dtMan.Columns.Contains(colName)) {
                DataColumn dcChinese = new DataColumn();
                dcChinese.DataType = Type.GetType("System.String");
                dcChinese.ColumnName = "UpperAmount";
                if (dtMan.Rows.Count > 0 && !string.IsNullOrEmpty(dtMan.Rows[0][colName].ToStringHasNull())) {
                    dcChinese.DefaultValue = MoneyToUpper(dtMan.Rows[0][colName].ToStringHasNull());
                }
                dtMan.Columns.Add(dcChinese);
            }
            return dtMan;
        }

        /// <summary>
        /// 人名币量化
        public static string MoneyToUpper(string strAmount) {
            string strUpper = null;
            bool isNegative = false;
            // A leading minus is removed here and comes back as the prefix 负 on the result. An
            // empty or blank string makes Substring throw.
            if (strAmount.Trim().Substring(0, 1) == "-") {
                strAmount = strAmount.Trim().Remove(0, 1);
                isNegative = true;
            }
            string strLower = null;
            string strChar = null;
            string strUpperTemp = null;
            int i = 0;
            // The amount is rounded to two places with Math.Round's default to-even midpoint rule,
            // then padded to exactly two decimals: "1005.5" becomes "1005.50" and "7" becomes
            // "7.00". Parsing and ToString use the current culture, and the checks below look for
            // "." as the separator.
            strAmount = Math.Round(double.Parse(strAmount), 2).ToString();
            if (strAmount.IndexOf(".") > 0) {
                if (strAmount.IndexOf(".") == strAmount.Length - 2) {
                    strAmount = strAmount + "0";
                }
            } else {
                strAmount = strAmount + ".00";
            }
            strLower = strAmount;
            i = 1;
            strUpperTemp = "";
            // Walks the digits from the right. Position 1 is fen, 2 is jiao, 3 is the point (圆)
            // and 4 is units. Then 拾佰仟 follow, with 万 at 8, 亿 at 12 and 万 again at 16. Positions
            // past 16 get no unit. For "1005.50" the walk builds 壹仟零佰零拾伍圆伍角零分.
            while (i <= strLower.Length) {
                switch (strLower.Substring(strLower.Length - i, 1)) {
                    case ".":
                        strChar = "圆";
                        break;
                    case "0":
                        strChar = "零";
                        break;
                    case "1":
                        strChar = "壹";
                        break;
                    case "2":
                        strChar = "贰";
                        break;
                    case "3":
                        strChar = "叁";
                        break;
                    case "4":
                        strChar = "肆";
                        break;
                    case "5":
                        strChar = "伍";
                        break;
                    case "6":
                        strChar = "陆";
                        break;
                    case "7":
                        strChar = "柒";
                        break;
                    case "8":
                        strChar = "捌";
                        break;
                    case "9":
                        strChar = "玖";
                        break;
                }
                switch (i) {
                    case 1:
                        strChar = strChar + "分";
                        break;
                    case 2:
                        strChar = strChar + "角";
                        break;
                    case 3:
                        strChar = strChar + "";
                        break;
                    case 4:
                        strChar = strChar + "";
                        break;
                    case 5:
                        strChar = strChar + "拾";
                        break;
                    case 6:
                        strChar = strChar + "佰";
                        break;
                    case 7:
                        strChar = strChar + "仟";
                        break;
                    case 8:
                        strChar = strChar + "万";
                        break;
                    case 9:
                        strChar = strChar + "拾";
                        break;
                    case 10:
                        strChar = strChar + "佰";
                        break;
                    case 11:
                        strChar = strChar + "仟";
                        break;
                    case 12:
                        strChar = strChar + "亿";
                        break;
                    case 13:
                        strChar = strChar + "拾";
                        break;
                    case 14:
                        strChar = strChar + "佰";
                        break;
                    case 15:
                        strChar = strChar + "仟";
                        break;
                    case 16:
                        strChar = strChar + "万";
                        break;
                }
                strUpperTemp = strChar + strUpperTemp;
                i = i + 1;
            }
            // Each replacement works on the previous result, so their order matters: 零拾 and 零佰
            // must become 零 before runs of 零 are merged. The walk's 壹仟零佰零拾伍圆伍角零分 ends as 壹仟零伍圆伍角整.
            strUpperTemp = strUpperTemp.Replace("零拾", "零");
            strUpperTemp = strUpperTemp.Replace("零佰", "零");
            strUpperTemp = strUpperTemp.Replace("零仟", "零");
            strUpperTemp = strUpperTemp.Replace("零零零", "零");
            strUpperTemp = strUpperTemp.Replace("零零", "零");
            strUpperTemp = strUpperTemp.Replace("零角零分", "整");
            strUpperTemp = strUpperTemp.Replace("零分", "整");
            strUpperTemp = strUpperTemp.Replace("零角", "零");
            strUpperTemp = strUpperTemp.Replace("零亿零万零圆", "亿圆");
            strUpperTemp = strUpperTemp.Replace("亿零万零圆", "亿圆");
            strUpperTemp = strUpperTemp.Replace("零亿零万", "亿");
            strUpperTemp = strUpperTemp.Replace("零万零圆", "万圆");
            strUpperTemp = strUpperTemp.Replace("零亿", "亿");
            strUpperTemp = strUpperTemp.Replace("零万", "万");
            strUpperTemp = strUpperTemp.Replace("零圆", "圆");
            strUpperTemp = strUpperTemp.Replace("零零", "零");
            // Strips leading units left by amounts under one. "0.50" goes 零圆伍角零分 → 零圆伍角整 → 圆伍角整 →
            // 伍角整. "0.05" ends as 零伍分, then drops the leading 零 to give 伍分.
            if (strUpperTemp.Substring(0, 1) == "圆") {
                strUpperTemp = strUpperTemp.Substring(1, strUpperTemp.Length - 1);
            }
            if (strUpperTemp.Substring(0, 1) == "零") {
                strUpperTemp = strUpperTemp.Substring(1, strUpperTemp.Length - 1);
            }
            if (strUpperTemp.Substring(0, 1) == "角") {
                strUpperTemp = strUpperTemp.Substring(1, strUpperTemp.Length - 1);
            }
            if (strUpperTemp.Substring(0, 1) == "分") {
                strUpperTemp = strUpperTemp.Substring(1, strUpperTemp.Length - 1);
            }
            // Zero reduces to a lone 整 and is spelled out in full. "0.00" goes 零圆零角零分 → 零圆整 → 圆整 →
            // 整 → 零圆整.
            if (strUpperTemp.Substring(0, 1) == "整") {
                strUpperTemp = "零圆整";
            }
            strUpper = strUpperTemp;
            if (isNegative) {
                return "负" + strUpper;
            } else {
                return strUpper;
            }
        }

        #endregion
    }
}
