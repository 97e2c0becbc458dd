/*
 * Reads the first sheet of a config workbook and makes one copy of the template for each row after
 * the header whose first cell is not empty. In each copy, every text cell without a formula on
 * every worksheet is filled, and the copy is saved to saveDir under the name in that first cell.
 * Fill replaces each {header} with the row's value as text, but a cell that holds exactly one
 * placeholder takes the typed value through ValueOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using CellTool.Engine.Fenrong;

namespace CellTool.Engine
{
    /// <summary>「生成」：配置表的每一行填进一份模板副本，{字段名} 换成这一行的值。</summary>
    public static class Builder
    {
        public static List<string> BuildAll(string cfg, string tpl, string saveDir)
        {
            var sheet = Book.Read(cfg)[0];
            var made = new List<string>();
            // Row 0 is the header row, whose cells name the placeholders.
            for (int r = 1; r < sheet.RowCount; r++)
            {
                var name = sheet.Str(r, 0);
                if (name.Length == 0) continue;
                var path = Path.Combine(saveDir, name + ".xlsx");
                // The template is opened again for each row, so values filled for one row never
                // carry into the next copy.
                using (var wb = new XLWorkbook(tpl))
                {
                    foreach (var ws in wb.Worksheets)
                        foreach (var cell in ws.CellsUsed())
                            if (!cell.HasFormula && cell.Value.IsText) Fill(cell, sheet, r);
                    wb.SaveAs(path);
                }
                made.Add(path);
            }
            return made;
        }

        private static void Fill(IXLCell cell, Sheet cfg, int row)
        {
            var text = cell.Value.GetText();
            var filled = text;
            for (int c = 0; c < cfg.ColCount; c++)
            {
                var key = "{" + cfg.Head(c) + "}";
                // An empty header would give "{}", which is skipped.
                if (key.Length == 2) continue;
                // 整格只有一个占位符：值原样放进去，数字还是数字。
                if (text == key) { cell.Value = ValueOf(cfg.Raw(row, c)); return; }
                filled = filled.Replace(key, cfg.Str(row, c));
            }
            if (filled != text) cell.Value = filled;
        }

        private static XLCellValue ValueOf(object? v) => v switch
        {
            null => Blank.Value,
            double d => d,
            bool b => b,
            DateTime dt => dt,
            TimeSpan ts => ts,
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)
        };
    }
}
