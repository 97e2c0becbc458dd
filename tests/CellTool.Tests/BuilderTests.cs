/*
 * Checks that Builder.BuildAll makes one copy for each named config row and skips the row whose
 * name is empty. It also checks that a lone placeholder keeps its number, while a placeholder
 * inside text is filled as text and fixed text stays as it was.
 */
using CellTool.Engine;
using ClosedXML.Excel;
using static CellTool.Tests.Make;

namespace CellTool.Tests;

public class BuilderTests
{
    [Fact]
    public void BuildAll_fills_one_copy_of_the_template_for_each_named_row()
    {
        var dir = Folder();
        var cfg = Workbook(Path.Combine(dir, "配置.xlsx"), ("配置", new[]
        {
            Row("文件名", "容量", "批次"), Row("A01", 2500, "B1"), Row(null, 1, "X"), Row("A02", 2600, "B2"),
        }));
        var tpl = Workbook(Path.Combine(dir, "模板.xlsx"), ("报告", new[] { Row("{容量}"), Row("批次：{批次}"), Row("固定文字") }));

        var made = Builder.BuildAll(cfg, tpl, dir);

        Assert.Equal(new[] { Path.Combine(dir, "A01.xlsx"), Path.Combine(dir, "A02.xlsx") }, made);
        using var wb = new XLWorkbook(made[1]);
        var ws = wb.Worksheet("报告");
        // A1 held only {容量}, so 2600 arrives as a number rather than as text.
        Assert.Equal(2600, ws.Cell("A1").Value.GetNumber());
        Assert.Equal("批次：B2", ws.Cell("A2").GetString());
        Assert.Equal("固定文字", ws.Cell("A3").GetString());
    }
}
