/*
 * Stores a hull's hydrostatic results as round-trip invariant-culture strings in the Rhino
 * document's string table under "NHS_" keys, along with a UTC timestamp and a source tag. LCB and
 * LCF are also stored relative to midship: for example, LcbFromZero 12.4 and MidshipFromZero 10.0
 * give NHS_LCB 2.4.
 */
using System;
using System.Globalization;
using Rhino;

namespace Valvivel.Shared
{
    public sealed class HydrostaticsRecord
    {
        public double Lwl { get; set; }
        public double Bwl { get; set; }
        public double Tc { get; set; }
        public double Vc { get; set; }
        public double Sc { get; set; }
        public double Cp { get; set; }
        public double LcbFromZero { get; set; }
        public double LcfFromZero { get; set; }
        public double MidshipFromZero { get; set; }
        public double Aw { get; set; }
        public double Gmt { get; set; }
    }

    public static class ValvivelHydrostaticsWriter
    {
        public static void Write(RhinoDoc doc, HydrostaticsRecord r)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (r == null) throw new ArgumentNullException(nameof(r));

            void Set(string key, double value)
            {
                // "R" with the invariant culture keeps full double precision and a '.' decimal
                // separator on any system locale.
                doc.Strings.SetString(key, value.ToString("R", CultureInfo.InvariantCulture));
            }

            Set("NHS_WaterlineLength", r.Lwl);
            Set("NHS_WaterlineBeam", r.Bwl);
            Set("NHS_CanoeBodyDraft", r.Tc);
            Set("NHS_DisplacedVolume", r.Vc);
            Set("NHS_WettedSurface", r.Sc);
            Set("NHS_PrismaticCoeff", r.Cp);
            Set("NHS_LCBFromZero", r.LcbFromZero);
            Set("NHS_LCFFromZero", r.LcfFromZero);
            Set("NHS_MidshipFromZero", r.MidshipFromZero);
            Set("NHS_WaterplaneArea", r.Aw);
            Set("NHS_GMt", r.Gmt);
            Set("NHS_LCB", r.LcbFromZero - r.MidshipFromZero);
            Set("NHS_LCF", r.LcfFromZero - r.MidshipFromZero);

            // ISO 8601 round-trip UTC time; each Write overwrites the previous values and
            // timestamp.
            doc.Strings.SetString("NHS_ComputedAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            doc.Strings.SetString("NHS_Source", "HydroStab");
            // Marks the document as changed, so Rhino treats the stored values as unsaved until
            // the document is saved.
            doc.Modified = true;
        }
    }
}
