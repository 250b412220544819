// A stand-in for the host's Eto platform, written for this project: headless handlers of the
// application, the message box, the save file dialog, the system font and the system colours.
// Message boxes and file dialogs are logged to standard output and answered by hooks.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// The application. There is no UI loop: Invoke runs at once, AsyncInvoke runs once the
    /// simulated user action in progress ends (at once outside one), and RunIteration runs what
    /// is waiting.
    /// </summary>
    public class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
    {
        public bool QuitIsSupported => false;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public Theme Theme { get; set; }

        public void Attach(object context)
        {
        }

        public void Run()
        {
            throw new NotSupportedException("The headless platform has no UI loop; windows are driven by their hooks.");
        }

        public void Quit()
        {
        }

        public void Open(string url)
        {
            throw new NotSupportedException("The headless platform opens no URLs.");
        }

        public void Invoke(Action action)
        {
            action();
        }

        public void AsyncInvoke(Action action)
        {
            HeadlessPlatform.Post(action);
        }

        public void OnMainFormChanged()
        {
        }

        public void Restart()
        {
            throw new NotSupportedException("The headless platform cannot restart.");
        }

        public void RunIteration()
        {
            HeadlessPlatform.RunPending();
        }
    }

    /// <summary>
    /// A message box. It is written to standard output and answered by
    /// HeadlessPlatform.MessageBoxHook, or by its default answer when no hook is set.
    /// </summary>
    public class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        /// <summary>The control the box was shown for, or null.</summary>
        public Control Parent { get; private set; }

        /// <summary>
        /// The answer without a hook: the explicit default button, else the cancel answer
        /// (Ok for an Ok box, No for Yes/No, Cancel for the boxes with a Cancel button).
        /// </summary>
        public DialogResult DefaultAnswer
        {
            get
            {
                // OK and Yes share one value: the first button of the box.
                bool yesNo = Buttons == MessageBoxButtons.YesNo || Buttons == MessageBoxButtons.YesNoCancel;
                switch (DefaultButton)
                {
                    case MessageBoxDefaultButton.OK:
                        return yesNo ? DialogResult.Yes : DialogResult.Ok;
                    case MessageBoxDefaultButton.No:
                        return DialogResult.No;
                    case MessageBoxDefaultButton.Cancel:
                        return DialogResult.Cancel;
                }
                switch (Buttons)
                {
                    case MessageBoxButtons.OK:
                        return DialogResult.Ok;
                    case MessageBoxButtons.YesNo:
                        return DialogResult.No;
                    default:
                        return DialogResult.Cancel;
                }
            }
        }

        public DialogResult ShowDialog(Control parent)
        {
            Parent = parent;
            Func<MessageBoxHandler, DialogResult> hook = HeadlessPlatform.MessageBoxHook;
            DialogResult answer = hook != null ? hook(this) : DefaultAnswer;
            Console.WriteLine("[Eto MessageBox] " + Type + " \"" + Caption + "\" (" + Buttons + "): " + Text + " -> " + answer);
            return answer;
        }
    }

    /// <summary>
    /// A save file dialog: title, file name, filters and directory in memory. ShowDialog is logged
    /// to standard output and answered by HeadlessPlatform.FileDialogHook; without one it is
    /// cancelled.
    /// </summary>
    public class SaveFileDialogHandler : WidgetHandler<SaveFileDialog>, SaveFileDialog.IHandler
    {
        private readonly List<FileFilter> _filters = new List<FileFilter>();

        public string FileName { get; set; }
        public int CurrentFilterIndex { get; set; }
        public bool CheckFileExists { get; set; }
        public string Title { get; set; }
        public Uri Directory { get; set; }

        /// <summary>The filters, in order.</summary>
        public IReadOnlyList<FileFilter> Filters => _filters;

        public void InsertFilter(int index, FileFilter filter)
        {
            _filters.Insert(index, filter);
        }

        public void RemoveFilter(int index)
        {
            _filters.RemoveAt(index);
        }

        public void ClearFilters()
        {
            _filters.Clear();
        }

        public DialogResult ShowDialog(Window parent)
        {
            Func<FileDialog, Window, DialogResult> hook = HeadlessPlatform.FileDialogHook;
            DialogResult answer = hook != null ? hook(Widget, parent) : DialogResult.Cancel;
            Console.WriteLine("[Eto SaveFileDialog] \"" + Title + "\": " + FileName + " -> " + answer);
            return answer;
        }
    }

    /// <summary>
    /// A system font: its kind, size and style. Metrics need a renderer, which there is not.
    /// </summary>
    public class FontHandler : WidgetHandler<Font>, Font.IHandler
    {
        /// <summary>The point size of the system font when the code gives none.</summary>
        public const float SystemFontSize = 9f;

        /// <summary>The system font this font was made from.</summary>
        public SystemFont SystemFont { get; private set; }

        public float Size { get; private set; }
        public FontStyle FontStyle { get; private set; }
        public FontDecoration FontDecoration { get; private set; }
        public string FamilyName => "sans-serif";

        public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
        {
            SystemFont = systemFont;
            Size = size ?? SystemFontSize;
            FontStyle = systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None;
            FontDecoration = decoration;
        }

        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            throw new NotSupportedException("The headless platform has system fonts only.");
        }

        public void Create(FontTypeface typeface, float size, FontDecoration decoration)
        {
            throw new NotSupportedException("The headless platform has system fonts only.");
        }

        public FontFamily Family => throw new NotSupportedException("The headless platform has system fonts only.");
        public FontTypeface Typeface => throw new NotSupportedException("The headless platform has system fonts only.");
        public float XHeight => throw NoMetrics();
        public float Ascent => throw NoMetrics();
        public float Descent => throw NoMetrics();
        public float LineHeight => throw NoMetrics();
        public float Leading => throw NoMetrics();
        public float Baseline => throw NoMetrics();
        public float UnderlinePosition => throw NoMetrics();
        public float UnderlineThickness => throw NoMetrics();

        public SizeF MeasureString(string text)
        {
            throw NoMetrics();
        }

        private static Exception NoMetrics()
        {
            return new NotSupportedException("The headless platform measures no text.");
        }
    }

    /// <summary>The system colours: those of a light desktop theme.</summary>
    public class SystemColorsHandler : SystemColors.IHandler
    {
        public Color DisabledText => Color.FromArgb(0x6D, 0x6D, 0x6D, 0xFF);
        public Color ControlText => Colors.Black;
        public Color HighlightText => Colors.White;
        public Color Control => Color.FromArgb(0xF0, 0xF0, 0xF0, 0xFF);
        public Color ControlBackground => Colors.White;
        public Color Highlight => Color.FromArgb(0x33, 0x99, 0xFF, 0xFF);
        public Color WindowBackground => Colors.White;
        public Color SelectionText => Colors.White;
        public Color Selection => Color.FromArgb(0x33, 0x99, 0xFF, 0xFF);
        public Color LinkText => Colors.Blue;
    }
}
