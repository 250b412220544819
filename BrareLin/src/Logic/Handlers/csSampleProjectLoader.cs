/*
 * Registers the sample project with csSampleProject once, from files embedded in the assembly: a
 * JSON text and a hull taken either from a 3dm document or from a prebuilt binary. Resources are
 * found by suffix. A 3dm hull is turned into the byte format csSerializeHandler writes, and the
 * result goes to csSampleProject.Register. Any exception is caught and logged, so a broken
 * resource does not stop the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrareLin.Logic.Handlers; // csLogger in this project
using TorriTra.Objects;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Registers the embedded sample.json and its hull shipped with the add-in.
    ///
    /// The JSON is plain text, and the hull is either an embedded 3dm document or a
    /// prebuilt binary file.
    ///
    /// Hull bytes use csSerializeHandler (it writes a BinaryFormatter stream of the hull
    /// geometry and attributes) — these are not ordinary "standard 3dm files".
    /// </summary>
    internal static class csSampleProjectLoader
    {
        private const string JsonSuffix = "sample.json";
        private const string Hull3dmSuffix = "sample_hull.3dm";
        private const string HullBinSuffix = "sample_hull.bin";

        public static void EnsureLoaded()
        {
            try
            {
                // Returning early keeps repeated calls from reading and rebuilding the resources.
                if (csSampleProject.IsRegistered)
                {
                    return;
                }

                var asm = Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();

                // Matching only the end of the name, ignoring case, skips whatever prefix the
                // manifest name carries. If several names match, the first in the manifest list is
                // used.
                string jsonResource = names.FirstOrDefault(n =>
                    n.EndsWith(JsonSuffix, StringComparison.OrdinalIgnoreCase));
                string hull3dmResource = names.FirstOrDefault(n =>
                    n.EndsWith(Hull3dmSuffix, StringComparison.OrdinalIgnoreCase));
                string hullBinResource = names.FirstOrDefault(n =>
                    n.EndsWith(HullBinSuffix, StringComparison.OrdinalIgnoreCase));

                // Loading is skipped only when all three resources are absent. Otherwise whatever
                // exists is registered, and each missing part goes in as null.
                if (jsonResource == null && hull3dmResource == null && hullBinResource == null)
                {
                    csLogger.debug("Sample project: no embedded sample files found, skipping.");
                    return;
                }

                string json = jsonResource != null ? ReadString(asm, jsonResource) : null;

                byte[] hullBytes = null;
                // When both hull resources exist, the 3dm is used and the binary is not read.
                if (hull3dmResource != null)
                {
                    hullBytes = BuildHullBytesFrom3dm(ReadBytes(asm, hull3dmResource));
                    csLogger.debug("Sample project: hull built from embedded 3dm (" +
                        (hullBytes != null ? hullBytes.Length + " bytes" : "FAILED") + ").");
                }
                else if (hullBinResource != null)
                {
                    hullBytes = ReadBytes(asm, hullBinResource);
                }

                csSampleProject.Register(json, hullBytes);

                csLogger.debug("Sample project registered (json: " + (jsonResource != null ? "yes" : "no")
                    + ", hull: " + (hullBytes != null ? hullBytes.Length + " bytes" : "none") + ").");
            }
            catch (Exception ex)
            {
                // Only the message goes to the always-on log, not the stack.
                csLogger.log("Sample project load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every object that has geometry out of the 3dm. Each duplicated geometry is paired
        /// with a duplicate of its attributes, or fresh attributes when it has none, and the
        /// dictionary is serialized. Returns null for empty input, an unreadable document, or no
        /// geometry.
        /// </summary>
        private static byte[] BuildHullBytesFrom3dm(byte[] bytes3dm)
        {
            if (bytes3dm == null || bytes3dm.Length == 0)
            {
                return null;
            }

            Rhino.FileIO.File3dm doc = Rhino.FileIO.File3dm.FromByteArray(bytes3dm);
            if (doc == null)
            {
                return null;
            }

            var hullObjects =
                new System.Collections.Generic.Dictionary<Rhino.Geometry.GeometryBase, Rhino.DocObjects.ObjectAttributes>();

            foreach (Rhino.FileIO.File3dmObject obj in doc.Objects)
            {
                Rhino.Geometry.GeometryBase geom = obj?.Geometry;
                if (geom == null)
                {
                    continue;
                }
                Rhino.DocObjects.ObjectAttributes attrs =
                    obj.Attributes != null ? obj.Attributes.Duplicate() : new Rhino.DocObjects.ObjectAttributes();
                // The dictionary holds duplicates, so its entries are copies of the geometry and
                // attributes, not the File3dm's own objects.
                hullObjects[geom.Duplicate()] = attrs;
            }

            if (hullObjects.Count == 0)
            {
                return null;
            }

            // A dictionary of RhinoCommon geometry to attributes is a shape the binder in
            // csSerializeHandler admits when the bytes are read back.
            return csSerializeHandler.SerializeToBytes(hullObjects);
        }

        private static string ReadString(Assembly asm, string resourceName)
        {
            // Only names taken from the manifest list are passed in here. StreamReader detects a
            // byte order mark and otherwise reads UTF-8.
            using (var stream = asm.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static byte[] ReadBytes(Assembly asm, string resourceName)
        {
            using (var stream = asm.GetManifestResourceStream(resourceName))
            using (var ms = new MemoryStream())
            {
                // Copying into a MemoryStream returns the whole resource as one array.
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
