// A stand-in for RhinoCommon's small Rhino.UI types (Dialogs, RhinoEtoApp, StatusBar,
// MouseCallback), written for this project: only the members BrareLin calls, plus host hooks
// for what a person would do (answer the colour dialog, click in a view).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace Rhino.UI
{
    /// <summary>The host's standard dialogs.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// Host: answers the colour dialog in place of a person: given the current colour, the
        /// colour picked, or null for Cancel. When it is not set the dialog is cancelled.
        /// </summary>
        public static Func<Color, Color?> ColorDialogAnswer { get; set; }

        /// <summary>Shows the colour dialog; true and the picked colour unless cancelled.</summary>
        public static bool ShowColorDialog(ref Color color)
        {
            Color? picked = ColorDialogAnswer?.Invoke(color);
            if (!picked.HasValue)
                return false;
            color = picked.Value;
            return true;
        }
    }

    /// <summary>The host's Eto application.</summary>
    public static class RhinoEtoApp
    {
        /// <summary>The main Eto window; the stand-in host has none, so null.</summary>
        public static Eto.Forms.Window MainWindow
        {
            get { return null; }
        }
    }

    /// <summary>The status bar: a progress meter and a message pane.</summary>
    public static class StatusBar
    {
        private static bool s_meterShown;
        private static int s_lower;
        private static int s_upper;
        private static int s_position;
        private static string s_message;

        /// <summary>Shows the progress meter from <paramref name="lowerLimit"/> to <paramref name="upperLimit"/>; answers 1.</summary>
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            s_meterShown = true;
            s_lower = lowerLimit;
            s_upper = upperLimit;
            s_position = lowerLimit;
            return 1;
        }

        /// <summary>Moves the meter to <paramref name="position"/> (or by it); answers the previous position, 0 when no meter shows.</summary>
        public static int UpdateProgressMeter(int position, bool absolute)
        {
            if (!s_meterShown)
                return 0;
            int previous = s_position;
            s_position = Math.Max(s_lower, Math.Min(s_upper, absolute ? position : s_position + position));
            return previous;
        }

        /// <summary>Hides the progress meter.</summary>
        public static void HideProgressMeter()
        {
            s_meterShown = false;
        }

        /// <summary>Shows a message in the message pane.</summary>
        public static void SetMessagePane(string message)
        {
            s_message = message;
        }

        /// <summary>Empties the message pane.</summary>
        public static void ClearMessagePane()
        {
            s_message = null;
        }
    }

    /// <summary>Mouse buttons.</summary>
    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4
    }

    /// <summary>Arguments of the mouse callbacks.</summary>
    public class MouseCallbackEventArgs : CancelEventArgs
    {
        internal MouseCallbackEventArgs(MouseButton button)
        {
            MouseButton = button;
        }

        /// <summary>The button pressed.</summary>
        public MouseButton MouseButton { get; }
    }

    /// <summary>Base class of code that watches the mouse in the views.</summary>
    public abstract class MouseCallback
    {
        private static readonly List<MouseCallback> s_enabled = new List<MouseCallback>();

        /// <summary>Whether the callback is called.</summary>
        public bool Enabled
        {
            get { return s_enabled.Contains(this); }
            set
            {
                if (value && !s_enabled.Contains(this))
                    s_enabled.Add(this);
                else if (!value)
                    s_enabled.Remove(this);
            }
        }

        /// <summary>Called when a mouse button goes down in a view.</summary>
        protected virtual void OnMouseDown(MouseCallbackEventArgs e)
        {
        }

        /// <summary>
        /// Host: a press of <paramref name="button"/> in a view: calls every enabled callback's
        /// OnMouseDown; answers true when one of them cancelled the click.
        /// </summary>
        public static bool RaiseMouseDown(MouseButton button)
        {
            var e = new MouseCallbackEventArgs(button);
            foreach (MouseCallback callback in s_enabled.ToArray())
                callback.OnMouseDown(e);
            return e.Cancel;
        }
    }
}
