/*
 * Stamps a new document with sample hydrostatic and GZ values through Write and WriteGZ, then
 * reads them back through its string table and ValidateForVpp. A full stamp gives no issues, a key
 * blanked afterwards is the only one reported, and WriteGZ turns down a one-point curve without
 * writing it.
 */
using System.Collections.Generic;
using BrareLin.Logic.Handlers;
using Rhino;
using Xunit;

namespace BrareLin.Tests.Logic
{
    /// <summary>The VPP stamp: what Write and WriteGZ put in the document, read back by the VPP checks.</summary>
    [Collection("Rhino document")]
    public class csDocUserTextTests
    {
        private static csDocUserText.HydroValues Hydro()
        {
            // LCB and LCF are the from-zero values less MidshipFromZero: 5.25 − 5.75 = −0.5 and
            // 5.5 − 5.75 = −0.25.
            return new csDocUserText.HydroValues
            {
                WaterlineLength = 11.5,
                WaterlineBeam = 3.4,
                CanoeBodyDraft = 0.62,
                DisplacedVolume = 9.756,
                WettedSurface = 32.1,
                PrismaticCoeff = 0.56,
                LCBFromZero = 5.25,
                LCFFromZero = 5.5,
                MidshipFromZero = 5.75,
                LCB = -0.5,
                LCF = -0.25,
                WaterplaneArea = 28.4,
                GMt = 1.12
            };
        }

        private static csDocUserText.GZDocValues Gz()
        {
            // Four angle/value pairs of equal length; GzDisplacedVolume matches the hydrostatic
            // DisplacedVolume.
            return new csDocUserText.GZDocValues
            {
                GzAngles = new List<double> { 0, 10, 20, 30 },
                Gz = new List<double> { 0, 0.19, 0.36, 0.47 },
                GzDisplacedVolume = 9.756,
                Vcg = 0.4,
                WaterDensity = 1025,
                LoadCondition = "Departure",
                Lcg = 5.25
            };
        }

        [Fact]
        public void WrittenValuesPassTheVppChecks()
        {
            RhinoDoc doc = RhinoDoc.New();

            Assert.True(csDocUserText.Write(doc, Hydro()));
            Assert.True(csDocUserText.WriteGZ(doc, Gz()));

            // The curve is stored as "angle,gz" pairs joined by ';', with '.' as the decimal sign.
            Assert.Equal("0,0;10,0.19;20,0.36;30,0.47", doc.Strings.GetValue("NHS_GZCurve"));
            Assert.Equal("-0.5", doc.Strings.GetValue("NHS_LCB"));
            Assert.Empty(csDocUserText.ValidateForVpp(doc));
        }

        [Fact]
        public void MissingKeyIsReported()
        {
            RhinoDoc doc = RhinoDoc.New();
            csDocUserText.Write(doc, Hydro());
            csDocUserText.WriteGZ(doc, Gz());
            // Writing an empty string over the key makes ValidateForVpp count it as missing.
            doc.Strings.SetString("NHS_GMt", "");

            List<string> issues = csDocUserText.ValidateForVpp(doc);

            // Exactly one issue: every other key written above still passes.
            Assert.Equal(new[] { "NHS_GMt is missing." }, issues);
        }

        [Fact]
        public void ShortCurveIsNotStamped()
        {
            RhinoDoc doc = RhinoDoc.New();
            var gz = Gz();
            // A curve of a single point.
            gz.GzAngles = new List<double> { 0 };
            gz.Gz = new List<double> { 0 };

            // WriteGZ returns false and writes no curve key at all.
            Assert.False(csDocUserText.WriteGZ(doc, gz));
            Assert.Null(doc.Strings.GetValue("NHS_GZCurve"));
        }
    }
}
