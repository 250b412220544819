/*
 * Turns a Rhino object's weight schedule entries into weight results: each entry's length, area or
 * volume is measured from the object's geometry, converted to metres and multiplied by the entry's
 * unit weight. ComputeAll reads the entries, gets the measurements from GetMeasures and builds one
 * result per entry whose measurement succeeded. GetMeasures keeps a per-object cache keyed by
 * object id and measures each kind at most once per cache entry. A cached measurement is reused
 * until Invalidate or InvalidateAll drops it, so a changed geometry is only re-measured after one
 * of those calls.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrareLin.Logic.Weight
{
    public static class GeometryWeightCalculator
    {
        /// <summary>
        /// Drops the cached measurements for one object so its next ComputeAll measures the
        /// geometry again.
        /// </summary>
        public static void Invalidate(Guid id) { lock (_measureCache) _measureCache.Remove(id); }
        public static void InvalidateAll() { lock (_measureCache) _measureCache.Clear(); }

        // Quantity and centroid per schedule entry. Model units -> metres via
        // UnitScale: lengths scale by s, areas by s^2, volumes by s^3.
        public static IEnumerable<WeightResult> ComputeAll(RhinoDoc doc, RhinoObject obj)
        {
            var results = new List<WeightResult>();
            // With no readable entries the empty list is returned before the cache is touched.
            if (!WeightData.TryReadMany(obj, out var entries) || entries.Count == 0) return results;
            // Scale from model units to metres: in a millimetre model toM is 0.001, so an area of
            // 2,000,000 mm² becomes 2,000,000 × 0.001 × 0.001 = 2 m².
            double toM = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            var m = GetMeasures(obj, entries);

            foreach (var e in entries)
            {
                double qty;
                Point3d centroid;
                switch (e.Type)
                {
                    case WeightType.Area:
                        // An entry whose kind could not be measured is skipped, so there can be
                        // fewer results than entries.
                        if (!m.AreaOk) continue;
                        qty = m.AreaQty * toM * toM;
                        centroid = m.AreaC;
                        break;
                    case WeightType.Volume:
                        if (!m.VolOk) continue;
                        qty = m.VolQty * toM * toM * toM;
                        centroid = m.VolC;
                        break;
                    // Any type other than Area or Volume is treated as a length, which is measured
                    // only for curves.
                    default:
                        if (!m.LenOk) continue;
                        qty = m.LenQty * toM;
                        centroid = m.LenC;
                        break;
                }
                // WeightKg is the converted quantity times the entry's unit weight, e.g. 2 m² ×
                // 14.2 = 28.4.
                results.Add(new WeightResult
                {
                    ObjectId = obj.Id,
                    Name = e.Name,
                    Type = e.Type,
                    Quantity = qty,
                    UnitWeight = e.UnitWeight,
                    WeightKg = qty * e.UnitWeight,
                    Centroid = centroid,
                    MaterialId = e.MaterialId
                });
            }
            return results;
        }

        /// <summary>
        /// Shared by all callers; the lock guards only lookup, insert and removal.
        /// </summary>
        private static readonly Dictionary<Guid, MeasureCacheEntry> _measureCache = new Dictionary<Guid, MeasureCacheEntry>();

        /// <summary>
        /// Done records that a kind was attempted, so a failed measurement is not retried; Ok
        /// records whether it succeeded. Quantities and centroids are in model units.
        /// </summary>
        private sealed class MeasureCacheEntry
        {
            public bool AreaDone, AreaOk;
            public bool VolDone, VolOk;
            public bool LenDone, LenOk;
            public double AreaQty, VolQty, LenQty;
            public Point3d AreaC, VolC, LenC;
        }

        /// <summary>
        /// Gets or creates the object's cache entry, then measures only the kinds the entries ask
        /// for.
        /// </summary>
        private static MeasureCacheEntry GetMeasures(RhinoObject obj, List<WeightEntry> entries)
        {
            MeasureCacheEntry m;
            lock (_measureCache)
            {
                if (!_measureCache.TryGetValue(obj.Id, out m))
                {
                    m = new MeasureCacheEntry();
                    _measureCache[obj.Id] = m;
                }
            }

            var g = obj.Geometry;
            foreach (var e in entries)
            {
                switch (e.Type)
                {
                    case WeightType.Area:
                        if (!m.AreaDone) { m.AreaOk = TryAreaCentroid(g, out m.AreaQty, out m.AreaC); m.AreaDone = true; }
                        break;
                    case WeightType.Volume:
                        if (!m.VolDone) { m.VolOk = TryVolumeCentroid(g, out m.VolQty, out m.VolC); m.VolDone = true; }
                        break;
                    default:
                        if (!m.LenDone)
                        {
                            // For non-curve geometry LenDone is still set but LenOk stays false,
                            // so length entries on surfaces or solids give no result.
                            if (g is Curve cv) { m.LenC = CurveCentroid(cv, out m.LenQty); m.LenOk = true; }
                            m.LenDone = true;
                        }
                        break;
                }
            }
            return m;
        }

        // Single-row convenience: the first result for the object, or null.
        public static WeightResult Compute(RhinoDoc doc, RhinoObject obj)
        {
            // Null when there are no entries or every measurement failed.
            foreach (var r in ComputeAll(doc, obj)) return r;
            return null;
        }

        /// <summary>
        /// Area is measured for breps, extrusions, surfaces and meshes; any other geometry, or a
        /// null mass-properties result, returns false with area 0 and the origin.
        /// </summary>
        private static bool TryAreaCentroid(GeometryBase geom, out double area, out Point3d centroid)
        {
            area = 0;
            centroid = Point3d.Origin;
            AreaMassProperties amp = null;

            switch (geom)
            {
                case Brep brep: amp = AreaMassProperties.Compute(brep); break;
                // An extrusion is converted to a brep first; if the conversion fails, the area is
                // reported as not measured.
                case Extrusion ext:
                    var brepE = Brep.TryConvertBrep(ext);
                    if (brepE != null) amp = AreaMassProperties.Compute(brepE);
                    break;
                case Surface srf: amp = AreaMassProperties.Compute(srf); break;
                case Mesh mesh: amp = AreaMassProperties.Compute(mesh); break;
            }

            if (amp == null) return false;
            area = amp.Area;
            centroid = amp.Centroid;
            return true;
        }

        private static bool TryVolumeCentroid(GeometryBase geom, out double volume, out Point3d centroid)
        {
            volume = 0;
            centroid = Point3d.Origin;
            VolumeMassProperties vmp = null;

            switch (geom)
            {
                case Brep brep: vmp = VolumeMassProperties.Compute(brep); break;
                case Extrusion ext:
                    var brepE = Brep.TryConvertBrep(ext);
                    if (brepE != null) vmp = VolumeMassProperties.Compute(brepE);
                    break;
                case Mesh mesh: vmp = VolumeMassProperties.Compute(mesh); break;
            }

            if (vmp == null) return false;
            // Taken as an absolute value so a negatively signed volume still gives a positive
            // quantity.
            volume = Math.Abs(vmp.Volume);
            centroid = vmp.Centroid;
            return true;
        }

        /// <summary>
        /// Length comes from GetLength; the centroid is approximated by 512 chords between points
        /// at evenly spaced normalized parameters, not evenly spaced arc length.
        /// </summary>
        public static Point3d CurveCentroid(Curve curve, out double length)
        {
            length = curve.GetLength();

            // Approximate the centroid by evaluating points along the curve
            // and weighting each segment's midpoint by its length.
            const int divisions = 512;
            var domain = curve.Domain;

            double wx = 0, wy = 0, wz = 0, wTotal = 0;
            var prev = curve.PointAt(domain.ParameterAt(0.0));

            // Each chord's midpoint is weighted by its length. For a straight line from (0,0,0) to
            // (10,0,0) every chord is 10/512 long and the weighted midpoints average to (5,0,0).
            for (int i = 1; i <= divisions; i++)
            {
                var cur = curve.PointAt(domain.ParameterAt((double)i / divisions));
                double len = prev.DistanceTo(cur);
                // Zero-length chords, where consecutive samples coincide, add nothing.
                if (len > 0)
                {
                    wx += 0.5 * (prev.X + cur.X) * len;
                    wy += 0.5 * (prev.Y + cur.Y) * len;
                    wz += 0.5 * (prev.Z + cur.Z) * len;
                    wTotal += len;
                }
                prev = cur;
            }

            // If every sample coincides, wTotal stays 0 and the curve's start point is returned
            // instead of dividing by zero.
            return wTotal > 0 ? new Point3d(wx / wTotal, wy / wTotal, wz / wTotal) : curve.PointAtStart;
        }
    }
}
