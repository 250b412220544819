// A stand-in for the host's Eto platform, written for this project: headless handlers of the grid
// view, its columns and its text and check box cells. The grid keeps its rows and selection in
// memory and reads and writes cell values through the cells' bindings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// A grid view. It lists the items of its data store (following collection changes) and keeps
    /// a selection of rows; a different selection raises SelectionChanged, and a new data store
    /// clears it. EditCell, ClickCell and DoubleClickCell play a user's actions on a cell.
    /// </summary>
    public class GridViewHandler : ControlHandler<GridView, Grid.ICallback>, GridView.IHandler
    {
        private IEnumerable<object> _dataStore;
        private List<object> _rows = new List<object>();
        private List<int> _selected = new List<int>();
        private int _editRow = -1;
        private int _editColumn = -1;

        public IEnumerable<object> DataStore
        {
            get { return _dataStore; }
            set
            {
                if (_dataStore is INotifyCollectionChanged oldStore)
                    oldStore.CollectionChanged -= OnStoreChanged;
                _dataStore = value;
                if (_dataStore is INotifyCollectionChanged newStore)
                    newStore.CollectionChanged += OnStoreChanged;
                _rows = _dataStore == null ? new List<object>() : _dataStore.ToList();
                _editRow = -1;
                SetSelection(Enumerable.Empty<int>());
            }
        }

        /// <summary>The items shown, one a row, in order.</summary>
        public IReadOnlyList<object> Rows => _rows;

        public IEnumerable<object> SelectedItems => _selected.Select(i => _rows[i]).ToList();

        public IEnumerable<int> SelectedRows
        {
            get { return _selected.ToList(); }
            set { SetSelection(value ?? Enumerable.Empty<int>()); }
        }

        public bool ShowHeader { get; set; } = true;
        public int RowHeight { get; set; }
        public bool AllowColumnReordering { get; set; }
        public bool AllowMultipleSelection { get; set; }
        public bool AllowEmptySelection { get; set; } = true;
        public GridLines GridLines { get; set; }
        public BorderType Border { get; set; }
        public bool IsEditing => _editRow >= 0;

        public void SelectRow(int row)
        {
            CheckRow(row);
            if (AllowMultipleSelection)
                SetSelection(_selected.Concat(new[] { row }));
            else
                SetSelection(new[] { row });
        }

        public void UnselectRow(int row)
        {
            SetSelection(_selected.Where(r => r != row));
        }

        /// <summary>Selects every row; a single-selection grid ignores it.</summary>
        public void SelectAll()
        {
            if (AllowMultipleSelection)
                SetSelection(Enumerable.Range(0, _rows.Count));
        }

        public void UnselectAll()
        {
            SetSelection(Enumerable.Empty<int>());
        }

        /// <summary>Nothing scrolls, but the row must exist.</summary>
        public void ScrollToRow(int row)
        {
            CheckRow(row);
        }

        /// <summary>Starts editing a cell, raising CellEditing.</summary>
        public void BeginEdit(int row, int column)
        {
            CheckRow(row);
            _editRow = row;
            _editColumn = column;
            Callback.OnCellEditing(Widget, CellArgs(row, column));
        }

        /// <summary>Ends the edit in progress, raising CellEdited.</summary>
        public bool CommitEdit()
        {
            if (_editRow < 0)
                return true;
            int row = _editRow;
            _editRow = -1;
            if (row < _rows.Count)
                Callback.OnCellEdited(Widget, CellArgs(row, _editColumn));
            return true;
        }

        public bool CancelEdit()
        {
            _editRow = -1;
            return true;
        }

        /// <summary>The rows read their items anew whenever asked, so there is nothing to reload.</summary>
        public void ReloadData(IEnumerable<int> rows)
        {
        }

        public GridCell GetCellAt(PointF location)
        {
            throw new NotSupportedException("The headless platform has no screen.");
        }

        public GridViewDragInfo GetDragInfo(DragEventArgs args)
        {
            throw new NotSupportedException("The headless platform has no drag and drop.");
        }

        /// <summary>
        /// The value a cell shows, read through its cell's binding: a string for a text box cell,
        /// a bool? for a check box cell.
        /// </summary>
        public object GetCellValue(int row, int column)
        {
            CheckRow(row);
            Cell cell = Widget.Columns[column].DataCell;
            object item = _rows[row];
            if (cell is TextBoxCell text)
                return text.Binding?.GetValue(item);
            if (cell is CheckBoxCell check)
                return check.Binding?.GetValue(item);
            throw new NotSupportedException("No headless value for a " + cell?.GetType().Name + ".");
        }

        /// <summary>
        /// Edits a cell as a user does: the row is selected, CellEditing is raised, the value
        /// (a string for a text box cell, a bool? for a check box cell) goes through the cell's
        /// binding, and CellEdited is raised. False, with nothing changed, when the grid is
        /// disabled or the column is hidden or not editable.
        /// </summary>
        public bool EditCell(int row, int column, object value)
        {
            CheckRow(row);
            GridColumn gridColumn = Widget.Columns[column];
            if (!Enabled || !gridColumn.Editable || !gridColumn.Visible)
                return false;
            HeadlessPlatform.Drive(() =>
            {
                HeadlessPlatform.SetFocus(Widget);
                SetSelection(new[] { row });
                BeginEdit(row, column);
                object item = _rows[row];
                if (gridColumn.DataCell is TextBoxCell text)
                    text.Binding?.SetValue(item, (string)value);
                else if (gridColumn.DataCell is CheckBoxCell check)
                    check.Binding?.SetValue(item, (bool?)value);
                else
                    throw new NotSupportedException("No headless edit for a " + gridColumn.DataCell?.GetType().Name + ".");
                CommitEdit();
            });
            return true;
        }

        /// <summary>
        /// Clicks a cell as a user does: the grid takes the focus, the row is selected, and
        /// CellClick and MouseUp are raised.
        /// </summary>
        public void ClickCell(int row, int column)
        {
            CheckRow(row);
            HeadlessPlatform.Drive(() =>
            {
                HeadlessPlatform.SetFocus(Widget);
                SetSelection(new[] { row });
                Callback.OnCellClick(Widget, MouseArgs(row, column));
                RaiseMouseUp();
            });
        }

        /// <summary>Double-clicks a cell: a click, then CellDoubleClick.</summary>
        public void DoubleClickCell(int row, int column)
        {
            ClickCell(row, column);
            HeadlessPlatform.Drive(() => Callback.OnCellDoubleClick(Widget, MouseArgs(row, column)));
        }

        private void CheckRow(int row)
        {
            if (row < 0 || row >= _rows.Count)
                throw new ArgumentOutOfRangeException(nameof(row), row, "The grid has " + _rows.Count + " rows.");
        }

        private GridViewCellEventArgs CellArgs(int row, int column)
        {
            GridColumn gridColumn = column >= 0 && column < Widget.Columns.Count ? Widget.Columns[column] : null;
            return new GridViewCellEventArgs(gridColumn, row, column, _rows[row]);
        }

        private GridCellMouseEventArgs MouseArgs(int row, int column)
        {
            return new GridCellMouseEventArgs(Widget.Columns[column], row, column, _rows[row], MouseButtons.Primary, Keys.None, PointF.Empty, null, 0f);
        }

        /// <summary>
        /// Sets the selected rows (one at most unless multiple selection is allowed) and raises
        /// SelectionChanged when they differ from before.
        /// </summary>
        private void SetSelection(IEnumerable<int> rows)
        {
            List<int> selection = rows.Where(r => r >= 0 && r < _rows.Count).Distinct().OrderBy(r => r).ToList();
            if (!AllowMultipleSelection && selection.Count > 1)
                selection = new List<int> { rows.Last(r => r >= 0 && r < _rows.Count) };
            if (selection.SequenceEqual(_selected))
                return;
            _selected = selection;
            Callback.OnSelectionChanged(Widget, EventArgs.Empty);
        }

        /// <summary>
        /// Follows a change of the data store: the selection stays on the items still listed.
        /// </summary>
        private void OnStoreChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            List<object> selectedItems = _selected.Select(i => _rows[i]).ToList();
            _rows = _dataStore.ToList();
            List<int> kept = new List<int>();
            foreach (object item in selectedItems)
            {
                int index = _rows.FindIndex(r => ReferenceEquals(r, item));
                if (index >= 0)
                    kept.Add(index);
            }
            if (_editRow >= _rows.Count)
                _editRow = -1;
            SetSelection(kept);
        }
    }

    /// <summary>A grid column: header, width, cell and the editable and visible flags.</summary>
    public class GridColumnHandler : WidgetHandler<GridColumn>, GridColumn.IHandler
    {
        public string HeaderText { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Sortable { get; set; }
        public bool AutoSize { get; set; } = true;
        public int Width { get; set; } = -1;
        public Cell DataCell { get; set; }
        public bool Editable { get; set; }
        public bool Visible { get; set; } = true;
        public bool Expand { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }
        public int MinWidth { get; set; }
        public int MaxWidth { get; set; } = int.MaxValue;
        public int DisplayIndex { get; set; }
        public string HeaderToolTip { get; set; }
        public IIndirectBinding<string> CellToolTipBinding { get; set; }
    }

    /// <summary>A text box cell; its value goes through the cell's Binding.</summary>
    public class TextBoxCellHandler : WidgetHandler<TextBoxCell>, TextBoxCell.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
    }

    /// <summary>A check box cell; its value goes through the cell's Binding.</summary>
    public class CheckBoxCellHandler : WidgetHandler<CheckBoxCell>, CheckBoxCell.IHandler
    {
    }
}
