using System;
using BrareLin.Properties;
using BrareLin.View.UserControls;
using Rhino.PlugIns;
using Rhino.UI;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Encapsulates all Rhino panel registration and lifecycle management.
    /// </summary>
    internal class RhinoPanelManager
    {
        // ── Panel descriptors ────────────────────────────────────────────
        internal static Guid PanelId = new Guid("98B4FDD0-4B13-47A9-A788-2F8C44091433");
        private static readonly Type PanelType = typeof(ucAutoFloatTabControl);
        private static readonly string PanelTitle = "BrareLin";
        private static readonly System.Drawing.Icon PanelIcon = Resources.Logo5_icon;
        private static readonly PlugIn PluginInstance = BrareLinPlugin.Instance;

        private static bool _registered = false;

        /// <summary>Register the panel with Rhino (idempotent).</summary>
        public static void RegisterPanel()
        {
            // Registration happens only once per session, however often this is called.
            if (_registered) return;
            Panels.RegisterPanel(PluginInstance, PanelType, PanelTitle, PanelIcon);
            _registered = true;
        }

        /// <summary>Open the panel if it is not currently visible.</summary>
        public static void EnsurePanelOpen()
        {
            // If the panel is already visible, nothing is registered or reopened.
            if (Panels.IsPanelVisible(PanelId)) return;

            RegisterPanel();

            // The panel is docked next to the first open panel; with none open, indexing throws
            // and the panel is opened by its ID instead.
            Guid[] openPanelIds = Panels.GetOpenPanelIds();
            try
            {
                Panels.OpenPanel(Panels.PanelDockBar(openPanelIds[0]), PanelType);
            }
            catch
            {
                // Opening by ID also covers a dock bar lookup that fails for any other reason.
                Panels.OpenPanel(PanelId, true);
            }
        }

        /// <summary>Close the panel if it is currently visible.</summary>
        public static void ClosePanel()
        {
            if (!Panels.IsPanelVisible(PanelId)) return;
            Panels.ClosePanel(PanelId);
        }
    }
}
