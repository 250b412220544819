// A stand-in for the host's Eto platform, written for this project: a headless Eto.Forms platform
// that keeps each control's state in memory and draws nothing. Only the widgets the project's Eto
// dialogs use are registered, with the members those dialogs reach.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// A headless Eto platform. Controls keep their state (text, checks, selection, data store,
    /// size, enabled, visible) in memory, raise the events a user's action would raise, and draw
    /// nothing. Modal dialogs, message boxes, file dialogs and context menus are handed to static
    /// hooks that a test or run sets; without a hook each answers as a cancelled one does.
    /// </summary>
    public class HeadlessPlatform : Platform
    {
        private static readonly object InitLock = new object();
        private static readonly Queue<Action> Pending = new Queue<Action>();
        private static int _driveDepth;

        /// <summary>
        /// Registers the handlers of every widget the dialogs create.
        /// </summary>
        public HeadlessPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<GroupBox.IHandler>(() => new GroupBoxHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<SearchBox.IHandler>(() => new SearchBoxHandler());
            Add<DropDown.IHandler>(() => new DropDownHandler());
            Add<GridView.IHandler>(() => new GridViewHandler());
            Add<GridColumn.IHandler>(() => new GridColumnHandler());
            Add<TextBoxCell.IHandler>(() => new TextBoxCellHandler());
            Add<CheckBoxCell.IHandler>(() => new CheckBoxCellHandler());
            Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
            Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
            Add<CheckMenuItem.IHandler>(() => new CheckMenuItemHandler());
            Add<SeparatorMenuItem.IHandler>(() => new SeparatorMenuItemHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<SaveFileDialog.IHandler>(() => new SaveFileDialogHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<SystemColors.IHandler>(() => new SystemColorsHandler());
        }

        /// <summary>The platform's identifier.</summary>
        public override string ID => "Headless";

        /// <summary>The dialogs are desktop dialogs.</summary>
        public override bool IsDesktop => true;

        /// <summary>
        /// Called with each dialog shown modally, after it has loaded. The hook plays the user: it
        /// fills controls, clicks buttons and so closes the dialog. ShowModal then returns what the
        /// dialog's own code set. A dialog still open when the hook returns, or shown with no hook,
        /// is closed as by its close box, so a Dialog&lt;T&gt; returns default(T).
        /// </summary>
        public static Action<Dialog> ModalHook { get; set; }

        /// <summary>
        /// Answers each message box. Without a hook the answer is the box's explicit default button,
        /// else its cancel answer (Ok for an Ok box, No for Yes/No, Cancel otherwise).
        /// </summary>
        public static Func<MessageBoxHandler, DialogResult> MessageBoxHook { get; set; }

        /// <summary>
        /// Answers each file dialog, with its parent window. The hook sets FileName and returns Ok;
        /// without a hook the dialog is cancelled.
        /// </summary>
        public static Func<FileDialog, Window, DialogResult> FileDialogHook { get; set; }

        /// <summary>
        /// Called with each context menu shown and the control it is shown at. The hook picks an
        /// item with PerformClick(); without a hook the menu is dismissed.
        /// </summary>
        public static Action<ContextMenu, Control> ContextMenuHook { get; set; }

        /// <summary>The control holding the keyboard focus, or null.</summary>
        public static Control FocusedControl { get; private set; }

        /// <summary>
        /// Initialises Eto with this platform and creates the Eto application, as the host does at
        /// start. Safe to call again: the first platform and application stay in use.
        /// </summary>
        public static Application Initialize()
        {
            lock (InitLock)
            {
                HeadlessPlatform platform = Instance as HeadlessPlatform;
                if (platform == null)
                {
                    platform = new HeadlessPlatform();
                    Initialize(platform);
                }
                if (Application.Instance == null)
                    new Application(platform);
                return Application.Instance;
            }
        }

        /// <summary>
        /// Moves the keyboard focus to a control, raising LostFocus on the one that had it and
        /// GotFocus on the new one.
        /// </summary>
        internal static void SetFocus(Control control)
        {
            Control old = FocusedControl;
            if (ReferenceEquals(old, control))
                return;
            FocusedControl = control;
            if (old != null)
                (old.Handler as IHeadlessControl)?.RaiseFocus(false);
            if (control != null)
                (control.Handler as IHeadlessControl)?.RaiseFocus(true);
        }

        /// <summary>
        /// Runs a simulated user action. Actions posted with Application.AsyncInvoke while it runs
        /// are run after it, as a UI loop would run them once the current event is handled.
        /// </summary>
        internal static void Drive(Action action)
        {
            _driveDepth++;
            try
            {
                action();
            }
            finally
            {
                _driveDepth--;
            }
            if (_driveDepth == 0)
                RunPending();
        }

        /// <summary>
        /// Runs a modal loop: actions posted while it runs are run at once, as a modal loop pumps
        /// them, and so are those still waiting when it starts.
        /// </summary>
        internal static void RunModal(Action loop)
        {
            int depth = _driveDepth;
            _driveDepth = 0;
            try
            {
                RunPending();
                loop();
            }
            finally
            {
                _driveDepth = depth;
            }
        }

        /// <summary>
        /// Posts an action: run at once outside a simulated user action, else queued until it ends.
        /// </summary>
        internal static void Post(Action action)
        {
            if (_driveDepth > 0)
            {
                Pending.Enqueue(action);
                return;
            }
            action();
        }

        /// <summary>Runs the queued actions, including any they post in turn.</summary>
        internal static void RunPending()
        {
            while (Pending.Count > 0)
                Pending.Dequeue()();
        }
    }
}
