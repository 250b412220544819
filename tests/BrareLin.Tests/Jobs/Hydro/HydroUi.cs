using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Jobs.Hydro
{
    /// <summary>
    /// Drives the Hydrostatics tab as a user does: a project picked, a box hull selected with
    /// Select Hull, the input boxes filled and the buttons clicked, with the windows they open
    /// answered. The box runs 0–12 m long, ±2 m wide and 0–3 m high (model in mm); at
    /// 49.2 t in water of 1025 kg/m³ it floats at 1 m.
    /// </summary>
    internal static class HydroUi
    {
        public const double L = 12, B = 4, D = 3, T = 1, Rho = 1025;

        /// <summary>Displacement in tonnes of the box floating upright at draft <paramref name="t"/> (m).</summary>
        public static double Displacement(double t)
        {
            return L * B * t * Rho / 1000.0;
        }

        /// <summary>
        /// Opens the panel in a fresh document, lets its queued layout run, makes a project and
        /// picks it; with <paramref name="withHull"/> the box is drawn and selected as the hull.
        /// </summary>
        public static ucAutoFloat Open(PluginFixture fixture, string project, bool withHull, out int yachtId)
        {
            RhinoDoc.New();
            var hydro = PanelTests.Tab<ucAutoFloat>(PanelTests.OpenPanel());
            Application.DoEvents();
            yachtId = ProjectDbTests.NewProject(fixture.Db, project + " " + Guid.NewGuid().ToString("N").Substring(0, 6));
            PanelTests.SelectProject(hydro, yachtId);
            Field<RadioButton>(hydro, "rBtnDisplacement").Checked = true;
            if (withHull)
            {
                Assert.Empty(SelectHull(hydro, AddBox()));
                Inputs(hydro, Displacement(T), L / 2, 1.0);
            }
            return hydro;
        }

        /// <summary>Adds the box hull to the active document and answers its id.</summary>
        public static Guid AddBox()
        {
            var box = new BoundingBox(new Point3d(0, -B * 500, 0), new Point3d(L * 1000, B * 500, D * 1000)).ToBrep();
            return RhinoDoc.ActiveDoc.Objects.AddBrep(box, new ObjectAttributes());
        }

        /// <summary>Preselects the object and clicks Select Hull; answers the windows shown.</summary>
        public static List<string> SelectHull(ucAutoFloat hydro, Guid id, params string[] answers)
        {
            var doc = RhinoDoc.ActiveDoc;
            doc.Objects.UnselectAll();
            doc.Objects.Select(id, true);
            return Click(hydro, "btnSelectHull", null, answers);
        }

        /// <summary>Fills displacement (t), LCG (m), KG (m) and density (kg/m³).</summary>
        public static void Inputs(ucAutoFloat hydro, double displacement, double lcg, double kg)
        {
            Field<TextBox>(hydro, "tbDisplacement").Text = displacement.ToString(CultureInfo.InvariantCulture);
            Field<TextBox>(hydro, "tbLCG").Text = lcg.ToString(CultureInfo.InvariantCulture);
            Field<TextBox>(hydro, "tbKG").Text = kg.ToString(CultureInfo.InvariantCulture);
            Field<TextBox>(hydro, "tbDensity").Text = Rho.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Clicks the button kept in <paramref name="field"/>; see <see cref="Modals.Answer"/>.</summary>
        public static List<string> Click(Control owner, string field, Action<Form> onForm = null, params string[] answers)
        {
            var button = Field<Button>(owner, field);
            return Modals.Answer(() => button.PerformClick(), onForm, answers);
        }

        /// <summary>The results list of the tab, one string per line.</summary>
        public static List<string> Lines(ucAutoFloat hydro)
        {
            return Field<ListBox>(hydro, "lstHydrostatics").Items.Cast<object>().Select(o => o.ToString()).ToList();
        }

        /// <summary>The number after "<paramref name="key"/>: " in the results list.</summary>
        public static double Value(ucAutoFloat hydro, string key)
        {
            string line = Lines(hydro).Single(l => l.StartsWith(key + ": ", StringComparison.Ordinal));
            return double.Parse(line.Substring(key.Length + 2).Split(' ')[0], CultureInfo.InvariantCulture);
        }

        public static T Field<T>(object owner, string name)
        {
            return PanelTests.Field<T>(owner, name);
        }

        /// <summary>
        /// Answers a WinForms save dialog (Mono's file dialog form) with <paramref name="path"/>;
        /// other windows are closed.
        /// </summary>
        public static void SaveAs(Form dialog, string path)
        {
            var all = All(dialog).ToList();
            var name = all.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("("));
            var save = all.OfType<Button>().FirstOrDefault(b => b.Text == "Save");
            if (name == null || save == null)
            {
                dialog.Close();
                return;
            }
            name.Text = path;
            save.PerformClick();
        }

        /// <summary>Every control inside <paramref name="parent"/>, depth first.</summary>
        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in All(c))
                    yield return inner;
            }
        }

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hydro-jobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The text of a PDF, read back with pdftotext.</summary>
        public static string PdfText(string path)
        {
            var start = new ProcessStartInfo("pdftotext", "-layout \"" + path + "\" -")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var p = Process.Start(start))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        /// <summary>What <paramref name="action"/> writes to the command line (standard output).</summary>
        public static string CommandLine(Action action)
        {
            TextWriter saved = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(saved);
            }
            return writer.ToString();
        }

        /// <summary>A click on a control that has no PerformClick (a label used as a button).</summary>
        public static void RaiseClick(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { EventArgs.Empty });
        }
    }
}
