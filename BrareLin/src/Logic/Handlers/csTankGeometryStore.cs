using System;
using System.Collections.Generic;
using System.Linq;
using TorriTra;
using Rhino;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
  /// <summary>
  /// Persistence and solid normalization for tank geometry that was assigned directly
  /// in the Rhino viewport instead of being taken from a hull block. The picked geometry
  /// is serialized into the tank compartment row and re-extracted through
  /// <see cref="TryGetSolid"/>.
  /// </summary>
  internal static class csTankGeometryStore
  {
    /// <summary>Object user-string key stamped on Rhino objects that feed a picked tank geometry.</summary>
    public const string SourceIdUserString = "NhsTankSourceID";

    /// <summary>True when the compartment carries a serialized tank geometry blob.</summary>
    public static bool HasCustomGeometry(Compartment room)
    {
      return room != null && room.TankGeometry != null && room.TankGeometry.Length > 0;
    }

    /// <summary>
    /// Serializes a geometry object through the plugin serializer
    /// into the byte[] stored in <see cref="Compartment.TankGeometry"/>.
    /// </summary>
    public static byte[] Serialize(GeometryBase geometry)
    {
      if (geometry == null) return null;
      try
      {
        return csSerializeHandler.SerializeToBytes(geometry);
      }
      catch (Exception ex)
      {
        csLogger.log("[HydroStab] Tank geometry could not be serialized: " + ex.Message);
        return null;
      }
    }

    /// <summary>Deserializes a blob produced by <see cref="Serialize"/>.</summary>
    public static GeometryBase Deserialize(byte[] blob)
    {
      if (blob == null || blob.Length == 0) return null;
      try
      {
        return csSerializeHandler.DeserializeFromBytes(blob) as GeometryBase;
      }
      catch (Exception ex)
      {
        csLogger.log("[HydroStab] Stored tank geometry could not be read: " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Extracts a Brep or Mesh from a stored blob. Inward oriented solid breps and closed
    /// meshes are flipped outward; extrusions are converted to breps. Exactly one of
    /// <paramref name="brep"/> / <paramref name="mesh"/> is returned.
    /// </summary>
    public static bool TryGetSolid(byte[] blob, out Brep brep, out Mesh mesh)
    {
      brep = null;
      mesh = null;

      GeometryBase geom = Deserialize(blob);
      // Null or empty blobs and ones that fail to deserialize all return false with both outputs
      // null.
      if (geom == null) return false;

      Brep asBrep = geom as Brep;
      if (asBrep != null)
      {
        if (!asBrep.IsValid) return false;
        // A brep that is valid but not solid is returned without being reoriented.
        if (asBrep.IsSolid && asBrep.SolidOrientation == BrepSolidOrientation.Inward)
          asBrep.Flip();
        brep = asBrep;
        return true;
      }

      Mesh asMesh = geom as Mesh;
      if (asMesh != null)
      {
        if (!asMesh.IsValid) return false;
        OrientOutward(asMesh);
        mesh = asMesh;
        return true;
      }

      Extrusion asExtrusion = geom as Extrusion;
      if (asExtrusion != null)
      {
        // A converted extrusion is not checked for orientation, unlike breps and meshes.
        Brep b = asExtrusion.ToBrep();
        if (b == null || !b.IsValid) return false;
        brep = b;
        return true;
      }

      csLogger.log("[HydroStab] Stored tank geometry is of an unsupported type: " + geom.GetType().Name);
      return false;
    }

    /// <summary>
    /// Tries to turn a picked geometry list (Breps, Extrusions, Surfaces, Meshes) into a
    /// closed solid. A set of breps is unioned into one solid; otherwise every element is
    /// meshed, force-closed and merged as a fallback. Returns false (with a human
    /// readable <paramref name="error"/>) if no closed solid can be built.
    /// </summary>
    public static bool TryBuildSolid(IEnumerable<GeometryBase> picked, out Brep brep, out Mesh mesh, out string error)
    {
      brep = null;
      mesh = null;
      error = null;

      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null) { error = "Rhino document is not available."; return false; }

      double tol = TankVolumeCentroidHandler.GetBooleanTolerance(doc);
      double absTol = doc.ModelAbsoluteTolerance;

      List<Brep> breps = new List<Brep>();
      List<Mesh> meshes = new List<Mesh>();

      foreach (GeometryBase g in picked ?? Enumerable.Empty<GeometryBase>())
      {
        if (g == null) continue;
        Brep b;
        if ((b = g as Brep) != null)
        {
          // The input is duplicated so that the later union, capping and flipping never change the
          // caller's picked geometry.
          breps.Add(b.DuplicateBrep());
        }
        else if (g is Extrusion)
        {
          Brep eb = ((Extrusion)g).ToBrep();
          if (eb != null && eb.IsValid) breps.Add(eb);
        }
        else if (g is Surface)
        {
          Brep sb = ((Surface)g).ToBrep();
          if (sb != null && sb.IsValid) breps.Add(sb);
        }
        else if (g is Mesh)
        {
          // The mesh is duplicated for the same reason, since closing, flipping and merging work
          // on these copies.
          meshes.Add(((Mesh)g).DuplicateMesh());
        }
      }

      if (breps.Count == 0 && meshes.Count == 0)
      {
        error = "The selection contains no surface, polysurface or mesh geometry.";
        return false;
      }

      // ---- 1) Breps only: union them into one solid. ----
      if (meshes.Count == 0)
      {
        // If the union or capping fails, this falls through to the mesh fallback instead of
        // failing outright.
        Brep solid = TryBuildSolidBrep(breps, tol);
        if (solid != null) { brep = solid; return true; }
      }

      // ---- 2) Fallback: mesh and close every element, then merge. ----
      List<Mesh> parts = new List<Mesh>(meshes);
      foreach (Brep b in breps)
      {
        Mesh bm = TankVolumeCentroidHandler.BrepToWeldedMesh(b);
        if (bm != null) parts.Add(bm);
      }

      Mesh combined = new Mesh();
      int appended = 0;
      foreach (Mesh part in parts)
      {
        // Each part is closed on its own before the merge, because one open part would leave the
        // combined mesh open.
        Mesh closed = TankVolumeCentroidHandler.ForceCloseMesh(part, absTol, false);
        if (closed == null || !closed.IsValid || !closed.IsClosed || closed.Faces.Count == 0) continue;
        // Every part is oriented separately, because an inward part would subtract its volume from
        // the merged total.
        OrientOutward(closed);
        combined.Append(closed);
        appended++;
      }

      // A selection where every part was skipped ends here with an error, not with an empty mesh.
      if (appended == 0 || combined.Faces.Count == 0)
      {
        error = "The selected geometry could not be turned into a closed solid.\n\n"
          + "Cap the openings (Cap / Join in Rhino) so the object reports as closed, then pick it again.";
        return false;
      }

      // Cleaning may change the topology, so closedness is checked again after it.
      TankVolumeCentroidHandler.CleanMesh(combined);
      if (!combined.IsClosed)
      {
        error = "The selected geometry is still open after automatic closing.\n\n"
          + "Make the object a closed solid in Rhino, then pick it again.";
        return false;
      }

      mesh = combined;
      return true;
    }

    /// <summary>
    /// Unions a list of breps into one brep. Caps planar holes when the result is not a
    /// solid, and returns null when no positive-volume solid can be built.
    /// </summary>
    private static Brep TryBuildSolidBrep(List<Brep> breps, double tol)
    {
      if (breps == null || breps.Count == 0) return null;

      Brep result = null;
      if (breps.Count == 1)
      {
        // A single brep skips the boolean union and goes straight to the solid and capping checks.
        result = breps[0];
      }
      else
      {
        Brep[] union = null;
        try
        {
          // The union is only used when it returns exactly one brep, because disjoint pieces would
          // come back as several breps.
          union = Brep.CreateBooleanUnion(breps, tol);
        }
        catch
        {
          union = null;
        }

        if (union != null && union.Length == 1)
          result = union[0];
      }

      if (result == null || !result.IsValid) return null;

      // Capping only fills planar holes, so a brep with a non-planar opening returns null here.
      if (!result.IsSolid)
      {
        Brep capped = null;
        try
        {
          capped = result.CapPlanarHoles(tol);
        }
        catch
        {
          capped = null;
        }

        if (capped == null || !capped.IsValid || !capped.IsSolid) return null;
        result = capped;
      }

      // The brep is flipped to face outward before the volume check, so an inward solid does not
      // fail it.
      if (result.SolidOrientation == BrepSolidOrientation.Inward)
        result.Flip();

      VolumeMassProperties vmp = VolumeMassProperties.Compute(result);
      // This rejects solids whose volume is zero or close to zero.
      if (vmp == null || vmp.Volume <= 2.3283064365386963e-10) return null;

      return result;
    }

    /// <summary>
    /// Flips a closed mesh whose face normals point inward. A negative divergence volume is the
    /// signal of an inward-oriented closed mesh.
    /// </summary>
    private static void OrientOutward(Mesh mesh)
    {
      // The sign of the volume only has meaning for a closed mesh, so open meshes are left as they
      // are.
      if (mesh == null || !mesh.IsValid || !mesh.IsClosed) return;
      try
      {
        // A negative signed volume means the normals point inward, and the flip turns them
        // outward.
        if (mesh.Volume() < 0.0)
          mesh.Flip(true, true, true);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Stamps the given Rhino objects with this compartment's id under
    /// <see cref="SourceIdUserString"/>.
    /// </summary>
    public static void TagSourceObjects(IEnumerable<Guid> objectIds, int roomId)
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null || objectIds == null) return;

      string value = roomId.ToString();
      foreach (Guid id in objectIds)
      {
        // Empty ids and objects no longer in the document are skipped, and one failing object does
        // not stop the rest.
        if (id == Guid.Empty) continue;
        try
        {
          Rhino.DocObjects.RhinoObject rhinoObject = doc.Objects.FindId(id);
          if (rhinoObject == null) continue;
          rhinoObject.Attributes.SetUserString(SourceIdUserString, value);
          // Without the commit, the changed attributes are not written back to the document
          // object.
          rhinoObject.CommitChanges();
        }
        catch (Exception ex)
        {
          csLogger.debug("[HydroStab] Tank source object could not be tagged: " + ex.Message);
        }
      }
    }
  }
}
