/*
 * Checks the table's clipboard export in two forms, as tab-separated text and as an HTML clipboard
 * fragment, and checks that layout preferences survive a save and a reload.
 */
using System.Text;
using CellTool.Controls;

namespace CellTool.Tests;

public class TableTests
{
    [Fact]
    public void Export_leaves_unselected_cells_empty_and_escapes_tsv()
    {
        string[,] values = { { "a\tb", "x" }, { "y", "say \"hi\"" } };

        // Only the diagonal is selected, so x and y export as empty fields. The tab and the quotes
        // force quoting, and the quotes inside are doubled.
        var text = TableSelection.Export(new[] { 0, 1 }, new[] { 0, 1 }, (r, c) => r == c, (r, c) => values[r, c]);

        Assert.Equal("\"a\tb\"\t\r\n\t\"say \"\"hi\"\"\"", text);
    }

    [Fact]
    public void ToHtmlTable_offsets_point_at_the_fragment_in_utf8_bytes()
    {
        var html = TableSelection.ToHtmlTable(new[] { new[] { "电压", "1\n2" } });
        var bytes = Encoding.UTF8.GetBytes(html);
        // Reads a header value such as StartHTML from the header lines, which are separated by
        // CRLF.
        int Offset(string key) => int.Parse(html.Split("\r\n").Single(l => l.StartsWith(key + ":"))[(key.Length + 1)..]);

        // The offsets count UTF-8 bytes, so the three-byte Chinese characters would throw off an
        // offset counted in characters.
        Assert.Equal("<html>", Encoding.UTF8.GetString(bytes, Offset("StartHTML"), 6));
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        var fragment = Encoding.UTF8.GetString(bytes[Offset("StartFragment")..Offset("EndFragment")]);
        Assert.Equal("<table style=\"white-space:pre-wrap\"><tr><td>电压</td><td>1<br>2</td></tr></table>", fragment);
    }

    [Fact]
    public void Layout_preferences_are_saved_and_read_back()
    {
        var path = Path.Combine(Make.Folder(), "table-layout-bbu.json");
        var saved = new TableLayoutPreferences(path);
        saved.SetWidth("波谷电压(V)", 240);
        saved.SetGroupVisible("DCIR", false);
        saved.Save();

        var read = new TableLayoutPreferences(path);

        Assert.Equal(240, read.ResolveWidth("波谷电压(V)", 80));
        Assert.False(read.IsGroupVisible("DCIR"));
        Assert.True(read.IsGroupVisible("通道号"));
        // A width with no saved value follows these three cases: 47.2 becomes 62, 100.3 becomes
        // 101 and 300 becomes 160, so a default is rounded up and kept within 62 to 160.
        Assert.Equal(new[] { 62.0, 101, 160 }, new[] { 47.2, 100.3, 300 }.Select(w => read.ResolveWidth("其他", w)));
    }
}
