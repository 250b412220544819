// A stand-in for RhinoCommon's Rhino.DocObjects.Tables.ViewTable, written for this project: only
// the members BrareLin calls. A document starts with one view; a redraw runs the enabled display
// conduits against each view, and draws nothing.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    /// <summary>The views of one document.</summary>
    public sealed class ViewTable
    {
        private readonly RhinoDoc m_doc;
        private readonly List<RhinoView> m_views = new List<RhinoView>();

        internal ViewTable(RhinoDoc doc)
        {
            m_doc = doc;
            ActiveView = new RhinoView(this, "Perspective", DefinedViewportProjection.Perspective, new Size(1000, 600));
            m_views.Add(ActiveView);
        }

        /// <summary>The view that has the focus.</summary>
        public RhinoView ActiveView { get; set; }

        internal RhinoDoc Document
        {
            get { return m_doc; }
        }

        /// <summary>Opens a view named <paramref name="title"/> with the given projection and size.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            if (position.Width <= 0 || position.Height <= 0)
                return null;
            var view = new RhinoView(this, title, projection, position.Size);
            m_views.Add(view);
            return view;
        }

        /// <summary>Redraws every view: the enabled conduits are called; nothing is drawn.</summary>
        public void Redraw()
        {
            foreach (RhinoView view in m_views.ToArray())
                view.Redraw();
        }

        internal bool Remove(RhinoView view)
        {
            if (!m_views.Remove(view))
                return false;
            if (ReferenceEquals(ActiveView, view))
                ActiveView = m_views.Count > 0 ? m_views[0] : null;
            return true;
        }
    }
}
