/*
 * Holds one file's summary: file name, channel and kind, then per-cycle arrays of four values and
 * per-pulse arrays of five. Table holds the finished header, per-column formats and string rows.
 */
using System.Collections.Generic;
using ClosedXML.Excel;

namespace CellTool.Engine.Fenrong;

/// <summary>一行汇总</summary>
public sealed class V19Row
{
    public string File = "";
    public string Channel = "";
    public string Kind = "";

    public int Cycles => CycleRows.Count;
    public int Pulses => PulseRows.Count;

    /// <summary>循环表，每个循环一行。</summary>
    public readonly List<double[]> CycleRows = new();

    /// <summary>脉冲表，每个脉冲一行。</summary>
    public readonly List<double[]> PulseRows = new();
}

/// <summary>输出表：表头、列格式与数据行。</summary>
public sealed class Table
{
    public string[] Head = null!;
    public string[]? Formats;
    public readonly List<string[]> Rows = new();
}
