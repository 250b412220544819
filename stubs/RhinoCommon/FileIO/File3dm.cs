// A stand-in for RhinoCommon's Rhino.FileIO types, written for this project: only the members
// BrareLin calls. The stand-in cannot read the OpenNURBS .3dm format, so FromByteArray answers
// null for any bytes, as Rhino does for bytes it cannot read; the project's sample ships its
// hull in the serialized form instead.
using System.Collections;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    /// <summary>A .3dm file read into memory.</summary>
    public class File3dm
    {
        private File3dm()
        {
            Objects = new File3dmObjectTable();
        }

        /// <summary>The file's objects.</summary>
        public File3dmObjectTable Objects { get; }

        /// <summary>Reads a .3dm file from bytes; null because the stand-in cannot read the format.</summary>
        public static File3dm FromByteArray(byte[] bytes)
        {
            return null;
        }
    }

    /// <summary>The objects of a .3dm file.</summary>
    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        private readonly List<File3dmObject> m_objects = new List<File3dmObject>();

        internal File3dmObjectTable()
        {
        }

        /// <summary>The objects in file order.</summary>
        public IEnumerator<File3dmObject> GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>An object of a .3dm file: geometry and attributes.</summary>
    public sealed class File3dmObject : ModelComponent
    {
        internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        /// <summary>The object's geometry.</summary>
        public GeometryBase Geometry { get; }

        /// <summary>The object's attributes.</summary>
        public ObjectAttributes Attributes { get; }
    }

    /// <summary>Options of the serialized form of geometry.</summary>
    public class SerializationOptions
    {
        /// <summary>The Rhino version (times ten) whose format is written; 80 unless set.</summary>
        public int RhinoVersion { get; set; } = 80;

        /// <summary>Whether user data is written with the geometry.</summary>
        public bool WriteUserData { get; set; } = true;
    }
}
