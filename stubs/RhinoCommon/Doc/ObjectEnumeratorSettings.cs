// A stand-in for RhinoCommon's Rhino.DocObjects.ObjectEnumeratorSettings, written for this
// project: only the members BrareLin sets, with Rhino's defaults.
namespace Rhino.DocObjects
{
    /// <summary>Which objects an object-table enumeration yields.</summary>
    public class ObjectEnumeratorSettings
    {
        /// <summary>Objects neither hidden nor locked (default true).</summary>
        public bool NormalObjects { get; set; } = true;

        /// <summary>Locked objects (default true).</summary>
        public bool LockedObjects { get; set; } = true;

        /// <summary>Hidden objects (default false).</summary>
        public bool HiddenObjects { get; set; }

        /// <summary>Deleted objects (default false).</summary>
        public bool DeletedObjects { get; set; }

        /// <summary>Lights; the stand-in document has none.</summary>
        public bool IncludeLights { get; set; }

        /// <summary>Grips; the stand-in document has none.</summary>
        public bool IncludeGrips { get; set; }

        /// <summary>Phantoms; the stand-in document has none.</summary>
        public bool IncludePhantoms { get; set; }
    }
}
