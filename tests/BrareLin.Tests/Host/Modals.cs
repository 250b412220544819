using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BrareLin.Tests.Host
{
    /// <summary>
    /// Answers the modal WinForms windows (message boxes and dialogs) that an action opens, as a
    /// user would, so that the action's own code runs on past them.
    /// </summary>
    internal static class Modals
    {
        /// <summary>
        /// Runs <paramref name="action"/>. Each message box it opens is answered with the next of
        /// <paramref name="answers"/> (a button's text, e.g. "Yes"), or closed when none is left;
        /// each other modal window goes to <paramref name="onForm"/>, or is closed. Answers one
        /// line per window: "caption: message" for a message box, "Type: caption" otherwise.
        /// </summary>
        public static List<string> Answer(Action action, Action<Form> onForm = null, params string[] answers)
        {
            var seen = new List<string>();
            var queue = new Queue<string>(answers);
            var handled = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !handled.Contains(f)).ToList())
                    {
                        handled.Add(f);
                        var text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (text == null)
                        {
                            seen.Add(f.GetType().Name + ": " + f.Text);
                            if (onForm != null) onForm(f);
                            else f.Close();
                            continue;
                        }
                        seen.Add(f.Text + ": " + text.GetValue(f));
                        string wanted = queue.Count > 0 ? queue.Dequeue() : null;
                        Button button = f.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == wanted);
                        if (button != null) button.PerformClick();
                        else f.Close();
                    }
                };
                timer.Start();
                action();
            }
            return seen;
        }
    }
}
