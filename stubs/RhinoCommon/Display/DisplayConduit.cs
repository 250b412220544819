// A stand-in for RhinoCommon's Rhino.Display.DisplayConduit and its event arguments, written for
// this project: the members BrareLin overrides and calls. Enabled conduits are called in
// Rhino's order on every redraw; the pipeline they draw on draws nothing.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>Base class of code that draws in the views.</summary>
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();

        /// <summary>Whether the conduit is called when views redraw.</summary>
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

        /// <summary>Adds to the box the views keep in sight.</summary>
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        /// <summary>Called for each document object; setting CullObject hides it from this draw.</summary>
        protected virtual void ObjectCulling(CullObjectEventArgs e)
        {
        }

        /// <summary>Draws after the document objects.</summary>
        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        /// <summary>Draws on top of everything.</summary>
        protected virtual void DrawOverlay(DrawEventArgs e)
        {
        }

        // One redraw of one viewport. As in Rhino, an exception in a conduit is reported on the
        // command line and the redraw goes on.
        internal static void DrawAll(RhinoDoc doc, RhinoViewport viewport)
        {
            if (s_enabled.Count == 0)
                return;
            var conduits = s_enabled.ToArray();
            var pipeline = new DisplayPipeline();
            var bbox = new CalculateBoundingBoxEventArgs(doc, pipeline, viewport);
            foreach (DisplayConduit c in conduits)
                Call(() => c.CalculateBoundingBox(bbox));
            if (doc != null)
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    var cull = new CullObjectEventArgs(doc, pipeline, viewport, obj);
                    foreach (DisplayConduit c in conduits)
                        Call(() => c.ObjectCulling(cull));
                }
            }
            var draw = new DrawEventArgs(doc, pipeline, viewport);
            foreach (DisplayConduit c in conduits)
                Call(() => c.PostDrawObjects(draw));
            foreach (DisplayConduit c in conduits)
                Call(() => c.DrawOverlay(draw));
        }

        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Display conduit error: " + ex);
            }
        }
    }

    /// <summary>Arguments of the conduit draw calls.</summary>
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoViewport viewport)
        {
            RhinoDoc = doc;
            Display = display;
            Viewport = viewport;
        }

        /// <summary>The document being drawn.</summary>
        public RhinoDoc RhinoDoc { get; }

        /// <summary>The pipeline to draw on.</summary>
        public DisplayPipeline Display { get; }

        /// <summary>The viewport being drawn.</summary>
        public RhinoViewport Viewport { get; }
    }

    /// <summary>Arguments of <see cref="DisplayConduit.CalculateBoundingBox"/>.</summary>
    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoViewport viewport)
            : base(doc, display, viewport)
        {
        }

        /// <summary>The union of the boxes included so far.</summary>
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Unset;

        /// <summary>Adds <paramref name="box"/> to the box kept in sight.</summary>
        public void IncludeBoundingBox(BoundingBox box)
        {
            if (!box.IsValid)
                return;
            BoundingBox current = BoundingBox;
            if (current.IsValid)
                current.Union(box);
            else
                current = box;
            BoundingBox = current;
        }
    }

    /// <summary>Arguments of <see cref="DisplayConduit.ObjectCulling"/>.</summary>
    public class CullObjectEventArgs : DrawEventArgs
    {
        internal CullObjectEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoViewport viewport, RhinoObject obj)
            : base(doc, display, viewport)
        {
            RhinoObject = obj;
        }

        /// <summary>The object about to be drawn.</summary>
        public RhinoObject RhinoObject { get; }

        /// <summary>Set true to leave the object out of this draw.</summary>
        public bool CullObject { get; set; }
    }
}
