// A stand-in for RhinoCommon's Rhino.DocObjects.ObjRef, written for this project: only the
// members BrareLin calls.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>A reference to a document object, as a picker answers it.</summary>
    public class ObjRef : IDisposable
    {
        private readonly RhinoDoc m_doc;
        private readonly RhinoObject m_object;

        /// <summary>A reference to the object with <paramref name="id"/> in the active document.</summary>
        public ObjRef(Guid id)
        {
            ObjectId = id;
            m_doc = RhinoDoc.ActiveDoc;
        }

        internal ObjRef(RhinoObject obj)
        {
            ObjectId = obj.Id;
            m_doc = obj.Document;
            m_object = obj;
        }

        /// <summary>The referenced object's id.</summary>
        public Guid ObjectId { get; }

        /// <summary>The referenced object as the document holds it now, or null once deleted.</summary>
        public RhinoObject Object()
        {
            RhinoObject current = m_doc?.Objects.FindId(ObjectId);
            if (current != null)
                return current;
            return m_object != null && !m_object.IsDeleted ? m_object : null;
        }

        // The referenced object's geometry, or null.
        internal GeometryBase Geometry()
        {
            return Object()?.Geometry;
        }

        /// <summary>The referenced geometry as a Brep (an extrusion is converted), or null.</summary>
        public Brep Brep()
        {
            GeometryBase geometry = Geometry();
            if (geometry is Brep brep)
                return brep;
            if (geometry is Extrusion extrusion)
                return extrusion.ToBrep(true);
            return null;
        }

        /// <summary>Nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
