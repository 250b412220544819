/*
 * Runs a series of repair strategies on a face Brep, stopping at the first result that passes
 * IsValid. Each strategy works on a fresh duplicate or on duplicated faces, so edits from a failed
 * attempt never carry into the next one. Exceptions are swallowed at every step, and the run
 * simply moves on to the next strategy. The report starts with the truncated validity log, then
 * gains one line naming the step that succeeded, or a final failure line.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Best-effort repair of a single extracted face Brep, using Rhino's own Brep
    /// methods. Returns null ("cannot safely repair") when every attempt fails
    /// rather than guessing.
    /// </summary>
    internal static class csBrepRepair
    {
        public static Brep TryRepair(Brep brep, double tol, out string report)
        {
            report = "";
            if (brep == null) return null;
            // A zero or negative tolerance is replaced, so tol = -1 runs every pass at 0.001.
            if (tol <= 0) tol = 0.001;

            string log = "";
            // The log is captured before any repair is tried; if the call throws, log stays empty
            // and no validity line is written.
            try { brep.IsValidWithLog(out log); } catch { }
            if (!string.IsNullOrEmpty(log))
                report = "Validity log: " + Truncate(log, 400);

            if (brep.IsValid)
            {
                report = AppendLine(report, "Brep was already valid; nothing to repair.");
                // Even an already valid input comes back as a duplicate, so on success the caller
                // never receives the object it passed in.
                return brep.DuplicateBrep();
            }

            // 1) Rhino's aggregate repair.
            Brep b = SafeDuplicate(brep);
            // A null duplicate skips this step rather than aborting the whole run.
            if (b != null)
            {
                try
                {
                    b.Repair(tol);
                    if (b.IsValid) { report = AppendLine(report, "Repaired with Brep.Repair()."); return b; }
                }
                catch { }
            }

            // 2) Shrink the faces to their trims, compact, then repair again.
            b = SafeDuplicate(brep);
            if (b != null)
            {
                try
                {
                    // Shrinking runs before Compact and Repair, so the repair pass sees the
                    // reduced faces.
                    b.Faces.ShrinkFaces();
                    b.Compact();
                    b.Repair(tol);
                    if (b.IsValid) { report = AppendLine(report, "Repaired with ShrinkFaces + Repair."); return b; }
                }
                catch { }
            }

            // 3) Rebuild from the individual faces: duplicate and repair each face on its
            //    own, then rejoin; accepted only if every face survives.
            try
            {
                var pieces = new List<Brep>();
                bool allOk = true;
                // The first face that cannot be duplicated or made valid breaks out of the loop,
                // so a partial set of faces is never rejoined.
                foreach (BrepFace face in brep.Faces)
                {
                    Brep piece = null;
                    try { piece = face.DuplicateFace(false); } catch { }
                    if (piece == null) { allOk = false; break; }
                    // Escalates per face: a plain Repair first, then shrink plus Repair only if
                    // the face is still invalid.
                    if (!piece.IsValid)
                    {
                        try { piece.Repair(tol); } catch { }
                        if (!piece.IsValid)
                        {
                            try
                            {
                                piece.Faces.ShrinkFaces();
                                piece.Repair(tol);
                            }
                            catch { }
                        }
                    }
                    if (!piece.IsValid) { allOk = false; break; }
                    pieces.Add(piece);
                }
                if (allOk && pieces.Count > 0)
                {
                    Brep[] joined = null;
                    try { joined = Brep.JoinBreps(pieces, tol); } catch { }
                    // If joining throws or yields nothing, the unjoined pieces are used as they
                    // are; for example, three pieces that will not join are still appended below.
                    if (joined == null || joined.Length == 0) joined = pieces.ToArray();
                    // The first joined Brep is duplicated, and every remaining piece is appended
                    // to it, so the result is always a single Brep.
                    Brep rebuilt = joined[0].DuplicateBrep();
                    for (int i = 1; i < joined.Length; i++)
                        if (joined[i] != null) rebuilt.Append(joined[i]);
                    // The face count must match the input; for example, a 4-face input rebuilt
                    // into 3 faces is rejected, even if it is valid.
                    if (rebuilt.IsValid && rebuilt.Faces.Count == brep.Faces.Count)
                    {
                        report = AppendLine(report, string.Format("Repaired by rebuilding from faces (rejoined into {0} piece(s)).", joined.Length));
                        return rebuilt;
                    }
                }
            }
            catch { }

            // 4) MakeValidForV2 followed by a repair pass.
            b = SafeDuplicate(brep);
            if (b != null)
            {
                try
                {
                    // This runs as the last attempt, again on a fresh duplicate.
                    b.MakeValidForV2();
                    b.Repair(tol);
                    if (b.IsValid) { report = AppendLine(report, "Repaired via MakeValidForV2 (trims rebuilt)."); return b; }
                }
                catch { }
            }

            // A null return means no strategy produced a valid Brep; the report says so on its
            // last line.
            report = AppendLine(report, "All repair attempts failed.");
            return null;
        }

        static Brep SafeDuplicate(Brep b)
        {
            // Turns a throwing duplicate into null, which the callers treat as "skip this step".
            try { return b.DuplicateBrep(); } catch { return null; }
        }

        static string AppendLine(string a, string b)
        {
            // An empty report gets the new line without a leading newline.
            return string.IsNullOrEmpty(a) ? b : a + System.Environment.NewLine + b;
        }

        static string Truncate(string s, int max)
        {
            // Strings of up to max characters are returned unchanged; a 401-character log becomes
            // its first 400 characters plus an ellipsis.
            if (s == null || s.Length <= max) return s;
            return s.Substring(0, max) + "…";
        }
    }
}
