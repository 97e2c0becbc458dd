/*
 * Keeps per-column widths and per-group visibility flags in two case-sensitive dictionaries and
 * saves them as one JSON file. The constructor reads the file once and sends each entry through
 * SetWidth or SetGroupVisible, so loaded values pass the same checks as values set at run time.
 * Save writes both dictionaries back. File-system and JSON errors are ignored, which leaves the
 * defaults in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CellTool.Controls;

public sealed class TableLayoutPreferences
{
    private readonly string _filePath;
    private readonly Dictionary<string, double> _widths = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _groupVisibility = new(StringComparer.Ordinal);

    public TableLayoutPreferences(string filePath)
    {
        // A storage error, including a bad path in GetFullPath, is ignored. It can leave _filePath
        // null, and Save then does nothing.
        try
        {
            _filePath = Path.GetFullPath(filePath);
            if (!File.Exists(_filePath))
                return;

            using var document = JsonDocument.Parse(File.ReadAllText(_filePath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return;

            if (root.TryGetProperty("widths", out var widths) && widths.ValueKind == JsonValueKind.Object)
            {
                foreach (var width in widths.EnumerateObject())
                {
                    // Entries that are not numbers are skipped. SetWidth then drops keys that are
                    // empty and widths outside 20–2000.
                    if (width.Value.ValueKind == JsonValueKind.Number && width.Value.TryGetDouble(out var value))
                        SetWidth(width.Name, value);
                }
            }

            if (root.TryGetProperty("groupVisibility", out var groups) && groups.ValueKind == JsonValueKind.Object)
            {
                foreach (var group in groups.EnumerateObject())
                {
                    if (group.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        SetGroupVisible(group.Name, group.Value.GetBoolean());
                }
            }
        }
        catch (Exception ex) when (IsStorageError(ex))
        {
        }
    }

    /// <summary>
    /// A saved width wins over the measured one. Otherwise the measured width is rounded up and
    /// clamped to 62–160: 45.2 gives 62, 170.3 gives 160, and NaN gives 62.
    /// </summary>
    public double ResolveWidth(string? columnKey, double autoWidth)
    {
        return columnKey != null && _widths.TryGetValue(columnKey, out var saved)
            ? saved
            : double.IsNaN(autoWidth) ? 62 : Math.Clamp(Math.Ceiling(autoWidth), 62, 160);
    }

    public void SetWidth(string? columnKey, double width)
    {
        if (!string.IsNullOrEmpty(columnKey) && double.IsFinite(width) && width >= 20 && width <= 2000)
            _widths[columnKey] = width;
    }

    public bool IsGroupVisible(string? groupKey)
    {
        // A null key, or a group with no stored entry, counts as visible. Only an explicit false
        // hides a group.
        return groupKey == null || !_groupVisibility.TryGetValue(groupKey, out var visible) || visible;
    }

    public void SetGroupVisible(string? groupKey, bool visible)
    {
        if (!string.IsNullOrEmpty(groupKey))
            _groupVisibility[groupKey] = visible;
    }

    public void Save()
    {
        string? temporary = null;
        try
        {
            if (_filePath == null)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // The JSON goes to a uniquely named file next to the target and is then moved over it.
            // The target is therefore replaced by a complete file and is not written in place.
            temporary = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var json = JsonSerializer.Serialize(new { widths = _widths, groupVisibility = _groupVisibility }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(temporary, json);
            File.Move(temporary, _filePath, overwrite: true);
        }
        catch (Exception ex) when (IsStorageError(ex))
        {
        }
        finally
        {
            // This removes the temporary file if writing or moving it failed. After a successful
            // move the file is gone, and File.Delete does nothing for a missing file.
            if (temporary != null)
            {
                try { File.Delete(temporary); }
                catch (Exception ex) when (IsStorageError(ex)) { }
            }
        }
    }

    private static bool IsStorageError(Exception ex) => ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or System.Security.SecurityException;
}
