/*
 * Builds merge ranges and stores them in a worksheet's MergeCells element through the OpenXML SDK.
 * GetColumnName and the index overloads turn 0-based indexes into column letters and 1-based row
 * numbers, giving references such as "A1:D2". AddMergeCell and AddMergeCells find the first
 * MergeCells element or create one, append entries and then reset Count. MergeSameContentCells
 * scans one column for runs of equal values and passes runs of two or more rows to AddMergeCells.
 * ClearMergeCells drops the element and GetMergeCellReferences reads it back.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace TALVARIO.Util
{
    /// <summary>
    /// Excel工具类（OpenXML封装）
    /// 提供单元格合并等功能
    /// </summary>
    public static class ExcelUtil
    {
        #region 单元格合并

        /// <summary>
        /// 创建合并单元格引用
        /// </summary>
        /// <param name="startColumn">起始列名（如A）</param>
        /// <param name="startRow">起始行号（1-based）</param>
        /// <param name="endColumn">结束列名（如D）</param>
        /// <param name="endRow">结束行号（1-based）</param>
        /// <returns>合并单元格对象</returns>
        public static MergeCell CreateMergeCell(string startColumn, uint startRow, string endColumn, uint endRow)
        {
            var range = $"{startColumn}{startRow}:{endColumn}{endRow}";
            return new MergeCell { Reference = range };
        }

        /// <summary>
        /// 创建合并单元格引用（使用列索引）
        /// </summary>
        /// <param name="startColIndex">起始列索引（0-based）</param>
        /// <param name="startRowIndex">起始行索引（0-based）</param>
        /// <param name="endColIndex">结束列索引（0-based）</param>
        /// <param name="endRowIndex">结束行索引（0-based）</param>
        /// <returns>合并单元格对象</returns>
        public static MergeCell CreateMergeCell(int startColIndex, int startRowIndex, int endColIndex, int endRowIndex)
        {
            var startCol = GetColumnName(startColIndex);
            var endCol = GetColumnName(endColIndex);
            // Indexes are 0-based, so (0, 0, 3, 1) becomes columns A and D and rows 1 and 2,
            // giving "A1:D2".
            var startRow = (uint)(startRowIndex + 1);
            var endRow = (uint)(endRowIndex + 1);
            return CreateMergeCell(startCol, startRow, endCol, endRow);
        }

        /// <summary>
        /// 将列索引转换为列名（A-Z, AA-ZZ）
        /// </summary>
        /// <param name="index">列索引（0-based）</param>
        /// <returns>列名字符串</returns>
        public static string GetColumnName(int index)
        {
            // Column names are base 26 with no zero digit, so the index is shifted to a 1-based
            // column number first; an index below 0 never enters the loop and returns an empty
            // string.
            int dividend = index + 1;
            string columnName = string.Empty;
            while (dividend > 0)
            {
                // Subtracting one before the remainder maps 1..26 onto A..Z; index 27 gives
                // dividend 28, remainder 1 ('B'), then dividend 1, remainder 0 ('A'), so "AB". The
                // loop also goes past two letters: index 702 yields "AAA".
                int modulo = (dividend - 1) % 26;
                columnName = System.Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// 将列名转换为列索引
        /// </summary>
        /// <param name="columnName">列名（如A, AA）</param>
        /// <returns>列索引（0-based）</returns>
        public static int GetColumnIndex(string columnName)
        {
            columnName = columnName.ToUpper();
            int index = 0;
            foreach (char c in columnName)
            {
                // Each letter counts as its 1..26 value in a base-26 number, so "AB" gives 1*26 +
                // 2 = 28.
                index = index * 26 + (c - 'A' + 1);
            }
            // Shifting back to 0-based makes this the inverse of GetColumnName: "AB" returns 27.
            return index - 1;
        }

        /// <summary>
        /// 获取单元格引用（如A1, B2）
        /// </summary>
        public static string GetCellReference(int columnIndex, int rowIndex)
        {
            var columnName = GetColumnName(columnIndex);
            // Only the row is shifted to 1-based here; column 2, row 4 gives "C5".
            return $"{columnName}{rowIndex + 1}";
        }

        /// <summary>
        /// 添加合并单元格到Worksheet
        /// </summary>
        /// <param name="worksheet">工作表</param>
        /// <param name="reference">合并引用字符串（如"A1:B2"）</param>
        public static void AddMergeCell(Worksheet worksheet, string reference)
        {
            if (worksheet == null || string.IsNullOrEmpty(reference))
                return;

            // Only the first MergeCells element is used, so every entry added here gathers in one
            // place.
            var mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells == null)
            {
                mergeCells = new MergeCells();
                // The spreadsheet schema orders mergeCells after sheetData and elements such as
                // sheetProtection and autoFilter, so AddChild puts it where the schema wants it.
                worksheet.AddChild(mergeCells);
            }

            mergeCells.Append(new MergeCell { Reference = reference });
            // Count is taken from all children, so it also covers entries that existed before this
            // call.
            mergeCells.Count = (uint)mergeCells.ChildElements.Count;
        }

        /// <summary>
        /// 批量添加合并单元格到Worksheet
        /// </summary>
        /// <param name="worksheet">工作表</param>
        /// <param name="references">合并引用字符串列表</param>
        public static void AddMergeCells(Worksheet worksheet, IEnumerable<string> references)
        {
            // With no reference to add, no empty MergeCells element is written.
            if (worksheet == null || references == null || !references.Any(reference => !string.IsNullOrEmpty(reference)))
                return;

            var mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells == null)
            {
                mergeCells = new MergeCells();
                worksheet.AddChild(mergeCells);
            }

            // The sequence is enumerated twice, once by the guard and once here, so a lazily
            // produced one must yield the same items both times.
            foreach (var reference in references)
            {
                if (!string.IsNullOrEmpty(reference))
                {
                    mergeCells.Append(new MergeCell { Reference = reference });
                }
            }

            // Set once after the loop.
            mergeCells.Count = (uint)mergeCells.ChildElements.Count;
        }

        /// <summary>
        /// 合并相同值的连续单元格（按列）
        /// 用于合并同一列中相同值的单元格（如合并同一项目的一级判定结果）
        /// </summary>
        /// <param name="worksheet">工作表</param>
        /// <param name="columnIndex">要合并的列索引（0-based）</param>
        /// <param name="startRow">起始行索引（0-based）</param>
        /// <param name="endRow">结束行索引（0-based）</param>
        /// <returns>合并的单元格引用列表</returns>
        public static List<string> MergeSameContentCells(Worksheet worksheet, int columnIndex, int startRow, int endRow)
        {
            var mergedRanges = new List<string>();
            if (worksheet == null)
                return mergedRanges;

            var sheetData = worksheet.GetFirstChild<SheetData>();
            if (sheetData == null)
                return mergedRanges;

            // A row's position in SheetData supplies its row number (position + 1), so the ranges
            // match the sheet only when Row elements sit in order without gaps.
            var rows = sheetData.Elements<Row>().ToList();
            if (rows.Count == 0)
                return mergedRanges;
            // The last run ends at the last row present, not past it.
            endRow = System.Math.Min(endRow, rows.Count - 1);

            // prevContent stays null until the first row is read, so the first row only opens a
            // run.
            string? prevContent = null;
            int mergeStartRow = startRow;

            for (int rowIdx = startRow; rowIdx <= endRow; rowIdx++)
            {
                if (rowIdx >= rows.Count)
                    break;

                var row = rows[rowIdx];
                // The cell is picked by its position among the row's Cell elements, not by its
                // reference; a missing cell reads as an empty value.
                var cell = row.Elements<Cell>().ElementAtOrDefault(columnIndex);
                var currentContent = cell?.CellValue?.InnerText ?? "";

                // A run closes at the first row whose text differs, but yields a range only if it
                // covers at least two rows.
                if (prevContent != null && currentContent != prevContent)
                {
                    // 内容变化，结束上一段合并
                    // Excel 行号 = 索引 + 1，所以这里直接用 0-based 索引转换
                    if (mergeStartRow < rowIdx - 1)
                    {
                        // The closed run covers indexes mergeStartRow..rowIdx-1, which are rows
                        // mergeStartRow+1..rowIdx; with "X" at indexes 1 to 3 of column 0 and "Y"
                        // at 4, this gives "A2:A4".
                        var mergeRef = $"{GetColumnName(columnIndex)}{mergeStartRow + 1}:{GetColumnName(columnIndex)}{rowIdx}";
                        mergedRanges.Add(mergeRef);
                    }
                    mergeStartRow = rowIdx;
                }

                prevContent = currentContent;
            }

            // 处理最后一段
            if (mergeStartRow < endRow)
            {
                // The last run ends at endRow, already limited to the last row present.
                var mergeRef = $"{GetColumnName(columnIndex)}{mergeStartRow + 1}:{GetColumnName(columnIndex)}{endRow + 1}";
                mergedRanges.Add(mergeRef);
            }

            // 应用合并
            AddMergeCells(worksheet, mergedRanges);
            // The list holds only ranges made in this call; when it is empty, AddMergeCells writes
            // nothing.
            return mergedRanges;
        }

        /// <summary>
        /// 清除所有合并单元格
        /// </summary>
        /// <param name="worksheet">工作表</param>
        public static void ClearMergeCells(Worksheet worksheet)
        {
            var mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells != null)
            {
                // Removing the element drops every merge along with Count; the next add call
                // creates a fresh one.
                mergeCells.Remove();
            }
        }

        /// <summary>
        /// 获取所有合并单元格引用
        /// </summary>
        /// <param name="worksheet">工作表</param>
        /// <returns>合并引用列表</returns>
        public static List<string> GetMergeCellReferences(Worksheet worksheet)
        {
            var references = new List<string>();
            var mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells != null)
            {
                foreach (var mergeCell in mergeCells.Elements<MergeCell>())
                {
                    // Entries without a reference value are skipped, so the list can be shorter
                    // than Count.
                    if (mergeCell.Reference != null && !string.IsNullOrEmpty(mergeCell.Reference.Value))
                    {
                        references.Add(mergeCell.Reference.Value);
                    }
                }
            }
            // The list is empty when the sheet has no MergeCells element, and otherwise follows
            // document order.
            return references;
        }
        #endregion
    }
}
