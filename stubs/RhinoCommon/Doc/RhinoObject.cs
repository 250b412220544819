// A stand-in for RhinoCommon's Rhino.DocObjects.RhinoObject and InstanceObject, written for this
// project: only the members BrareLin calls. An object is a geometry, its attributes and its
// selection state, held by one RhinoDoc.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>An object in a document's object table.</summary>
    public class RhinoObject
    {
        private ObjectAttributes m_attributes;
        private ObjectAttributes m_committed;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            m_attributes = attributes ?? new ObjectAttributes();
            m_committed = m_attributes.Duplicate();
        }

        /// <summary>The document that holds the object.</summary>
        public RhinoDoc Document { get; }

        /// <summary>The object's id, kept when its geometry is replaced.</summary>
        public Guid Id { get; }

        /// <summary>The object's geometry.</summary>
        public GeometryBase Geometry { get; }

        /// <summary>The object's attributes; changes reach the document through <see cref="CommitChanges"/>.</summary>
        public ObjectAttributes Attributes
        {
            get { return m_attributes; }
            set
            {
                if (value != null)
                    m_attributes = value;
            }
        }

        /// <summary>The kind of object, from its geometry.</summary>
        public virtual ObjectType ObjectType
        {
            get { return TypeOf(Geometry); }
        }

        /// <summary>The object's name (from its attributes).</summary>
        public string Name
        {
            get { return m_attributes.Name; }
        }

        /// <summary>True once the object was deleted or replaced.</summary>
        public bool IsDeleted { get; internal set; }

        /// <summary>True when the object's mode is hidden.</summary>
        public bool IsHidden
        {
            get { return m_attributes.Mode == ObjectMode.Hidden; }
        }

        /// <summary>True when the object's mode is locked.</summary>
        public bool IsLocked
        {
            get { return m_attributes.Mode == ObjectMode.Locked; }
        }

        /// <summary>Whether the object's grips (control points) are on.</summary>
        public bool GripsOn { get; set; }

        internal bool Selected { get; set; }

        internal bool Highlighted { get; set; }

        /// <summary>
        /// Writes the changed attributes to the document and raises
        /// <see cref="RhinoDoc.ModifyObjectAttributes"/>.
        /// </summary>
        public bool CommitChanges()
        {
            if (IsDeleted || Document == null)
                return false;
            ObjectAttributes old = m_committed;
            m_committed = m_attributes.Duplicate();
            if (IsHidden || IsLocked)
                Document.Objects.Deselect(this);
            RhinoDoc.OnModifyObjectAttributes(new RhinoModifyObjectAttributesEventArgs(Document, this, old, m_attributes));
            return true;
        }

        /// <summary>Turns the object's highlight on or off.</summary>
        public bool Highlight(bool enable)
        {
            if (IsDeleted)
                return false;
            Highlighted = enable;
            return true;
        }

        /// <summary>Selects or deselects the object; answers 2 when it is now selected, otherwise 0.</summary>
        public int Select(bool on)
        {
            if (IsDeleted || Document == null)
                return 0;
            if (on)
                Document.Objects.SelectObject(this);
            else
                Document.Objects.Deselect(this);
            return Selected ? 2 : 0;
        }

        /// <summary>Answers 2 when the object is selected, otherwise 0.</summary>
        public int IsSelected(bool checkSubObjects)
        {
            return Selected && !IsDeleted ? 2 : 0;
        }

        /// <summary>True when the object can be picked: not hidden or locked, its layers on and unlocked.</summary>
        internal bool IsSelectable
        {
            get
            {
                if (IsDeleted || IsHidden || IsLocked)
                    return false;
                Layer layer = Document?.Layers[m_attributes.LayerIndex];
                while (layer != null)
                {
                    if (!layer.IsVisible || layer.IsLocked)
                        return false;
                    layer = layer.ParentLayerId == Guid.Empty ? null : Document.Layers.FindId(layer.ParentLayerId);
                }
                return true;
            }
        }

        internal void SetCommitted()
        {
            m_committed = m_attributes.Duplicate();
        }

        internal static ObjectType TypeOf(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Brep _:
                    return ObjectType.Brep;
                case Extrusion _:
                    return ObjectType.Extrusion;
                case Surface _:
                    return ObjectType.Surface;
                case Mesh _:
                    return ObjectType.Mesh;
                case Curve _:
                    return ObjectType.Curve;
                case TextDot _:
                    return ObjectType.TextDot;
                case Point _:
                    return ObjectType.Point;
                case AnnotationBase _:
                    return ObjectType.Annotation;
                case InstanceReferenceGeometry _:
                    return ObjectType.InstanceReference;
                default:
                    return ObjectType.None;
            }
        }
    }

    /// <summary>A block instance: a placement of an instance definition.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(doc, id, new InstanceReferenceGeometry(definition.Id, xform), attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        /// <summary>The definition this instance places.</summary>
        public InstanceDefinition InstanceDefinition { get; }

        /// <summary>The transformation from definition space to world space.</summary>
        public Transform InstanceXform { get; }

        /// <summary>Always InstanceReference.</summary>
        public override ObjectType ObjectType
        {
            get { return ObjectType.InstanceReference; }
        }
    }
}
