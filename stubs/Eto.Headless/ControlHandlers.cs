// A stand-in for the host's Eto platform, written for this project: headless handlers of the
// common controls (label, button, check box, text box, search box, drop-down). Each keeps its
// state in memory, raises the events a change raises, and draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// What the platform needs of every headless control handler.
    /// </summary>
    internal interface IHeadlessControl
    {
        /// <summary>Raises GotFocus (true) or LostFocus (false).</summary>
        void RaiseFocus(bool got);

        /// <summary>Raises KeyDown for a key; true when a handler marked it handled.</summary>
        bool RaiseKeyDown(Keys key);

        /// <summary>Raises KeyUp for a key.</summary>
        void RaiseKeyUp(Keys key);
    }

    /// <summary>
    /// The state every control has: size, location, enabled, visible, tool tip, focus. Members
    /// that only make sense on a screen (drag and drop, mouse capture, screen points, gestures)
    /// are not supported.
    /// </summary>
    public abstract class ControlHandler<TWidget, TCallback> : WidgetHandler<TWidget>, Control.IHandler, IHeadlessControl
        where TWidget : Control
        where TCallback : class, Control.ICallback
    {
        private Size _size = new Size(-1, -1);

        /// <summary>The widget's callback, through which the handler raises its events.</summary>
        protected new TCallback Callback => (TCallback)base.Callback;

        /// <summary>The size set by the code; -1 in a dimension that was never set (auto size).</summary>
        public virtual Size Size
        {
            get { return _size; }
            set
            {
                if (_size == value)
                    return;
                _size = value;
                Callback.OnSizeChanged(Widget, EventArgs.Empty);
            }
        }

        /// <summary>The width part of Size.</summary>
        public int Width
        {
            get { return Size.Width; }
            set { Size = new Size(value, Size.Height); }
        }

        /// <summary>The height part of Size.</summary>
        public int Height
        {
            get { return Size.Height; }
            set { Size = new Size(Size.Width, value); }
        }

        public virtual Point Location { get; set; }
        public Color BackgroundColor { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public bool AllowDrop { get; set; }
        public ContextMenu ContextMenu { get; set; }
        public bool IsMouseCaptured => false;
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

        /// <summary>True while this control holds the keyboard focus.</summary>
        public bool HasFocus => ReferenceEquals(HeadlessPlatform.FocusedControl, Widget);

        /// <summary>Moves the keyboard focus here.</summary>
        public void Focus()
        {
            HeadlessPlatform.SetFocus(Widget);
        }

        /// <summary>Nothing is drawn, so there is nothing to repaint.</summary>
        public void Invalidate(bool invalidateChildren)
        {
        }

        /// <summary>Nothing is drawn, so there is nothing to repaint.</summary>
        public void Invalidate(Rectangle rect, bool invalidateChildren)
        {
        }

        public void SuspendLayout()
        {
        }

        public void ResumeLayout()
        {
        }

        public void UpdateLayout()
        {
        }

        public virtual void OnPreLoad(EventArgs e)
        {
        }

        public virtual void OnLoad(EventArgs e)
        {
        }

        public virtual void OnLoadComplete(EventArgs e)
        {
        }

        public virtual void OnUnLoad(EventArgs e)
        {
        }

        public void SetParent(Container oldParent, Container newParent)
        {
        }

        public void MapPlatformCommand(string systemCommand, Command command)
        {
        }

        public Window GetNativeParentWindow()
        {
            return null;
        }

        public SizeF GetPreferredSize(SizeF availableSize)
        {
            throw new NotSupportedException("The headless platform lays nothing out.");
        }

        public PointF PointFromScreen(PointF point)
        {
            throw new NotSupportedException("The headless platform has no screen.");
        }

        public PointF PointToScreen(PointF point)
        {
            throw new NotSupportedException("The headless platform has no screen.");
        }

        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset)
        {
            throw new NotSupportedException("The headless platform has no drag and drop.");
        }

        public bool CaptureMouse()
        {
            throw new NotSupportedException("The headless platform has no mouse.");
        }

        public void ReleaseMouseCapture()
        {
        }

        public void AddGesture(Gesture gesture)
        {
            throw new NotSupportedException("The headless platform has no gestures.");
        }

        public void RemoveGesture(Gesture gesture)
        {
            throw new NotSupportedException("The headless platform has no gestures.");
        }

        public void ClearGestures()
        {
        }

        void IHeadlessControl.RaiseFocus(bool got)
        {
            if (got)
                Callback.OnGotFocus(Widget, EventArgs.Empty);
            else
                Callback.OnLostFocus(Widget, EventArgs.Empty);
        }

        bool IHeadlessControl.RaiseKeyDown(Keys key)
        {
            KeyEventArgs down = new KeyEventArgs(key, KeyEventType.KeyDown);
            Callback.OnKeyDown(Widget, down);
            return down.Handled;
        }

        void IHeadlessControl.RaiseKeyUp(Keys key)
        {
            Callback.OnKeyUp(Widget, new KeyEventArgs(key, KeyEventType.KeyUp));
        }

        /// <summary>Raises MouseUp, as at the end of a click.</summary>
        internal void RaiseMouseUp()
        {
            Callback.OnMouseUp(Widget, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty));
        }
    }

    /// <summary>
    /// A control with text, text colour and font. Setting a different text raises TextChanged.
    /// </summary>
    public abstract class TextControlHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>
        where TWidget : TextControl
        where TCallback : class, TextControl.ICallback
    {
        private string _text = "";

        public string Text
        {
            get { return _text; }
            set
            {
                string text = value ?? "";
                if (text == _text)
                    return;
                _text = text;
                Callback.OnTextChanged(Widget, EventArgs.Empty);
            }
        }

        public Color TextColor { get; set; } = Colors.Black;
        public Font Font { get; set; }
        public bool UseMnemonic { get; set; } = true;
        public bool AlwaysShowMnemonic { get; set; }
    }

    /// <summary>A label.</summary>
    public class LabelHandler : TextControlHandler<Label, TextControl.ICallback>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public TextTrimming Trimming { get; set; }
    }

    /// <summary>A push button; a test clicks it with Button.PerformClick().</summary>
    public class ButtonHandler : TextControlHandler<Button, Button.ICallback>, Button.IHandler
    {
        public Image Image { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; }
    }

    /// <summary>A check box; setting a different Checked raises CheckedChanged.</summary>
    public class CheckBoxHandler : TextControlHandler<CheckBox, CheckBox.ICallback>, CheckBox.IHandler
    {
        private bool? _checked = false;

        public bool? Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            }
        }

        public bool ThreeState { get; set; }
    }

    /// <summary>A single-line text box; setting a different Text raises TextChanged.</summary>
    public class TextBoxHandler<TWidget> : TextControlHandler<TWidget, TextBox.ICallback>, TextBox.IHandler
        where TWidget : TextBox
    {
        public bool ReadOnly { get; set; }
        public int MaxLength { get; set; }
        public string PlaceholderText { get; set; }
        public int CaretIndex { get; set; }
        public Range<int> Selection { get; set; }
        public bool ShowBorder { get; set; } = true;
        public TextAlignment TextAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
        public bool AlwaysShowSelection { get; set; }

        /// <summary>Selects the whole text.</summary>
        public void SelectAll()
        {
            Selection = new Range<int>(0, Text.Length - 1);
        }

        public int GetCharacterIndex(PointF location)
        {
            throw new NotSupportedException("The headless platform has no screen.");
        }
    }

    /// <summary>A text box.</summary>
    public class TextBoxHandler : TextBoxHandler<TextBox>
    {
    }

    /// <summary>A search box: a text box with a placeholder.</summary>
    public class SearchBoxHandler : TextBoxHandler<SearchBox>, SearchBox.IHandler
    {
    }

    /// <summary>
    /// A drop-down list. It follows its data store (Items) through collection changes; setting a
    /// different SelectedIndex raises SelectedIndexChanged, and emptying the list clears it.
    /// </summary>
    public class DropDownHandler : ControlHandler<DropDown, DropDown.ICallback>, DropDown.IHandler
    {
        private IEnumerable<object> _dataStore;
        private int _selectedIndex = -1;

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
                SelectedIndex = -1;
            }
        }

        /// <summary>The number of items in the data store.</summary>
        public int Count => _dataStore == null ? 0 : _dataStore.Count();

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (value < -1 || value >= Count)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "No item at this index.");
                if (value == _selectedIndex)
                    return;
                _selectedIndex = value;
                Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }

        public Color TextColor { get; set; } = Colors.Black;
        public Font Font { get; set; }
        public bool ShowBorder { get; set; } = true;
        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }

        /// <summary>
        /// Keeps the selection on the same item where it can: an insertion or removal before it
        /// moves it, a replacement keeps it, and a reset, a move or the removal of the selected
        /// item clears it.
        /// </summary>
        private void OnStoreChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int index = _selectedIndex;
            if (index < 0)
                return;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewStartingIndex >= 0 && e.NewStartingIndex <= index)
                        index += e.NewItems.Count;
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= index)
                        index -= e.OldItems.Count;
                    else if (e.OldStartingIndex <= index)
                        index = -1;
                    break;
                case NotifyCollectionChangedAction.Replace:
                    break;
                default:
                    index = -1;
                    break;
            }
            if (index >= Count)
                index = -1;
            if (index == _selectedIndex)
                return;
            _selectedIndex = index;
            Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
        }
    }
}
