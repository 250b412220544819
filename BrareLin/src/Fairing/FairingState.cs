/*
 * Keeps, per object id, a set of locked control-point (u, v) indices and named copies of the
 * control-point grid. Locks store indices only, so they stay meaningful only while the surface
 * keeps the same grid layout. No locking is done here, so concurrent callers must coordinate among
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrareLin.Fairing
{
    /// <summary>Stockage des points verrouillés et snapshots par surface.</summary>
    public class FairingState
    {
        private readonly Dictionary<Guid, HashSet<(int u, int v)>> _lockedPoints
            = new Dictionary<Guid, HashSet<(int, int)>>();

        /// <summary>
        /// Snapshot names are matched case-insensitively within each object.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, ControlPoint[,]>> _snapshots
            = new Dictionary<Guid, Dictionary<string, ControlPoint[,]>>();

        /// <summary>
        /// The index is not checked against CountV, and the row length is taken from srf at the
        /// time of the call.
        /// </summary>
        public void LockRow(Guid id, int vIndex, NurbsSurface srf)
        {
            var set = GetOrCreate(id);
            for (int u = 0; u < srf.Points.CountU; u++)
                set.Add((u, vIndex));
        }

        public void LockColumn(Guid id, int uIndex, NurbsSurface srf)
        {
            var set = GetOrCreate(id);
            for (int v = 0; v < srf.Points.CountV; v++)
                set.Add((uIndex, v));
        }

        /// <summary>
        /// Removes every lock for the object in one step.
        /// </summary>
        public void UnlockAll(Guid id) => _lockedPoints.Remove(id);

        public bool IsLocked(Guid id, int u, int v)
            => _lockedPoints.TryGetValue(id, out var set) && set.Contains((u, v));

        /// <summary>
        /// Returns the stored set itself. For an unknown id it returns a new empty set that is not
        /// stored, so adding to it locks nothing.
        /// </summary>
        public HashSet<(int u, int v)> GetLocked(Guid id)
            => _lockedPoints.TryGetValue(id, out var set) ? set : new HashSet<(int, int)>();

        // ---------- snapshots ----------

        public void SaveSnapshot(Guid id, string name, NurbsSurface srf)
        {
            int nU = srf.Points.CountU, nV = srf.Points.CountV;
            // ControlPoint is a struct, so the array holds copies that later edits to srf do not
            // change.
            var pts = new ControlPoint[nU, nV];
            for (int u = 0; u < nU; u++)
                for (int v = 0; v < nV; v++)
                    pts[u, v] = srf.Points.GetControlPoint(u, v);

            if (!_snapshots.TryGetValue(id, out var dict))
            {
                dict = new Dictionary<string, ControlPoint[,]>(StringComparer.OrdinalIgnoreCase);
                _snapshots[id] = dict;
            }
            // Saving again under an existing name, in any letter case, replaces that snapshot.
            dict[name] = pts;
        }

        public bool TryGetSnapshot(Guid id, string name, out ControlPoint[,] pts)
        {
            pts = null;
            return _snapshots.TryGetValue(id, out var dict) && dict.TryGetValue(name, out pts);
        }

        public IEnumerable<string> GetSnapshotNames(Guid id)
        {
            if (!_snapshots.TryGetValue(id, out var dict)) return Enumerable.Empty<string>();
            // Returns the live key collection, which changes as snapshots are saved or deleted.
            return dict.Keys;
        }

        public void DeleteSnapshot(Guid id, string name)
        {
            if (_snapshots.TryGetValue(id, out var dict))
                dict.Remove(name);
        }

        // ---------- utilitaires ----------

        public void ClearAll(Guid id)
        {
            // Drops both locks and snapshots for the object.
            _lockedPoints.Remove(id);
            _snapshots.Remove(id);
        }

        private HashSet<(int u, int v)> GetOrCreate(Guid id)
        {
            if (!_lockedPoints.TryGetValue(id, out var set))
            {
                set = new HashSet<(int, int)>();
                _lockedPoints[id] = set;
            }
            return set;
        }
    }
}
