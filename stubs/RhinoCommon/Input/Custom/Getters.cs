// A stand-in for RhinoCommon's prompt classes (Rhino.Input.Custom GetOption, GetPoint,
// GetString, GetInteger), written for this project: only the members BrareLin calls. Each
// reads its answer from the command-line words (see GetBaseClass).
using System;
using System.Globalization;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    /// <summary>Asks for one of the offered options.</summary>
    public class GetOption : GetBaseClass
    {
        /// <summary>Reads an option name, Enter or Escape.</summary>
        public GetResult Get()
        {
            return ReadInput(null, null);
        }
    }

    /// <summary>Arguments of <see cref="GetPoint.MouseMove"/>.</summary>
    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(Point3d point)
        {
            Point = point;
        }

        /// <summary>The point under the mouse.</summary>
        public Point3d Point { get; }
    }

    /// <summary>Arguments of <see cref="GetPoint.DynamicDraw"/>.</summary>
    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoDoc doc, RhinoViewport viewport, Point3d point)
            : base(doc, new DisplayPipeline(), viewport)
        {
            CurrentPoint = point;
        }

        /// <summary>The point under the mouse.</summary>
        public Point3d CurrentPoint { get; }
    }

    /// <summary>Asks for a point, typed as "x,y,z" (or "x,y" on the XY plane).</summary>
    public class GetPoint : GetBaseClass
    {
        /// <summary>Raised when the mouse moves over a view: here once, at the point typed.</summary>
        public event EventHandler<GetPointMouseEventArgs> MouseMove;

        /// <summary>Raised to draw the preview: here once, at the point typed.</summary>
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        /// <summary>Reads a point, an option, Enter or Escape.</summary>
        public GetResult Get()
        {
            return ReadInput(token =>
            {
                if (!TryParsePoint(token.Text, out Point3d point))
                    return null;
                MouseMove?.Invoke(this, new GetPointMouseEventArgs(point));
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(doc, doc?.Views.ActiveView?.ActiveViewport, point));
                PointResult = point;
                return GetResult.Point;
            }, null);
        }

        private static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Unset;
            string[] parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            var xyz = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]))
                    return false;
            }
            point = new Point3d(xyz[0], xyz[1], xyz[2]);
            return true;
        }
    }

    /// <summary>Asks for a string; a quoted string may hold spaces.</summary>
    public class GetString : GetBaseClass
    {
        private string m_default;

        /// <summary>The string Enter answers.</summary>
        public void SetDefaultString(string defaultValue)
        {
            m_default = defaultValue;
        }

        /// <summary>Reads a string, an option, Enter (the default string, if any) or Escape.</summary>
        public GetResult Get()
        {
            return ReadInput(token =>
            {
                StringValue = token.Text;
                return GetResult.String;
            }, () =>
            {
                if (m_default != null)
                {
                    StringValue = m_default;
                    return GetResult.String;
                }
                return AcceptsNothing ? GetResult.Nothing : GetResult.Cancel;
            });
        }
    }

    /// <summary>Asks for a whole number within optional limits.</summary>
    public class GetInteger : GetBaseClass
    {
        private int? m_lower;
        private int? m_upper;
        private int m_number;

        /// <summary>Sets the smallest number accepted (or the number it must exceed).</summary>
        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan)
        {
            m_lower = strictlyGreaterThan ? lowerLimit + 1 : lowerLimit;
        }

        /// <summary>Sets the largest number accepted (or the number it must stay below).</summary>
        public void SetUpperLimit(int upperLimit, bool strictlyLessThan)
        {
            m_upper = strictlyLessThan ? upperLimit - 1 : upperLimit;
        }

        /// <summary>The number the last Get got.</summary>
        public int Number()
        {
            return m_number;
        }

        /// <summary>Reads a number, an option, Enter or Escape; a number out of the limits is asked again.</summary>
        public GetResult Get()
        {
            return ReadInput(token =>
            {
                if (!int.TryParse(token.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    return null;
                if ((m_lower.HasValue && n < m_lower.Value) || (m_upper.HasValue && n > m_upper.Value))
                {
                    RhinoApp.WriteLine("Number must be from " + (m_lower?.ToString() ?? "any") + " to " + (m_upper?.ToString() ?? "any") + ".");
                    return GetResult.NoResult;
                }
                m_number = n;
                return GetResult.Number;
            }, null);
        }
    }
}
