/*
 * Makes a WPF DataGrid select, navigate and copy cell by cell. The constructor switches the grid
 * to cell selection and hooks mouse, keyboard, current-cell and copy events, and the handlers then
 * rewrite SelectedCells themselves. A shared anchor (an item plus a column) marks where a range
 * starts. Plain clicks, plain arrow moves and ordinary current-cell changes set the anchor; Shift
 * clicks and Shift arrows extend a rectangle or a column range from it. Each programmatic change
 * here runs with _applyingSelection set, so CurrentCellChanged does not treat it as user
 * activation and move the anchor. Copying builds plain text, and an HTML table when needed,
 * through the TableSelection helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace CellTool.Controls;

/// <summary>Cell-level selection, keyboard navigation and copying for a data grid.</summary>
internal sealed partial class TableInteraction
{
    /// <summary>
    /// Grid being driven; set once in the constructor and never null.
    /// </summary>
    private readonly DataGrid _grid;
    /// <summary>
    /// Item and column where range selection starts. The stored item can drop out of Items, so
    /// ResolveAnchor re-checks it before use.
    /// </summary>
    private object? _anchorItem;
    private DataGridColumn? _anchorColumn;
    /// <summary>
    /// True while this class itself changes the current cell or the selection; CurrentCellChanged
    /// ignores changes made during that time.
    /// </summary>
    private bool _applyingSelection;
    /// <summary>
    /// True from a plain or Shift cell press until the deferred button-up work runs, or until an
    /// arrow key ends the drag early.
    /// </summary>
    private bool _mouseSelecting;
    /// <summary>
    /// Bumped on each button press and when a key ends a drag; a deferred button-up action runs
    /// only if the count is unchanged since it was queued.
    /// </summary>
    private int _selectionGesture;
    /// <summary>
    /// Cell under the pointer most recently seen during the current drag.
    /// </summary>
    private object? _mouseEndItem;
    private DataGridColumn? _mouseEndColumn;
    /// <summary>
    /// Column indexes held fixed during a run of Shift+arrow moves. Null means not computed yet; an
    /// empty array means nothing is held. Any non-Shift action resets it to null.
    /// </summary>
    private int[]? _preservedColumns;
    /// <summary>
    /// Whether the last click without Shift held Ctrl. It feeds the rule for holding columns fixed.
    /// </summary>
    private bool _additiveSelection;

    public TableInteraction(DataGrid grid)
    {
        // Cell selection must be on, because every handler below reads and writes SelectedCells
        // rather than SelectedItems.
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _grid.SelectionUnit = DataGridSelectionUnit.Cell;
        _grid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyExecuted,
                                                     CopyCanExecute));
        _grid.PreviewKeyDown += PreviewKeyDown;
        _grid.PreviewMouseLeftButtonDown += PreviewMouseLeftButtonDown;
        _grid.PreviewMouseMove += PreviewMouseMove;
        // Registered with handledEventsToo, so drag completion still runs when the grid or a
        // Shift-click handler has already marked the button-up as handled.
        _grid.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                         new MouseButtonEventHandler(PreviewMouseLeftButtonUp),
                         handledEventsToo: true);
        _grid.CurrentCellChanged += CurrentCellChanged;
        _grid.ContextMenu = CreateContextMenu();
    }

    /// <summary>
    /// Copy goes through the shared command, so CopyCanExecute enables it; select-all calls
    /// SelectAll directly.
    /// </summary>
    private ContextMenu CreateContextMenu()
    {
        var menu = new ContextMenu();
        var copy = new MenuItem { Header = "复制", Command = ApplicationCommands.Copy,
                                  CommandTarget = _grid };
        menu.Items.Add(copy);
        menu.Items.Add(new Separator());
        var all = new MenuItem { Header = "全选" };
        all.Click += (_, _) => SelectAll();
        menu.Items.Add(all);
        return menu;
    }

    /// <summary>
    /// Records the anchor only for ordinary activation. It skips changes this class makes itself,
    /// changes during a press or drag, changes while Shift is held, and invalid cells, so a Shift
    /// range keeps its starting point.
    /// </summary>
    private void CurrentCellChanged(object? sender, EventArgs e)
    {
        if (_applyingSelection || _mouseSelecting || Mouse.LeftButton == MouseButtonState.Pressed ||
            (Keyboard.Modifiers & ModifierKeys.Shift) != 0 || !_grid.CurrentCell.IsValid) return;
        _preservedColumns = null;
        // Track only ordinary single-cell activation, never shift-range extension.
        _anchorItem = _grid.CurrentCell.Item;
        _anchorColumn = _grid.CurrentCell.Column;
    }

    /// <summary>
    /// Runs before the grid's own click handling. Shift clicks on cells replace the grid's
    /// selection with a rectangle; plain and Ctrl clicks only move the anchor and let the grid
    /// select.
    /// </summary>
    private void PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Starting a new gesture cancels any button-up action still queued from the previous one.
        _selectionGesture++;
        // A Shift click keeps the additive flag from the click that set the anchor.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            _additiveSelection = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        _preservedColumns = null;
        _mouseSelecting = false;
        var source = e.OriginalSource as DependencyObject;
        // A press on a Thumb (a column resize grip) is left entirely to the grid.
        if (FindAncestor<Thumb>(source) != null) return;

        if (FindAncestor<DataGridColumnHeader>(source) is { Column: { } column })
        {
            HandleColumnHeader(column, Keyboard.Modifiers);
            return;
        }

        if (FindAncestor<DataGridCell>(source) is not { Column: not null } cell ||
            FindAncestor<DataGridRow>(cell) is not { } row) return;
        var item = _grid.ItemContainerGenerator.ItemFromContainer(row);
        // The container may not map to an item, as with a row that is being recycled; such presses
        // are ignored.
        if (item == DependencyProperty.UnsetValue || item == null) return;
        int rowIndex = _grid.Items.IndexOf(item);
        if (rowIndex < 0)
            return;

        var modifiers = Keyboard.Modifiers;
        _mouseSelecting = true;
        _mouseEndItem = item;
        _mouseEndColumn = cell.Column;
        // Shift click from anchor (4,2) onto row 1, column 0 selects rows 1–4 across columns 0–2,
        // and the event is marked handled so the grid does not redo the selection. Without a
        // resolvable anchor the press falls through to the grid unhandled.
        if ((modifiers & ModifierKeys.Shift) != 0)
        {
            var (anchorItem, anchorRow, anchorColumn) = ResolveAnchor();
            if (anchorItem != null && anchorColumn != null)
            {
                ApplyRectangle(anchorRow, ColumnPosition(anchorColumn),
                               rowIndex, ColumnPosition(cell.Column));
                e.Handled = true;
            }
            return;
        }
        _anchorItem = item;
        _anchorColumn = cell.Column;
    }

    /// <summary>
    /// Only records the cell under the pointer; the grid paints the drag selection, and this class
    /// only needs the end cell later.
    /// </summary>
    private void PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_mouseSelecting || e.LeftButton != MouseButtonState.Pressed) return;
        RememberMouseEnd(e.GetPosition(_grid));
    }

    /// <summary>
    /// Hit-tests the grid at the pointer and keeps the previous end cell when the point is not over
    /// a data cell, such as over a header or empty space.
    /// </summary>
    private void RememberMouseEnd(Point position)
    {
        if (FindAncestor<DataGridCell>(_grid.InputHitTest(position) as DependencyObject) is not { } cell ||
            FindAncestor<DataGridRow>(cell) is not { } row || cell.Column == null) return;
        var item = _grid.ItemContainerGenerator.ItemFromContainer(row);
        if (item == null || item == DependencyProperty.UnsetValue) return;
        _mouseEndItem = item;
        _mouseEndColumn = cell.Column;
    }

    /// <summary>
    /// Moves the current cell to the drag's end cell, but only after the grid has finished its own
    /// button-up processing. The move is queued at Input priority for that reason. A press or key
    /// that bumps _selectionGesture before the queued action runs cancels it.
    /// </summary>
    private void PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_mouseSelecting) return;
        RememberMouseEnd(e.GetPosition(_grid));
        var item = _mouseEndItem;
        var column = _mouseEndColumn;
        int gesture = _selectionGesture;
        _grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (gesture != _selectionGesture) return;
            // SetCurrentCell sets _applyingSelection, so the anchor stays at the pressed cell
            // while the current cell moves to the drag end.
            try { SetCurrentCell(item, column!); }
            finally { _mouseSelecting = false; }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Sets the current cell without disturbing the anchor or the selection. It does nothing for a
    /// null item or column, or for an item no longer in Items.
    /// </summary>
    private void SetCurrentCell(object? item, DataGridColumn? column)
    {
        if (item == null || column == null || !_grid.Items.Contains(item)) return;
        _applyingSelection = true;
        try { _grid.CurrentCell = new DataGridCellInfo(item, column); }
        finally { _applyingSelection = false; }
    }

    /// <summary>
    /// Header clicks select whole columns. Shift selects the range of visible columns from the
    /// anchor column to the clicked one; Ctrl toggles one column; a plain click selects just that
    /// column. Nothing happens for a hidden column or an empty grid.
    /// </summary>
    private void HandleColumnHeader(DataGridColumn column, ModifierKeys modifiers)
    {
        if ((modifiers & ModifierKeys.Shift) == 0)
            _additiveSelection = (modifiers & ModifierKeys.Control) != 0;
        _preservedColumns = null;
        var ordered = VisibleColumns();
        int clicked = ordered.IndexOf(column);
        if (clicked < 0 || _grid.Items.Count == 0) return;

        if ((modifiers & ModifierKeys.Shift) != 0)
        {
            var (_, _, anchoredColumn) = ResolveAnchor();
            // If the anchor column is hidden or there is no anchor, the range falls back to only
            // the clicked column.
            int anchor = anchoredColumn == null ? clicked : ordered.IndexOf(anchoredColumn);
            if (anchor < 0) anchor = clicked;
            ApplyColumnRange(ordered, anchor, clicked);
            // The current cell moves to the first row of the clicked column, but the anchor is
            // left in place so later Shift clicks keep the same origin.
            SetCurrentCell(_grid.Items[0], column);
            return;
        }

        if ((modifiers & ModifierKeys.Control) != 0)
        {
            // If every row's cell of the column is selected, the click removes all of that column's
            // cells; otherwise it adds the cells of the column that are not selected yet.
            bool allSelected = _grid.Items.Cast<object>().All(
                row => _grid.SelectedCells.Contains(new DataGridCellInfo(row, column)));
            _applyingSelection = true;
            try
            {
                if (allSelected)
                {
                    foreach (var info in _grid.SelectedCells
                                               .Where(c => c.IsValid && c.Column == column)
                                               .ToArray())
                        _grid.SelectedCells.Remove(info);
                }
                else
                    foreach (var row in _grid.Items)
                    {
                        var info = new DataGridCellInfo(row, column);
                        if (!_grid.SelectedCells.Contains(info)) _grid.SelectedCells.Add(info);
                    }
            }
            finally { _applyingSelection = false; }
            // After removing a column, focus goes to the column of the last remaining selected
            // cell. If none remains, the target is null and SetCurrentCell does nothing.
            var targetColumn = allSelected
                ? _grid.SelectedCells.Where(c => c.IsValid).Select(c => c.Column)
                                    .LastOrDefault()
                : column;
            _anchorItem = _grid.Items[0];
            _anchorColumn = targetColumn;
            SetCurrentCell(_anchorItem, targetColumn);
            return;
        }

        ApplyColumnRange(ordered, clicked, clicked);
        _anchorItem = _grid.Items[0];
        _anchorColumn = column;
        SetCurrentCell(_anchorItem, column);
    }

    /// <summary>
    /// Clears the selection and then selects every row of the visible columns between the two
    /// positions, in either order. Out-of-range ends are clamped first: with 5 columns, first=7 and
    /// last=1 select columns 1 to 4.
    /// </summary>
    private void ApplyColumnRange(IList<DataGridColumn> ordered, int first, int last)
    {
        first = Math.Max(0, Math.Min(first, ordered.Count - 1));
        last = Math.Max(0, Math.Min(last, ordered.Count - 1));
        int a = Math.Min(first, last), b = Math.Max(first, last);
        _applyingSelection = true;
        try
        {
            _grid.UnselectAllCells();
            for (int col = a; col <= b; col++)
            foreach (var row in _grid.Items)
                _grid.SelectedCells.Add(new DataGridCellInfo(row, ordered[col]));
        }
        finally { _applyingSelection = false; }
    }

    /// <summary>
    /// Ctrl+A and Ctrl+C are handled even on an empty grid. Arrow keys and Ctrl+Home/End are
    /// handled here; any other key falls through to the grid unhandled.
    /// </summary>
    private void PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Alt combinations report Key.System, so the real key is taken from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (key == Key.A && (modifiers & ModifierKeys.Control) != 0)
        {
            SelectAll(); e.Handled = true; return;
        }
        if (key == Key.C && (modifiers & ModifierKeys.Control) != 0)
        {
            CopySelection(); e.Handled = true; return;
        }
        if (_grid.Items.Count == 0 || VisibleColumns().Count == 0) return;
        bool ctrl = (modifiers & ModifierKeys.Control) != 0;
        bool shift = (modifiers & ModifierKeys.Shift) != 0;

        // Ctrl+Home targets row 0 of the first visible column; Ctrl+End targets the last row of
        // the last visible column.
        if (ctrl && key is Key.Home or Key.End)
        {
            int row = key == Key.Home ? 0 : _grid.Items.Count - 1;
            int column = key == Key.Home ? 0 : VisibleColumns().Count - 1;
            // With Shift the corner extends the selection from the anchor; without it the corner
            // becomes the only selected cell and the new anchor.
            var (anchorItem, anchorRow, anchorColumn) = shift ? ResolveAnchor() : (null, -1, null);
            // Shift without any anchor or current cell also ends up here, moving to the corner as
            // a plain jump.
            if (anchorItem != null)
                ApplyRectangle(anchorRow, ColumnPosition(anchorColumn!), row, column);
            else
            {
                _preservedColumns = null;
                _additiveSelection = false;
                MoveTo(row, column, true);
                _anchorItem = _grid.Items[row];
                _anchorColumn = VisibleColumns()[column];
            }
            e.Handled = true;
            return;
        }
        int rowDelta = 0, columnDelta = 0;
        // Each arrow changes exactly one axis by one step; NavigateSelection turns that into a
        // clamped step or, with Ctrl, a jump via MoveIndexToBoundary.
        switch (key)
        {
        case Key.Left: columnDelta = -1; break;
        case Key.Right: columnDelta = 1; break;
        case Key.Up: rowDelta = -1; break;
        case Key.Down: rowDelta = 1; break;
        default: return;
        }
        NavigateSelection(rowDelta, columnDelta, ctrl, shift);
        e.Handled = true;
    }

    /// <summary>
    /// Moves or extends the selection from the current cell. A drag that has not been finished yet
    /// is first committed at its end cell, and the gesture count is bumped so the queued button-up
    /// action is cancelled.
    /// </summary>
    private void NavigateSelection(int rowDelta, int columnDelta, bool ctrl, bool shift)
    {
        if (_mouseSelecting)
        {
            SetCurrentCell(_mouseEndItem, _mouseEndColumn!);
            _mouseSelecting = false;
            _selectionGesture++;
        }
        var current = CurrentPosition();
        // With no current cell in a visible column nothing moves, although the caller still marks
        // the key as handled.
        if (current.Item == null) return;
        int row = current.Row;
        int column = current.Column;
        var columns = VisibleColumns();
        if (ctrl)
        {
            if (rowDelta != 0)
                row = TableSelection.MoveIndexToBoundary(current.Row, _grid.Items.Count, rowDelta);
            if (columnDelta != 0)
                column = TableSelection.MoveIndexToBoundary(current.Column,
                                                             columns.Count, columnDelta);
        }
        else
        {
            // Plain steps are clamped to the grid: Up on row 0 stays on row 0 and Right on the
            // last column stays there.
            row = Math.Max(0, Math.Min(_grid.Items.Count - 1, current.Row + rowDelta));
            column = Math.Max(0, Math.Min(columns.Count - 1, current.Column + columnDelta));
        }

        if (shift)
        {
            var (anchorItem, anchorRow, anchorColumn) = ResolveAnchor();
            // An anchor column that is no longer visible gives -1; the current column is then used
            // instead.
            int anchor = anchorColumn == null ? current.Column : columns.IndexOf(anchorColumn);
            if (anchor < 0) anchor = current.Column;
            // Converts the current selection to (row index, visible column index) pairs, dropping
            // cells whose item or column is no longer present.
            var existing = _grid.SelectedCells
                .Where(c => c.IsValid)
                .Select(c => (item: _grid.Items.IndexOf(c.Item), column: columns.IndexOf(c.Column)))
                .Where(c => c.item >= 0 && c.column >= 0).ToList();
            // The selected columns stay fixed when more than one is selected and the
            // selection was additive or its columns are not contiguous.
            _preservedColumns ??= (existing.Select(c => c.column).Distinct()
                                          .OrderBy(c => c).ToArray() is { Length: > 1 } preserved
                                    && (_additiveSelection
                                        || (preserved[^1] - preserved[0] + 1) != preserved.Length)
                                   ? preserved : Array.Empty<int>());
            // When the anchor item is gone, the current row stands in as the anchor row. The
            // rowDelta flag tells ExtendSelection that the move was vertical.
            var selected = TableSelection.ExtendSelection(
                existing, anchorItem == null ? current.Row : anchorRow, anchor,
                row, column, rowDelta != 0, _preservedColumns);
            _applyingSelection = true;
            try
            {
                // The selection is rebuilt from scratch from the returned pairs; the current cell
                // goes to the moved-to cell and the anchor is left alone.
                _grid.UnselectAllCells();
                foreach (var (itemIndex, columnIndex) in selected)
                    _grid.SelectedCells.Add(
                        new DataGridCellInfo(_grid.Items[itemIndex], columns[columnIndex]));
                _grid.CurrentCell = new DataGridCellInfo(_grid.Items[row], columns[column]);
                _grid.ScrollIntoView(_grid.Items[row], columns[column]);
                _grid.Focus();
            }
            finally { _applyingSelection = false; }
        }
        else
        {
            _preservedColumns = null;
            _additiveSelection = false;
            MoveTo(row, column, true);
            _anchorItem = _grid.Items[row];
            _anchorColumn = columns[column];
        }
    }

    /// <summary>
    /// Makes a cell current, scrolls it into view and refocuses the grid; with select set, that
    /// cell becomes the only selection. Out-of-range indexes are ignored silently.
    /// </summary>
    private void MoveTo(int row, int column, bool select)
    {
        var columns = VisibleColumns();
        if (row < 0 || row >= _grid.Items.Count || column < 0 || column >= columns.Count) return;
        var item = _grid.Items[row];
        var target = columns[column];
        _applyingSelection = true;
        try
        {
            _grid.CurrentCell = new DataGridCellInfo(item, target);
            _grid.ScrollIntoView(item, target);
            if (select)
            {
                _grid.UnselectAllCells();
                _grid.SelectedCells.Add(new DataGridCellInfo(item, target));
            }
            _grid.Focus();
        }
        finally { _applyingSelection = false; }
    }

    /// <summary>
    /// Selects the rectangle between two corners after clamping each index into the grid. The
    /// second corner becomes the current cell, so the anchor end stays fixed while the other end
    /// follows the user.
    /// </summary>
    private void ApplyRectangle(int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        var columns = VisibleColumns();
        if (columns.Count == 0 || _grid.Items.Count == 0) return;
        firstRow = Math.Max(0, Math.Min(firstRow, _grid.Items.Count - 1));
        lastRow = Math.Max(0, Math.Min(lastRow, _grid.Items.Count - 1));
        firstColumn = Math.Max(0, Math.Min(firstColumn, columns.Count - 1));
        lastColumn = Math.Max(0, Math.Min(lastColumn, columns.Count - 1));
        int r1 = Math.Min(firstRow, lastRow), r2 = Math.Max(firstRow, lastRow);
        int c1 = Math.Min(firstColumn, lastColumn), c2 = Math.Max(firstColumn, lastColumn);
        _applyingSelection = true;
        try
        {
            _grid.UnselectAllCells();
            for (int row = r1; row <= r2; row++)
            for (int column = c1; column <= c2; column++)
                _grid.SelectedCells.Add(new DataGridCellInfo(_grid.Items[row], columns[column]));
            _grid.CurrentCell = new DataGridCellInfo(_grid.Items[lastRow], columns[lastColumn]);
            _grid.ScrollIntoView(_grid.Items[lastRow], columns[lastColumn]);
            _grid.Focus();
        }
        finally { _applyingSelection = false; }
    }

    /// <summary>
    /// Selects every cell and re-anchors at the top-left visible cell, so a later Shift move
    /// extends from there. _additiveSelection is left unchanged.
    /// </summary>
    private void SelectAll()
    {
        _preservedColumns = null;
        _applyingSelection = true;
        try { _grid.SelectAllCells(); }
        finally { _applyingSelection = false; }
        if (_grid.Items.Count > 0 && VisibleColumns().Count > 0)
        {
            _anchorItem = _grid.Items[0];
            _anchorColumn = VisibleColumns()[0];
        }
    }

    private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = _grid.SelectedCells.Count > 0;
        e.Handled = true;
    }

    private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        CopySelection();
        e.Handled = true;
    }

    /// <summary>
    /// Copies the bounding block of rows and visible columns that contain any selected cell, in row
    /// order and display order. Unselected cells inside the block become empty strings. With cells
    /// (0,A) and (2,C) selected, row 1 and column B are left out and rich is [[a0,""],["",c2]].
    /// </summary>
    private void CopySelection()
    {
        if (_grid.SelectedCells.Count == 0) return;
        var rows = new HashSet<int>();
        var columns = new HashSet<DataGridColumn>();
        var selected = new HashSet<(int Row, int DisplayIndex)>();
        foreach (var info in _grid.SelectedCells)
        {
            // Hidden columns and items that are no longer in Items are left out of the copy.
            if (!info.IsValid || info.Column == null || info.Column.Visibility != Visibility.Visible)
                continue;
            int row = _grid.Items.IndexOf(info.Item);
            if (row < 0) continue;
            rows.Add(row);
            columns.Add(info.Column);
            selected.Add((row, info.Column.DisplayIndex));
        }
        if (rows.Count == 0 || columns.Count == 0) return;
        var sortedRows = rows.OrderBy(i => i).ToList();
        var sortedColumns = columns.OrderBy(c => c.DisplayIndex).ToList();
        var columnByDisplayIndex = sortedColumns.ToDictionary(c => c.DisplayIndex);
        var displayIndices = sortedColumns.Select(c => c.DisplayIndex).ToList();
        // rich is the same block as values, passed only to NeedsHtml and ToHtmlTable. Export reads
        // cells lazily through the two callbacks instead.
        var rich = new List<IReadOnlyList<string>>(sortedRows.Count);
        foreach (var row in sortedRows)
        {
            var values = new List<string>(sortedColumns.Count);
            var source = _grid.Items[row];
            foreach (var column in sortedColumns)
                values.Add(selected.Contains((row, column.DisplayIndex))
                           ? ReadBoundValue(source, column) : string.Empty);
            rich.Add(values);
        }
        string text = TableSelection.Export(
            sortedRows, displayIndices, (row, column) => selected.Contains((row, column)),
            (row, column) => ReadBoundValue(_grid.Items[row], columnByDisplayIndex[column]));
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        if (TableSelection.NeedsHtml(rich))
            data.SetText(TableSelection.ToHtmlTable(rich), TextDataFormat.Html);
        // copy: true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>
    /// Only DataRowView items give text. Other items, unresolved columns, null and DBNull all give
    /// an empty string; other values are formatted with the current culture.
    /// </summary>
    private static string ReadBoundValue(object item, DataGridColumn column)
    {
        if (item is not DataRowView view) return string.Empty;
        var table = view.DataView.Table;
        var name = FindColumnName(table, column);
        if (name == null) return string.Empty;
        var value = view[name];
        return value == null || value == DBNull.Value
            ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
    }

    private static string? FindColumnName(DataTable table, DataGridColumn column)
    {
        // The header may differ from the column name; fall back to the sort path
        // and then to the binding path.
        if (column.Header is string header && !string.IsNullOrEmpty(header) &&
            table.Columns.Contains(header)) return header;
        if (!string.IsNullOrEmpty(column.SortMemberPath) &&
            table.Columns.Contains(column.SortMemberPath)) return column.SortMemberPath;
        string? path = (column as DataGridBoundColumn)?.Binding is Binding binding
            ? binding.Path?.Path : null;
        if (string.IsNullOrEmpty(path)) return null;
        if (table.Columns.Contains(path)) return path;
        // An indexer path such as "[Unit Price]" names the column inside brackets, so the brackets
        // are stripped before the lookup. A bare "[]" is excluded by the length check.
        if (path.Length > 2 && path[0] == '[' && path[^1] == ']')
        {
            string actualName = path[1..^1];
            if (table.Columns.Contains(actualName)) return actualName;
        }
        return null;
    }

    /// <summary>
    /// Returns the stored anchor while its item is still in Items. Otherwise it adopts the current
    /// cell as the new anchor, writing both fields, or returns (null, -1, null). The returned
    /// column may be hidden, so callers either map -1 to a fallback or let clamping absorb it.
    /// </summary>
    private (object? Item, int Row, DataGridColumn? Column) ResolveAnchor()
    {
        if (_anchorItem != null && _anchorColumn != null)
        {
            int knownRow = _grid.Items.IndexOf(_anchorItem);
            if (knownRow >= 0) return (_anchorItem, knownRow, _anchorColumn);
        }

        // Otherwise the current cell becomes the anchor; without one there is none.
        var current = CurrentPosition();
        if (current.Item != null)
        {
            var columns = VisibleColumns();
            _anchorItem = current.Item;
            _anchorColumn = columns[current.Column];
            return (_anchorItem, current.Row, _anchorColumn);
        }
        return (null, -1, null);
    }

    /// <summary>
    /// Gives the current cell as indexes into Items and the visible columns. If the cell is
    /// invalid, or its item or column is no longer present, it returns (null, -1, -1).
    /// </summary>
    private (object? Item, int Row, int Column) CurrentPosition()
    {
        var cell = _grid.CurrentCell;
        if (!cell.IsValid) return (null, -1, -1);
        int row = _grid.Items.IndexOf(cell.Item);
        int column = VisibleColumns().IndexOf(cell.Column);
        return row >= 0 && column >= 0 ? (cell.Item, row, column) : (null, -1, -1);
    }

    /// <summary>Visible columns in display order.</summary>
    private List<DataGridColumn> VisibleColumns() =>
        _grid.Columns.Where(c => c.Visibility == Visibility.Visible)
             .OrderBy(c => c.DisplayIndex).ToList();

    /// <summary>
    /// Returns -1 for a hidden column; ApplyRectangle clamps that to 0.
    /// </summary>
    private int ColumnPosition(DataGridColumn column) => VisibleColumns().IndexOf(column);
}
