using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Rhino.Commands;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The plug-in's help window: the commands it adds to Rhino, by the names typed at the
    /// command line, found in the plug-in assembly itself.
    /// </summary>
    internal static class csHelp
    {
        /// <summary>The open help window, brought forward instead of opening a second one.</summary>
        private static Form _window;

        /// <summary>Opens the help window (modeless), or brings the open one to the front.</summary>
        public static void Show(IWin32Window owner)
        {
            if (_window != null && !_window.IsDisposed)
            {
                _window.BringToFront();
                _window.Activate();
                return;
            }

            var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            list.Items.AddRange(CommandNames().Cast<object>().ToArray());

            var header = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 40,
                Padding = new Padding(6),
                Text = "Commands of the BrareLin plug-in. Type a name at the Rhino command line to run it."
            };

            var form = new Form
            {
                Text = "BrareLin Help",
                ClientSize = new Size(420, 360),
                ShowInTaskbar = false,
                MinimizeBox = false
            };
            form.Controls.Add(list);
            form.Controls.Add(header);
            form.FormClosed += (s, e) => _window = null;
            csFormPlacement.CenterOnActiveScreen(form);

            _window = form;
            IWin32Window parent = owner ?? csRhinoUi.RhinoOwner;
            if (parent != null)
                form.Show(parent);
            else
                form.Show();
        }

        /// <summary>
        /// English names of every command class in this assembly, sorted. The name is read from
        /// the instance the host created, or, before that, from an instance made without running
        /// the constructor, so listing never registers a command a second time.
        /// </summary>
        private static List<string> CommandNames()
        {
            Type[] types;
            try
            {
                types = typeof(csHelp).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            var names = new List<string>();
            foreach (Type t in types)
            {
                if (t.IsAbstract || !typeof(Command).IsAssignableFrom(t))
                    continue;
                try
                {
                    PropertyInfo instance = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    var command = instance?.GetValue(null) as Command
                        ?? (Command)FormatterServices.GetUninitializedObject(t);
                    if (!string.IsNullOrWhiteSpace(command.EnglishName))
                        names.Add(command.EnglishName);
                }
                catch (Exception ex)
                {
                    csLogger.debug("[Help] Command " + t.Name + " could not be listed: " + ex.Message);
                }
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
