// A stand-in for RhinoCommon's Rhino.UI.Panels, written for this project: only the members
// BrareLin calls. A registered panel class is created on first open and hosted in a WinForms
// window of its own (its "dock bar"); closing hides the window and keeps the instance.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    /// <summary>Dockable panels: registration, opening, closing, lookup.</summary>
    public static class Panels
    {
        private static readonly Dictionary<Guid, PanelInfo> s_panels = new Dictionary<Guid, PanelInfo>();

        /// <summary>
        /// Registers a panel class. Its id is the class's GUID (its
        /// System.Runtime.InteropServices.GuidAttribute), as in Rhino.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon icon)
        {
            if (type == null || s_panels.ContainsKey(type.GUID))
                return;
            s_panels[type.GUID] = new PanelInfo { Type = type, Caption = caption, Icon = icon };
        }

        /// <summary>True when the panel is open and its window shows.</summary>
        public static bool IsPanelVisible(Guid panelId)
        {
            return s_panels.TryGetValue(panelId, out PanelInfo info) && info.IsVisible;
        }

        /// <summary>The ids of the panels whose windows show.</summary>
        public static Guid[] GetOpenPanelIds()
        {
            return s_panels.Where(p => p.Value.IsVisible).Select(p => p.Key).ToArray();
        }

        /// <summary>The id of the window (dock bar) that holds an open panel, or Guid.Empty.</summary>
        public static Guid PanelDockBar(Guid panelId)
        {
            return s_panels.TryGetValue(panelId, out PanelInfo info) && info.IsVisible ? info.DockBarId : Guid.Empty;
        }

        /// <summary>Opens the panel of <paramref name="panelType"/>; answers the id of the window that holds it.</summary>
        public static Guid OpenPanel(Guid dockBarId, Type panelType)
        {
            if (panelType == null || !s_panels.TryGetValue(panelType.GUID, out PanelInfo info))
                return Guid.Empty;
            Open(info);
            return info.DockBarId;
        }

        /// <summary>Opens the panel with <paramref name="panelId"/>.</summary>
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            if (s_panels.TryGetValue(panelId, out PanelInfo info))
                Open(info);
        }

        /// <summary>Hides the panel's window; the panel instance is kept.</summary>
        public static void ClosePanel(Guid panelId)
        {
            if (s_panels.TryGetValue(panelId, out PanelInfo info) && info.Host != null && !info.Host.IsDisposed)
                info.Host.Hide();
        }

        /// <summary>The panel instance, or null when it was never opened.</summary>
        public static object GetPanel(Guid panelId)
        {
            return s_panels.TryGetValue(panelId, out PanelInfo info) ? info.Instance : null;
        }

        // At exit: every panel window is closed and disposed.
        internal static void CloseAll()
        {
            foreach (PanelInfo info in s_panels.Values)
            {
                if (info.Host != null && !info.Host.IsDisposed)
                {
                    info.Closing = true;
                    info.Host.Close();
                    info.Host.Dispose();
                }
                info.Host = null;
                info.Instance = null;
            }
        }

        private static void Open(PanelInfo info)
        {
            if (info.Instance == null)
                info.Instance = Activator.CreateInstance(info.Type);
            if (info.Host == null || info.Host.IsDisposed)
            {
                var control = (Control)info.Instance;
                var host = new Form
                {
                    Text = info.Caption,
                    Icon = info.Icon,
                    ShowInTaskbar = false,
                    ClientSize = new Size(Math.Max(control.Width, 420), Math.Max(control.Height, 700))
                };
                control.Dock = DockStyle.Fill;
                host.Controls.Add(control);
                // Closing the window by its title bar hides it, as closing a Rhino panel does; so
                // does a WinForms Application.Exit, which does not close a Rhino panel.
                host.FormClosing += (s, e) =>
                {
                    if (!info.Closing)
                    {
                        e.Cancel = true;
                        host.Hide();
                    }
                };
                info.Host = host;
                info.DockBarId = Guid.NewGuid();
            }
            info.Host.Show();
        }

        private sealed class PanelInfo
        {
            public Type Type;
            public string Caption;
            public Icon Icon;
            public object Instance;
            public Form Host;
            public Guid DockBarId;
            public bool Closing;

            public bool IsVisible
            {
                get { return Host != null && !Host.IsDisposed && Host.Visible; }
            }
        }
    }
}
