/*
 * Applies fills, font colors, bold, borders and centered alignment to worksheet cells. It does
 * this by writing style records into the workbook's shared stylesheet and pointing each cell's
 * StyleIndex at one of them. The public entry points pick a rectangle or a set of rows and send
 * every cell through SetCellStyle, which finds or creates the stylesheet part and asks
 * GetStyleIndex for a cell-format index. GetStyleIndex looks up or appends a font, a fill and a
 * border, then a cell format that combines their indexes, each by a linear scan so that identical
 * requests reuse the same record. Rows absent from the sheet data are never created, so data must
 * be written before styling.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Linq;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;

namespace TALVARIO.Util
{
    /// <summary>
    /// These are extension methods on WorksheetPart that keep no state of their own; the only
    /// shared state is the workbook stylesheet, which grows by one record for each new combination
    /// and is never pruned here.
    /// </summary>
    public static class ExcelStyle
    {
       
        /// <summary>
        /// AddOrGetCellFormat maps these choices onto the OpenXml values; General, and any value
        /// outside the listed members, becomes General alignment.
        /// </summary>
        public enum HorizontalAlignment
        {
            Left,
            Center,
            Right,
            Justify,
            Distributed,
            General
        }

        /// <summary>
        /// AddOrGetCellFormat maps these as well; Distributed, and any unlisted value, both fall to
        /// the default arm, which yields Distributed.
        /// </summary>
        public enum VerticalAlignment
        {
            Top,
            Center,
            Bottom,
            Justify,
            Distributed
        }

        /// <summary>
        /// Styles A1 through P1 (columns 1–16) as a bold header with no borders; the header row
        /// must already exist in the sheet data, or nothing happens.
        /// </summary>
        public static void StyleHeader(this WorksheetPart worksheetPart,
            string bgColor = "#0070C0",
            string fontColor = "FFFFFF")
        {
            // Any '#' at either end of the background is stripped, so the fill stores bare hex
            // such as "0070C0". fontColor is passed on as given, so a '#' in it stays in the
            // font's color string.
            string hexBgColor = bgColor.Trim('#');
            string hexFontColor = fontColor;

            // 表头范围：A1到P1
            StyleRange(worksheetPart,
                startRow: 1, startCol: 1,
                endRow: 1, endCol: 16,
                borderStyle: BorderStyleValues.None,
                bgColor: hexBgColor,
                fontColor: hexFontColor,
                bold: true);
        }
        /// <summary>
        /// Styles columns A–K from startRow to endRow, which defaults to row 20 when null, with
        /// black text and thin or no borders; unlike the header, bgColor is not stripped of '#'.
        /// </summary>
        public static void StyleData(this WorksheetPart worksheetPart,
            uint startRow = 2,
            uint? endRow = null,
            string bgColor = "FFFFFF",
            bool withBorder = true)
        {
            // 数据范围：A列到K列，默认到第20行
            StyleRange(worksheetPart,
                startRow: startRow,
                startCol: 1,
                endRow: endRow ?? 20,
                endCol: 11,
                borderStyle: withBorder ? BorderStyleValues.Thin : BorderStyleValues.None,
                bgColor: bgColor,
                fontColor: "000000");
        }
        /// <summary>
        /// Paints the existing rows from startRow on in two alternating backgrounds, with thin
        /// borders and centered black text; only cells already present in a row are styled, and no
        /// missing cells are added.
        /// </summary>
        public static void StyleAlternatingRows(this WorksheetPart worksheetPart,
       string color1 = "FFFFFF",
       string color2 = "#C6E0B4",
       uint startRow = 2)
        {
            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            if (sheetData == null) return;

            // Parity comes from this counter, not from each row's own RowIndex. With startRow 2,
            // the first qualifying row gets color1 (counter 2, even) and the next gets color2
            // (counter 3), whatever their actual indexes, so gaps in row numbers do not break the
            // alternation.
            uint rowIndex = startRow;
            foreach (var row in sheetData.Elements<Row>().Where(r => r.RowIndex >= startRow))
            {
                // Both colors are stripped of '#' before use, so the default color2 is stored as
                // "C6E0B4".
                string bgColor = (rowIndex % 2 == 0) ? color1 : color2;
                foreach (var cell in row.Elements<Cell>())
                {
                    // The stylesheet lookup runs for every cell. Once each color has been seen,
                    // later calls find the existing font, fill, border and format, and nothing
                    // more is appended.
                    SetCellStyle(cell, worksheetPart, bgColor.Trim('#'), "000000", false, BorderStyleValues.Thin,
                                HorizontalAlignment.Center, VerticalAlignment.Center);
                }
                rowIndex += 1;
            }
        }
        /// <summary>
        /// Styles header row 1, then data rows 2 through rowCount; the header covers columns A–P,
        /// while the data covers only A–K.
        /// </summary>
        public static void StyleTable(this WorksheetPart worksheetPart, uint rowCount = 20)
        {
            // 1. 设置表头样式
            StyleHeader(worksheetPart, bgColor: "#0070C0", fontColor: "FFFFFF");

            // 2. 设置数据区（每行）
            StyleData(worksheetPart, 2, rowCount,"FFFFFF", withBorder: true);

        }
        /// <summary>
        /// 对Excel指定范围应用样式
        /// </summary>
        /// <param name="worksheetPart">工作表部分</param>
        /// <param name="startRow">起始行（从1开始）</param>
        /// <param name="startCol">起始列（从1开始）</param>
        /// <param name="endRow">结束行</param>
        /// <param name="endCol">结束列</param>
        /// <param name="borderStyle">边框样式</param>
        /// <param name="bgColor">背景色（如"FF0000"）</param>
        /// <param name="fontColor">字体颜色（如"0000FF"）</param>
        /// <param name="bold">是否加粗</param>
        /// <param name="horizontalAlignment">水平对齐方式</param>
        /// <param name="verticalAlignment">垂直对齐方式</param>
        public static void StyleRange(
            this WorksheetPart worksheetPart,
            uint startRow,
            int startCol,
            uint endRow,
            int endCol,
            BorderStyleValues borderStyle,
            string bgColor = null,
            string fontColor = null,
            bool bold = false,
            HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment verticalAlignment = VerticalAlignment.Center)
        {
            // Returns without effect when the worksheet has no SheetData element.
            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            if (sheetData == null) return;

            // 遍历每一行和每一列
            for (uint rowIndex = startRow; rowIndex <= endRow; rowIndex++)
            {
                // Each row is found by scanning all rows for its RowIndex; a missing row is
                // skipped rather than created.
                var row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);
                if (row == null) continue;

                // Columns are 1-based: startCol 1 is column A.
                for (int colIndex = startCol; colIndex <= endCol; colIndex++)
                {
                    // 获取列名（如A、B、C...）
                    string columnName = GetColumnName(colIndex);
                    // Column 3 and row 5 give "C5". The lookup below is an exact string match on
                    // CellReference.
                    string cellRef = $"{columnName}{rowIndex}";

                    // 查找单元格
                    var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference == cellRef);

                    // 如果单元格不存在，创建空单元格
                    if (cell == null)
                    {
                        // Cells that are missing go before the first cell of a later column, so the
                        // cells in the row stay in column order.
                        cell = new Cell()
                        {
                            CellReference = cellRef,
                            DataType = CellValues.String,
                            CellValue = new CellValue("")
                        };
                        // New cells hold an empty string value. To pick the anchor, each existing
                        // reference has its row digits trimmed off and the remaining letters
                        // turned into a column index; a cell with no CellReference is never
                        // chosen.
                        row.InsertBefore(cell, row.Elements<Cell>().FirstOrDefault(c => c.CellReference != null && ExcelUtil.GetColumnIndex(c.CellReference.Value.TrimEnd("0123456789".ToCharArray())) >= colIndex));
                    }

                    // 应用样式到单元格
                    SetCellStyle(cell, worksheetPart, bgColor, fontColor, bold, borderStyle,
                                horizontalAlignment, verticalAlignment);
                }
            }
        }

        #region 样式设置辅助方法
        /// <summary>
        /// 设置单元格样式
        /// </summary>
        private static void SetCellStyle(
            Cell cell,
            WorksheetPart worksheetPart,
            string bgColor,
            string fontColor,
            bool bold,
            BorderStyleValues borderStyle,
            HorizontalAlignment horizontalAlignment,
            VerticalAlignment verticalAlignment)
        {
            // 获取或创建样式表部分
            var stylesPart = GetOrCreateStyles(worksheetPart);

            // 获取或创建样式索引
            uint styleIndex = GetStyleIndex(stylesPart, bgColor, fontColor, bold, borderStyle,
                                           horizontalAlignment, verticalAlignment);

            // 设置单元格样式索引
            cell.StyleIndex = styleIndex;
        }

        /// <summary>
        ///     获取或创建样式表部分
        /// </summary>
        private static WorkbookStylesPart GetOrCreateStyles(WorksheetPart worksheetPart)
        {
            // Walks from the worksheet up to its package; if that package is not a
            // SpreadsheetDocument or has no WorkbookPart, this returns null.
            var workbookPart = (worksheetPart
                .OpenXmlPackage as SpreadsheetDocument)?.WorkbookPart;
            if (workbookPart == null) return null;

            var stylesPart = workbookPart.WorkbookStylesPart;
            // An existing styles part is reused as it is, so its own fonts, fills, borders and
            // formats take part in the matching below.
            if (stylesPart != null) return stylesPart;

            // 创建新的样式表部分
            stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            // A new part is seeded with the minimal stylesheet, so that index 0 exists in every
            // collection before anything is appended.
            stylesPart.Stylesheet = CreateDefaultStylesheet();
            return stylesPart;
        }

        /// <summary>
        /// 创建默认样式表
        /// </summary>
        private static Stylesheet CreateDefaultStylesheet()
        {
            // Holds one 11-point font and the two fills SpreadsheetML reserves at indexes 0 and 1
            // (none and gray125). It also holds one empty border and one cell format that uses all
            // of them, with centered, wrapped text. Appended records therefore start at font 1,
            // fill 2, border 1 and format 1.
            return new Stylesheet(
                new Fonts(
                    new Font(
                        new FontSize() { Val = 11 },
                        new FontName() { Val = "宋体" }
                    )
                )
                { Count = 1 },
                new Fills(
                    new Fill(new PatternFill() { PatternType = PatternValues.None }),
                    new Fill(new PatternFill() { PatternType = PatternValues.Gray125 })
                )
                { Count = 2 },
                new Borders(
                    new Border(
                        new LeftBorder(), new RightBorder(),
                        new TopBorder(), new BottomBorder(),
                        new DiagonalBorder())
                )
                { Count = 1 },
                new CellFormats(
                    new CellFormat()
                    {
                        FontId = 0,
                        FillId = 0,
                        BorderId = 0,
                        Alignment = new Alignment()
                        {
                            Horizontal = HorizontalAlignmentValues.Center,
                            Vertical = VerticalAlignmentValues.Center,
                            WrapText = true
                        },
                        ApplyAlignment = true
                    }
                )
                { Count = 1 }
            );
        }

        /// <summary>
        /// 获取或创建样式索引
        /// </summary>
        private static uint GetStyleIndex(
            WorkbookStylesPart stylesPart,
            string bgColor,
            string fontColor,
            bool bold,
            BorderStyleValues borderStyle,
            HorizontalAlignment horizontalAlignment,
            VerticalAlignment verticalAlignment)
        {
            // 1. 获取字体ID
            uint fontId = 0;
            // Font 0 is used only when neither a color nor bold is asked for; the header call
            // (white, bold) and the data call (black) both take the lookup path.
            if (!string.IsNullOrEmpty(fontColor) || bold)
            {
                fontId = AddOrGetFont(stylesPart, fontColor, bold);
            }

            // 2. 获取填充ID
            uint fillId = 0;
            // A null or empty background keeps fill 0, which means no fill.
            if (!string.IsNullOrEmpty(bgColor))
            {
                fillId = AddOrGetFill(stylesPart, bgColor);
            }

            // 3. 获取边框ID
            uint borderId = 0;
            // None maps straight to border 0, the empty border, without scanning.
            if (borderStyle != BorderStyleValues.None)
            {
                borderId = AddOrGetBorder(stylesPart, borderStyle);
            }

            // 4. 获取单元格格式ID
            return AddOrGetCellFormat(stylesPart, fontId, fillId, borderId,
                                     horizontalAlignment, verticalAlignment);
        }

        /// <summary>
        /// 添加或获取字体
        /// </summary>
        private static uint AddOrGetFont(WorkbookStylesPart stylesPart, string color, bool bold)
        {
            uint fontId = 0;
            // The index is counted during the scan. On a miss it equals the number of existing
            // fonts, which is exactly the index the appended font receives; with two fonts
            // present, a new one returns 2.
            foreach (var oXmlElement in stylesPart.Stylesheet.Fonts)
            {
                var font = (Font)oXmlElement;
                bool matches = true;

                // Bold matches only when the font's having a Bold element agrees with the request.
                if ((font.Bold != null) != bold) matches = false;
                // The color is compared as an exact string, so "ffffff" and "FFFFFF" are different
                // fonts; with no color requested, only fonts with no Color element match.
                if (!string.IsNullOrEmpty(color))
                {
                    if (font.Color == null || font.Color.Rgb == null || font.Color.Rgb.Value != color)
                        matches = false;
                }
                else if (font.Color != null) matches = false;

                // The first match wins, so duplicate records already in the stylesheet are never
                // returned.
                if (matches) return fontId;
                fontId++;
            }

            // 创建新字体
            var newFont = new Font(
                new FontSize() { Val = 11 },
                new FontName() { Val = "宋体" }
            );
            // New fonts repeat the default size and face, so they differ from font 0 only in
            // weight and color.
            if (bold) newFont.Bold = new Bold();
            if (!string.IsNullOrEmpty(color))
                newFont.Color = new Color() { Rgb = new HexBinaryValue(color) };

            stylesPart.Stylesheet.Fonts.Append(newFont);
            // Count is raised with each append, keeping the attribute equal to the number of
            // children; the same is done for fills, borders and formats.
            stylesPart.Stylesheet.Fonts.Count++;
            return fontId;
        }

        /// <summary>
        /// 添加或获取填充
        /// </summary>
        private static uint AddOrGetFill(WorkbookStylesPart stylesPart, string color)
        {
            uint fillId = 0;
            foreach (var oXmlElement in stylesPart.Stylesheet.Fills)
            {
                var fill = (Fill)oXmlElement;
                // Only solid fills with the same foreground string match, so the reserved fills 0
                // and 1 are never returned here.
                if (fill.PatternFill != null &&
                    fill.PatternFill.PatternType != null &&
                    fill.PatternFill.PatternType.Value == PatternValues.Solid &&
                    fill.PatternFill.ForegroundColor != null &&
                    fill.PatternFill.ForegroundColor.Rgb != null &&
                    fill.PatternFill.ForegroundColor.Rgb.Value == color)
                {
                    return fillId;
                }
                fillId++;
            }

            // 创建新填充
            var newFill = new Fill(
                new PatternFill(
                    new ForegroundColor { Rgb = new HexBinaryValue(color) }
                )
                { PatternType = PatternValues.Solid }
            );

            stylesPart.Stylesheet.Fills.Append(newFill);
            stylesPart.Stylesheet.Fills.Count++;
            return fillId;
        }

        /// <summary>
        /// 添加或获取边框
        /// </summary>
        private static uint AddOrGetBorder(WorkbookStylesPart stylesPart, BorderStyleValues borderStyle)
        {
            uint borderId = 0;
            foreach (OpenXmlElement oXmlElement in stylesPart.Stylesheet.Borders)
            {
                // A stored border matches only if all four sides carry exactly the requested
                // style; the diagonal is ignored, and the default border 0, which has no styles,
                // never matches.
                var border = (Border)oXmlElement;
                var left = border.LeftBorder;
                var right = border.RightBorder;
                var top = border.TopBorder;
                var bottom = border.BottomBorder;

                // 检查所有边框样式是否匹配
                if (left != null && left.Style != null && left.Style.Value == borderStyle &&
                    right != null && right.Style != null && right.Style.Value == borderStyle &&
                    top != null && top.Style != null && top.Style.Value == borderStyle &&
                    bottom != null && bottom.Style != null && bottom.Style.Value == borderStyle)
                {
                    return borderId;
                }
                borderId++;
            }

            // 创建新边框
            var newBorder = new Border(
                new LeftBorder(new Color() { Auto = true }) { Style = borderStyle },
                new RightBorder(new Color() { Auto = true }) { Style = borderStyle },
                new TopBorder(new Color() { Auto = true }) { Style = borderStyle },
                new BottomBorder(new Color() { Auto = true }) { Style = borderStyle }
            );

            // A new border sets the same style with automatic color on all four sides and has no
            // diagonal element.
            stylesPart.Stylesheet.Borders.Append(newBorder);
            stylesPart.Stylesheet.Borders.Count++;
            return borderId;
        }

        /// <summary>
        /// 添加或获取单元格格式
        /// </summary>
        private static uint AddOrGetCellFormat(
            WorkbookStylesPart stylesPart,
            uint fontId,
            uint fillId,
            uint borderId,
            HorizontalAlignment horizontalAlignment,
            VerticalAlignment verticalAlignment)
        {
            // 转换 ExcelStyle 的枚举到 OpenXml 枚举
            var openXmlHorizontal =
                horizontalAlignment switch
                {
                HorizontalAlignment.Left => HorizontalAlignmentValues.Left,
                HorizontalAlignment.Center => HorizontalAlignmentValues.Center,
                HorizontalAlignment.Right => HorizontalAlignmentValues.Right,
                HorizontalAlignment.Justify => HorizontalAlignmentValues.Justify,
                HorizontalAlignment.Distributed => HorizontalAlignmentValues.Distributed,
                _ => HorizontalAlignmentValues.General
                    };
            // Horizontal values outside the listed members map to General, and vertical ones to
            // Distributed.
            var openXmlVertical = verticalAlignment switch
            {
                VerticalAlignment.Top => VerticalAlignmentValues.Top,
                VerticalAlignment.Center => VerticalAlignmentValues.Center,
                VerticalAlignment.Bottom => VerticalAlignmentValues.Bottom,
                VerticalAlignment.Justify => VerticalAlignmentValues.Justify,
                _ => VerticalAlignmentValues.Distributed
            };

            // 检查是否已存在
            uint cellFormatId = 0;
            // An existing format is reused when its font, fill and border ids are equal, with a
            // missing id attribute counting as 0.
            foreach (OpenXmlElement oXmlElement in stylesPart.Stylesheet.CellFormats)
            {
                var cf = (CellFormat)oXmlElement;
                bool matches = true;

                if (cf.FontId != null && cf.FontId.Value != fontId) matches = false;
                else if (cf.FontId == null && fontId != 0) matches = false;

                if (cf.FillId != null && cf.FillId.Value != fillId) matches = false;
                else if (cf.FillId == null && fillId != 0) matches = false;

                if (cf.BorderId != null && cf.BorderId.Value != borderId) matches = false;
                else if (cf.BorderId == null && borderId != 0) matches = false;

                // A format without an Alignment element never matches. A missing Horizontal or
                // Vertical attribute accepts any requested value, and WrapText and the Apply flags
                // are not compared. For example, a request with ids 0, 0, 0 and centered alignment
                // returns the default format 0.
                if (cf.Alignment != null)
                {
                    if (cf.Alignment.Horizontal != null && cf.Alignment.Horizontal.Value != openXmlHorizontal) matches = false;
                    if (cf.Alignment.Vertical != null && cf.Alignment.Vertical.Value != openXmlVertical) matches = false;
                }
                else matches = false;

                if (matches) return cellFormatId;
                cellFormatId++;
            }

            // 创建新格式
            var newCellFormat = new CellFormat()
            {
                FontId = fontId,
                FillId = fillId,
                BorderId = borderId,
                Alignment = new Alignment()
                {
                    Horizontal = openXmlHorizontal,
                    Vertical = openXmlVertical,
                    WrapText = true
                }
            };

            // Apply flags are set only for non-default parts, while alignment is always applied,
            // with wrapping on.
            if (fontId != 0) newCellFormat.ApplyFont = true;
            if (fillId != 0) newCellFormat.ApplyFill = true;
            if (borderId != 0) newCellFormat.ApplyBorder = true;
            newCellFormat.ApplyAlignment = true;

            stylesPart.Stylesheet.CellFormats.Append(newCellFormat);
            stylesPart.Stylesheet.CellFormats.Count++;
            return cellFormatId;
        }
        #endregion

        #region 辅助方法
        /// <summary>
        /// 获取列名（格式：A, B, C...AA, AB等）
        /// </summary>
        private static string GetColumnName(int columnNumber)
        {
            string columnName = "";
            // Converts a 1-based column number into letters in bijective base 26, with 65 being
            // 'A'; zero or negative input returns an empty string.
            while (columnNumber > 0)
            {
                int modulo = (columnNumber - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                // Strips the remainder just taken, so the division is exact. Example: 28 → modulo
                // 1 gives "B", (28-1)/26 = 1; then modulo 0 gives "A", result "AB". 26 → modulo 25
                // gives "Z", (26-25)/26 = 0, so 26 yields "Z".
                columnNumber = (columnNumber - modulo) / 26;
            }
            return columnName;
        }
        #endregion
    }
}
