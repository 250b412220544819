/*
 * Plain value struct bundling one floating state: a validity flag, a Rhino Transform, angles,
 * waterline height, two points, volume, waterplane area and two residuals.
 */
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    internal struct DamagedFloatState
    {
        /// <summary>
        /// As a struct, a default instance has Valid false and every number and point zeroed.
        /// </summary>
        public bool       Valid;
        public Transform  Xform;
        public double     HeelRad;
        public double     TrimRad;
        public double     WaterlineZ;
        public Point3d    CB;
        public Point3d    CGFull;
        public double     Volume;
        public double     WaterplaneArea;
        public double     ResidualX;
        public double     ResidualY;
    }
}
