// A stand-in for RhinoCommon's Rhino.Runtime.CommonObject and Rhino.Geometry.GeometryBase, written for
// this project: only the members the project calls.
using System;

namespace Rhino.Runtime
{
    /// <summary>
    /// The base of every geometry and document object that can be validated and disposed.
    /// </summary>
    [Serializable]
    public abstract class CommonObject : IDisposable
    {
        /// <summary>
        /// Makes the object.
        /// </summary>
        protected CommonObject()
        {
        }

        /// <summary>
        /// True when the object's data are complete and consistent.
        /// </summary>
        public virtual bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// Checks the object and says what is wrong with it, if anything.
        /// </summary>
        public bool IsValidWithLog(out string log)
        {
            log = ValidityLog();
            return log.Length == 0;
        }

        /// <summary>
        /// A description of what makes the object invalid, empty when it is valid.
        /// </summary>
        internal virtual string ValidityLog()
        {
            return IsValid ? string.Empty : GetType().Name + " is not valid.";
        }

        /// <summary>
        /// Releases the object. Managed data need no release, so this does nothing else.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}

namespace Rhino.Geometry
{
    /// <summary>
    /// The base of every geometry object: bounding box, transform and duplicate.
    /// </summary>
    [Serializable]
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        /// <summary>
        /// Makes the object.
        /// </summary>
        protected GeometryBase()
        {
        }

        /// <summary>
        /// The world-axis bounding box. With <paramref name="accurate"/> false a NURBS object may answer the
        /// box of its control points, which contains the accurate box.
        /// </summary>
        public abstract BoundingBox GetBoundingBox(bool accurate);

        /// <summary>
        /// Applies a transform to the object in place.
        /// </summary>
        public abstract bool Transform(Transform xform);

        /// <summary>
        /// A deep copy of the object.
        /// </summary>
        public abstract GeometryBase Duplicate();

        /// <summary>
        /// Moves the object by (x, y, z).
        /// </summary>
        public bool Translate(double x, double y, double z)
        {
            return Transform(Geometry.Transform.Translation(x, y, z));
        }
    }
}

namespace Rhino.Geometry.Morphs
{
    /// <summary>
    /// A placeholder: the project names this namespace in a using directive but uses nothing from it.
    /// </summary>
    public sealed class TwistSpaceMorph
    {
        private TwistSpaceMorph()
        {
        }
    }
}
