/*
 * Collects one batch's success and failure counts, per-file error lines and loaded rows.
 */
namespace CellTool.Engine.Bbu;

/// <summary>一次文件夹读取的结果。每个表一行，字段全在 BbuRow 里，这里只汇总计数和失败原因。</summary>
public sealed class BbuOutcome
{
    public int Ok;
    public int Bad;
    public readonly List<string> Errors = new();
    public readonly List<BbuRow> Rows = new();
}
