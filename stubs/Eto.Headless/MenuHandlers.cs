// A stand-in for the host's Eto platform, written for this project: headless handlers of the
// context menu and its button, check and separator items. A menu shown is handed to a hook.
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// A context menu. Show() raises Opening, hands the menu to HeadlessPlatform.ContextMenuHook
    /// (which picks an item with PerformClick), then raises Closing and Closed. The items live in
    /// the widget's Items.
    /// </summary>
    public class ContextMenuHandler : WidgetHandler<ContextMenu>, ContextMenu.IHandler
    {
        private new ContextMenu.ICallback Callback => (ContextMenu.ICallback)base.Callback;

        public ContextMenuSystemItems IncludeSystemItems { get; set; }

        public void Show(Control relativeTo, PointF? location)
        {
            HeadlessPlatform.Drive(() =>
            {
                Callback.OnOpening(Widget, EventArgs.Empty);
                HeadlessPlatform.ContextMenuHook?.Invoke(Widget, relativeTo);
                Callback.OnClosing(Widget, EventArgs.Empty);
                Callback.OnClosed(Widget, EventArgs.Empty);
            });
        }

        public void AddMenu(int index, MenuItem item)
        {
        }

        public void RemoveMenu(MenuItem item)
        {
        }

        public void Clear()
        {
        }
    }

    /// <summary>
    /// A menu item: text, tool tip, shortcut, enabled and visible. MenuItem.PerformClick() raises
    /// Click on the widget itself.
    /// </summary>
    public abstract class MenuItemHandler<TWidget> : WidgetHandler<TWidget>, MenuItem.IHandler
        where TWidget : MenuItem
    {
        public Keys Shortcut { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public void CreateFromCommand(Command command)
        {
            throw new NotSupportedException("The headless platform makes no menu items from commands.");
        }
    }

    /// <summary>A button menu item; its sub-items live in the widget's Items.</summary>
    public class ButtonMenuItemHandler : MenuItemHandler<ButtonMenuItem>, ButtonMenuItem.IHandler
    {
        public Image Image { get; set; }

        public void AddMenu(int index, MenuItem item)
        {
        }

        public void RemoveMenu(MenuItem item)
        {
        }

        public void Clear()
        {
        }
    }

    /// <summary>A check menu item; setting a different Checked raises CheckedChanged.</summary>
    public class CheckMenuItemHandler : MenuItemHandler<CheckMenuItem>, CheckMenuItem.IHandler
    {
        private bool _checked;

        public bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                ((CheckMenuItem.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty);
            }
        }
    }

    /// <summary>A separator between menu items.</summary>
    public class SeparatorMenuItemHandler : MenuItemHandler<SeparatorMenuItem>, SeparatorMenuItem.IHandler
    {
    }
}
