using System;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Shared UI helpers for dialogs opened by BrareLin.
    ///
    /// WinForms dialogs use an IWin32Window owner.
    /// </summary>
    internal static class csRhinoUi
    {
        /// <summary>
        /// Native owner for WinForms dialogs opened while Rhino is active.
        /// Returns null when no valid owner handle exists.
        /// </summary>
        public static IWin32Window RhinoOwner
        {
            get
            {
                try
                {
                    var handle = Rhino.RhinoApp.MainWindowHandle();
                    // A zero handle gives a null owner, which MessageBox and ShowDialog accept as
                    // having no owner.
                    return handle != IntPtr.Zero ? new Win32Owner(handle) : null;
                }
                catch
                {
                    // Any failure to reach Rhino's window gives no owner rather than an exception
                    // in a dialog call.
                    return null;
                }
            }
        }

        private sealed class Win32Owner : IWin32Window
        {
            public IntPtr Handle { get; }

            public Win32Owner(IntPtr handle)
            {
                Handle = handle;
            }
        }

        ////////////////////////////////////////////////////////////////////////////
        // Wait cursor
        ////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Shows an hourglass for the lifetime of the returned scope and gives the
        /// cursor back afterwards. For the click handlers that block Rhino while doing real
        /// work: the frozen white arrow reads as a hung application. Dispose it even on the
        /// error paths, or the hourglass sticks.
        /// </summary>
        public static IDisposable Busy()
        {
            return new BusyScope();
        }

        private sealed class BusyScope : IDisposable
        {
            private readonly Cursor _previous;
            private bool _done;

            public BusyScope()
            {
                // The previous cursor is captured so that Dispose can restore it. Nested scopes
                // unwind in reverse order.
                _previous = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
            }

            public void Dispose()
            {
                // Dispose is idempotent, so a second call does not overwrite a cursor set after
                // the first one.
                if (_done) return;
                _done = true;
                try
                {
                    Cursor.Current = _previous;
                }
                catch
                {
                    // The dialog may already be gone — not worth a stack trace at shutdown.
                }
            }
        }
    }
}
