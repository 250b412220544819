// A stand-in for RhinoCommon's Rhino.Display.DisplayPipeline, DisplayMaterial and PointStyle,
// written for this project: the members BrareLin calls. There is no renderer, so every draw
// call draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>How a point is drawn.</summary>
    public enum PointStyle
    {
        Simple = 1,
        ControlPoint = 2,
        RoundControlPoint = 3,
        ActivePoint = 6,
        RoundActivePoint = 7
    }

    /// <summary>The drawing surface a conduit draws on; draws nothing here.</summary>
    public class DisplayPipeline
    {
        internal DisplayPipeline()
        {
        }

        /// <summary>Whether the user asked to stop drawing; never here.</summary>
        public bool InterruptDrawing()
        {
            return false;
        }

        /// <summary>Draws a shaded mesh (nothing is drawn).</summary>
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material)
        {
        }

        /// <summary>Draws a shaded Brep (nothing is drawn).</summary>
        public void DrawBrepShaded(Brep brep, DisplayMaterial material)
        {
        }

        /// <summary>Draws a Brep's wires (nothing is drawn).</summary>
        public void DrawBrepWires(Brep brep, Color color, int wireDensity)
        {
        }

        /// <summary>Draws lines (nothing is drawn).</summary>
        public void DrawLines(IEnumerable<Line> lines, Color color)
        {
        }

        /// <summary>Draws a line (nothing is drawn).</summary>
        public void DrawLine(Line line, Color color, int thickness)
        {
        }

        /// <summary>Draws a curve (nothing is drawn).</summary>
        public void DrawCurve(Curve curve, Color color, int thickness)
        {
        }

        /// <summary>Draws a point (nothing is drawn).</summary>
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
        {
        }

        /// <summary>Draws screen-aligned text at a world point (nothing is drawn).</summary>
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height)
        {
        }
    }

    /// <summary>The colour and transparency of shaded drawing.</summary>
    public class DisplayMaterial : IDisposable
    {
        /// <summary>A material of <paramref name="diffuse"/> colour, opaque.</summary>
        public DisplayMaterial(Color diffuse)
        {
            Diffuse = diffuse;
        }

        /// <summary>A material of <paramref name="diffuse"/> colour and <paramref name="transparency"/> (0 opaque, 1 clear).</summary>
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        /// <summary>The diffuse colour.</summary>
        public Color Diffuse { get; set; }

        /// <summary>0 opaque, 1 clear.</summary>
        public double Transparency { get; set; }

        /// <summary>Nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
