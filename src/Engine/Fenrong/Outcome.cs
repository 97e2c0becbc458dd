namespace CellTool.Engine.Fenrong;

/// <summary>一次分容提取的结果：计数、失败原因和所有成功的行。</summary>
public sealed class Outcome
{
    public int Ok;
    public int Bad;
    /// <summary>
    /// Folders that produced at least one row, and so got a summary workbook.
    /// </summary>
    public int Folders;
    public readonly List<string> Errors = new();
    public readonly List<V19Row> AllRows = new();
}
