// A stand-in for RhinoCommon's point-like and text geometry (Rhino.Geometry.Point, TextDot,
// AnnotationBase, TextEntity, TextJustification, InstanceReferenceGeometry), written for this project:
// only the members the project calls.
using System;

namespace Rhino.Geometry
{
    /// <summary>
    /// How text sits relative to its insertion point.
    /// </summary>
    public enum TextJustification
    {
        /// <summary>Bottom left.</summary>
        BottomLeft = 0,
        /// <summary>Horizontally centred.</summary>
        Center = 1,
        /// <summary>Bottom right.</summary>
        BottomRight = 2,
        /// <summary>Vertically in the middle.</summary>
        Middle = 3,
        /// <summary>At the top.</summary>
        Top = 4,
    }

    /// <summary>
    /// A single point object.
    /// </summary>
    [Serializable]
    public class Point : GeometryBase
    {
        private Point3d m_location;

        internal Point(Point3d location)
        {
            m_location = location;
        }

        /// <summary>The location.</summary>
        public Point3d Location { get { return m_location; } set { m_location = value; } }

        /// <summary>True when the location is valid.</summary>
        public override bool IsValid { get { return m_location.IsValid; } }

        /// <summary>The box of the point.</summary>
        public override BoundingBox GetBoundingBox(bool accurate) { return new BoundingBox(m_location, m_location); }

        /// <summary>Moves the point.</summary>
        public override bool Transform(Transform xform)
        {
            m_location = xform.ApplyToPoint(m_location);
            return true;
        }

        /// <summary>A copy.</summary>
        public override GeometryBase Duplicate() { return new Point(m_location); }
    }

    /// <summary>
    /// A text label at a point, drawn facing the viewer.
    /// </summary>
    [Serializable]
    public class TextDot : GeometryBase
    {
        private string m_text;
        private Point3d m_point;

        /// <summary>
        /// A dot with text at a location.
        /// </summary>
        public TextDot(string text, Point3d location)
        {
            m_text = text;
            m_point = location;
        }

        /// <summary>The location.</summary>
        public Point3d Point { get { return m_point; } set { m_point = value; } }

        /// <summary>The text.</summary>
        public string Text { get { return m_text; } set { m_text = value; } }

        /// <summary>True when the location is valid.</summary>
        public override bool IsValid { get { return m_point.IsValid; } }

        /// <summary>The box of the location.</summary>
        public override BoundingBox GetBoundingBox(bool accurate) { return new BoundingBox(m_point, m_point); }

        /// <summary>Moves the location.</summary>
        public override bool Transform(Transform xform)
        {
            m_point = xform.ApplyToPoint(m_point);
            return true;
        }

        /// <summary>A copy.</summary>
        public override GeometryBase Duplicate() { return new TextDot(m_text, m_point); }
    }

    /// <summary>
    /// The base of annotations: text placed on a plane.
    /// </summary>
    [Serializable]
    public abstract class AnnotationBase : GeometryBase
    {
        private Plane m_plane = Plane.WorldXY;
        private double m_textHeight = 1.0;
        private string m_text = string.Empty;

        /// <summary>
        /// Makes the annotation.
        /// </summary>
        protected AnnotationBase()
        {
        }

        /// <summary>The plane the text lies on.</summary>
        public Plane Plane { get { return m_plane; } set { m_plane = value; } }

        /// <summary>The text height.</summary>
        public double TextHeight { get { return m_textHeight; } set { m_textHeight = value; } }

        /// <summary>The text without formatting.</summary>
        public string PlainText { get { return m_text; } set { m_text = value ?? string.Empty; } }

        /// <summary>The text.</summary>
        public string Text { get { return m_text; } set { m_text = value ?? string.Empty; } }

        /// <summary>True when the plane is valid.</summary>
        public override bool IsValid { get { return m_plane.IsValid; } }

        /// <summary>The box of the insertion point (text extents are not measured).</summary>
        public override BoundingBox GetBoundingBox(bool accurate) { return new BoundingBox(m_plane.m_origin, m_plane.m_origin); }

        /// <summary>Moves the plane.</summary>
        public override bool Transform(Transform xform)
        {
            return m_plane.Transform(xform);
        }

        internal void CopyTo(AnnotationBase other)
        {
            other.m_plane = m_plane;
            other.m_textHeight = m_textHeight;
            other.m_text = m_text;
        }
    }

    /// <summary>
    /// A text annotation.
    /// </summary>
    [Serializable]
    public class TextEntity : AnnotationBase
    {
        /// <summary>
        /// An empty text on the world XY plane.
        /// </summary>
        public TextEntity()
        {
        }

        /// <summary>How the text sits relative to the plane origin.</summary>
        public TextJustification Justification { get; set; }

        /// <summary>A copy.</summary>
        public override GeometryBase Duplicate()
        {
            var t = new TextEntity();
            CopyTo(t);
            t.Justification = Justification;
            return t;
        }
    }

    /// <summary>
    /// The geometry of a block instance: the definition it places and the placing transform.
    /// </summary>
    [Serializable]
    public class InstanceReferenceGeometry : GeometryBase
    {
        private readonly Guid m_definitionId;
        private Transform m_xform;

        internal InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            m_definitionId = instanceDefinitionId;
            m_xform = transform;
        }

        internal Guid ParentIdefId { get { return m_definitionId; } }

        internal Transform Xform { get { return m_xform; } }

        /// <summary>The box of the placed origin (the definition's objects live in the document).</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var p = m_xform.ApplyToPoint(Point3d.Origin);
            return new BoundingBox(p, p);
        }

        /// <summary>Composes the transform.</summary>
        public override bool Transform(Transform xform)
        {
            m_xform = xform * m_xform;
            return true;
        }

        /// <summary>A copy.</summary>
        public override GeometryBase Duplicate() { return new InstanceReferenceGeometry(m_definitionId, m_xform); }
    }
}
