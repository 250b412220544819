using System;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
  /// <summary>
  /// Scoped app-busy cursor for longer-running calculations. The wait cursor stays active
  /// until this scope disposes. Nested scopes share a depth counter, so only the outermost
  /// Dispose restores the default arrow cursor.
  /// </summary>
  public sealed class csWaitCursor : IDisposable
  {
    private bool _disposed;

    /// <summary>Number of currently open scopes.</summary>
    private static int _depth;

    private csWaitCursor()
    {
      _depth++;
      Application.UseWaitCursor = true;
      Cursor.Current = Cursors.WaitCursor;
    }

    /// <summary>Shows the wait cursor; dispose the result to restore.</summary>
    public static csWaitCursor Show()
    {
      return new csWaitCursor();
    }

    public void Dispose()
    {
      // Disposing a second time is ignored, so the depth is only decremented once per scope.
      if (_disposed) return;
      _disposed = true;

      // An inner scope closing keeps the busy cursor up, because an outer scope is still open.
      if (--_depth > 0)
      {
        Cursor.Current = Cursors.WaitCursor;
        return;
      }

      // The depth is reset to zero so it cannot go negative and stay out of balance.
      _depth = 0;
      Application.UseWaitCursor = false;
      Cursor.Current = Cursors.Default;
    }
  }
}
