// A stand-in for the host's Eto platform, written for this project: headless handlers of the
// containers (group box, table layout) and windows (dialog, form). Windows open and close with
// their load, shown, closing and closed events; a modal dialog is handed to a hook.
using System;
using System.Collections.Generic;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// A container: its client size is its size, since nothing draws a border.
    /// </summary>
    public abstract class ContainerHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>
        where TWidget : Container
        where TCallback : class, Control.ICallback
    {
        public Size ClientSize
        {
            get { return Size; }
            set { Size = value; }
        }

        public bool RecurseToChildren => true;
    }

    /// <summary>A panel: one content control inside a padding.</summary>
    public abstract class PanelHandler<TWidget, TCallback> : ContainerHandler<TWidget, TCallback>
        where TWidget : Panel
        where TCallback : class, Control.ICallback
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }

        public override IEnumerable<Control> VisualControls
        {
            get
            {
                if (Content != null)
                    yield return Content;
            }
        }
    }

    /// <summary>A group box: a panel with a caption.</summary>
    public class GroupBoxHandler : PanelHandler<GroupBox, Control.ICallback>, GroupBox.IHandler
    {
        public Font Font { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; } = Colors.Black;
    }

    /// <summary>
    /// A table layout: a grid of cells, each holding one control, with the scale flags of its
    /// columns and rows. Nothing is positioned, since nothing is drawn.
    /// </summary>
    public class TableLayoutHandler : ContainerHandler<TableLayout, Control.ICallback>, TableLayout.IHandler
    {
        private Control[,] _cells = new Control[0, 0];
        private bool[] _columnScale = new bool[0];
        private bool[] _rowScale = new bool[0];

        public Size Spacing { get; set; }
        public Padding Padding { get; set; }

        /// <summary>The control in a cell, or null for an empty cell.</summary>
        public Control GetCell(int column, int row)
        {
            return _cells[column, row];
        }

        public override IEnumerable<Control> VisualControls => _cells.Cast<Control>().Where(c => c != null).ToList();

        /// <summary>Makes an empty table of the given size.</summary>
        public void CreateControl(int columns, int rows)
        {
            _cells = new Control[columns, rows];
            _columnScale = new bool[columns];
            _rowScale = new bool[rows];
        }

        public void Add(Control child, int x, int y)
        {
            _cells[x, y] = child;
        }

        public void Move(Control child, int x, int y)
        {
            Remove(child);
            Add(child, x, y);
        }

        public void Remove(Control child)
        {
            for (int x = 0; x < _cells.GetLength(0); x++)
            {
                for (int y = 0; y < _cells.GetLength(1); y++)
                {
                    if (ReferenceEquals(_cells[x, y], child))
                        _cells[x, y] = null;
                }
            }
        }

        public bool GetColumnScale(int column)
        {
            return _columnScale[column];
        }

        public void SetColumnScale(int column, bool scale)
        {
            _columnScale[column] = scale;
        }

        public bool GetRowScale(int row)
        {
            return _rowScale[row];
        }

        public void SetRowScale(int row, bool scale)
        {
            _rowScale[row] = scale;
        }

        public void Update()
        {
        }
    }

    /// <summary>
    /// A window. Opening it raises LoadComplete and Shown; Close() raises Closing (which may cancel)
    /// and Closed. Closing a window that is not open does nothing.
    /// </summary>
    public abstract class WindowHandler<TWidget> : PanelHandler<TWidget, Window.ICallback>
        where TWidget : Window
    {
        private Point _location;

        /// <summary>True from opening until closed.</summary>
        public bool IsOpen { get; private set; }

        /// <summary>The owner window given by the code, or null.</summary>
        public Window Owner { get; private set; }

        public override Point Location
        {
            get { return _location; }
            set
            {
                if (_location == value)
                    return;
                _location = value;
                Callback.OnLocationChanged(Widget, EventArgs.Empty);
            }
        }

        public Rectangle Bounds
        {
            get { return new Rectangle(Location, Size); }
            set
            {
                Location = value.Location;
                Size = value.Size;
            }
        }

        public Rectangle RestoreBounds => Bounds;
        public string Title { get; set; }
        public ToolBar ToolBar { get; set; }
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public double Opacity { get; set; } = 1.0;
        public Screen Screen => null;
        public bool Resizable { get; set; } = true;
        public bool Maximizable { get; set; } = true;
        public bool Minimizable { get; set; } = true;
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public float LogicalPixelSize => 1f;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }

        public void SetOwner(Window owner)
        {
            Owner = owner;
        }

        public void BringToFront()
        {
        }

        public void SendToBack()
        {
        }

        /// <summary>Closes the window unless a Closing handler cancels.</summary>
        public void Close()
        {
            if (!IsOpen)
                return;
            CancelEventArgs closing = new CancelEventArgs();
            Callback.OnClosing(Widget, closing);
            if (closing.Cancel)
                return;
            IsOpen = false;
            Visible = false;
            Control focused = HeadlessPlatform.FocusedControl;
            if (focused != null && ReferenceEquals(focused.ParentWindow, Widget))
                HeadlessPlatform.SetFocus(null);
            Callback.OnClosed(Widget, EventArgs.Empty);
        }

        /// <summary>Marks the window open and raises LoadComplete and Shown.</summary>
        protected void Open()
        {
            IsOpen = true;
            Visible = true;
            Callback.OnLoadComplete(Widget, EventArgs.Empty);
            Callback.OnShown(Widget, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A dialog. ShowModal opens it and hands it to HeadlessPlatform.ModalHook, which plays the
    /// user; a dialog still open after that is closed as by its close box.
    /// </summary>
    public class DialogHandler : WindowHandler<Dialog>, Dialog.IHandler
    {
        public DialogDisplayMode DisplayMode { get; set; }
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }

        public void ShowModal()
        {
            HeadlessPlatform.RunModal(() =>
            {
                Open();
                HeadlessPlatform.ModalHook?.Invoke(Widget);
                Close();
            });
        }

        public Task ShowModalAsync()
        {
            ShowModal();
            return Task.FromResult(true);
        }

        public void InsertDialogButton(bool positive, int index, Button item)
        {
        }

        public void RemoveDialogButton(bool positive, int index, Button item)
        {
        }
    }

    /// <summary>A modeless form: Show() opens it and returns at once.</summary>
    public class FormHandler : WindowHandler<Form>, Form.IHandler
    {
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;

        public void Show()
        {
            Open();
        }
    }
}
