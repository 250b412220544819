using Rhino.Geometry;

namespace BrareLin.Logic.Conduits
{
    /// <summary>Checks on geometry handed to the preview conduits.</summary>
    internal static class CsTargetGeometry
    {
        /// <summary>True for a mesh that exists and is valid.</summary>
        public static bool IsValidMesh(Mesh m)
        {
            return m != null && m.IsValid;
        }
    }
}
