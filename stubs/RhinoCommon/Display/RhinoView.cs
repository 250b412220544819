// A stand-in for RhinoCommon's Rhino.Display.RhinoView and RhinoViewport, written for this
// project: only the members BrareLin calls. There is no renderer: a redraw
// runs the enabled conduits and draws nothing, and a capture is a blank bitmap of the asked size.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>The standard camera directions of a viewport.</summary>
    public enum DefinedViewportProjection
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Front = 5,
        Back = 6,
        Perspective = 7
    }

    /// <summary>A view of a document: a window holding one viewport.</summary>
    public class RhinoView
    {
        private readonly Rhino.DocObjects.Tables.ViewTable m_table;

        internal RhinoView(Rhino.DocObjects.Tables.ViewTable table, string name, DefinedViewportProjection projection, Size size)
        {
            m_table = table;
            ActiveViewport = new RhinoViewport(name, projection);
            ClientSize = size;
        }

        /// <summary>The document shown.</summary>
        public RhinoDoc Document
        {
            get { return m_table.Document; }
        }

        /// <summary>The viewport that has the focus.</summary>
        public RhinoViewport ActiveViewport { get; }

        /// <summary>The view's client size in pixels.</summary>
        internal Size ClientSize { get; set; }

        /// <summary>Redraws the view: the enabled conduits are called; nothing is drawn.</summary>
        public void Redraw()
        {
            DisplayConduit.DrawAll(Document, ActiveViewport);
        }

        /// <summary>Closes the view; false when it was closed already.</summary>
        public bool Close()
        {
            return m_table.Remove(this);
        }

        /// <summary>Draws the view (the conduits run) and answers a blank bitmap of <paramref name="size"/>.</summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
                return null;
            Redraw();
            var bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.Clear(Color.White);
            return bitmap;
        }
    }

    /// <summary>A viewport: a named camera onto the model.</summary>
    public class RhinoViewport
    {
        internal RhinoViewport(string name, DefinedViewportProjection projection)
        {
            Name = name;
            Projection = projection;
        }

        /// <summary>The camera direction the viewport was made with.</summary>
        internal DefinedViewportProjection Projection { get; }

        /// <summary>The viewport's name.</summary>
        public string Name { get; set; }

        /// <summary>The box the camera was last zoomed to; unset until then.</summary>
        internal BoundingBox ZoomedBox { get; private set; } = BoundingBox.Unset;

        /// <summary>Zooms to show <paramref name="box"/>; false when the box is not valid.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid)
                return false;
            ZoomedBox = box;
            return true;
        }
    }
}
