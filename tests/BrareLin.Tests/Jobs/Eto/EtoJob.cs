using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrareLin.Logic.Weight;
using BrareLin.Tests.Host;
using BrareLin.View.EtoDialogs;
using BrareLin.View.UserControls;
using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.Geometry;

namespace BrareLin.Tests.Jobs.Eto
{
    /// <summary>
    /// One run of a geometry-weight job as a user starts it: a new document, no project chosen,
    /// the panel open on its first tab, the local app data folder in a fresh temp folder, the
    /// command line and the Eto message boxes recorded. Disposing resets the static Eto hooks and
    /// puts the command line, the folder, the panel's first tab and its project-based
    /// weight tick back.
    /// </summary>
    internal sealed class EtoJob : IDisposable
    {
        private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly TextWriter oldOut = Console.Out;
        private readonly StringWriter commandLine = new StringWriter();
        private readonly System.Windows.Forms.CheckBox projectBased;
        private readonly bool wasProjectBased;

        public EtoJob()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "brarelin-eto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            MaterialStore.InvalidateCache();
            WeightData.InvalidateLibraryCache();
            Doc = RhinoDoc.New();
            Panel = PanelTests.OpenPanel();
            Weights = PanelTests.Tab<ucWeightPoints>(Panel);
            Tabs.SelectedIndex = 0;
            // Unticking project-based weight leaves no project chosen.
            projectBased = PanelTests.Field<System.Windows.Forms.CheckBox>(PanelTests.Tab<ucAutoFloat>(Panel), "cboxBringFromWeight");
            wasProjectBased = projectBased.Checked;
            projectBased.Checked = false;
            Console.SetOut(commandLine);
            HeadlessPlatform.MessageBoxHook = box =>
            {
                Messages.Add(box.Caption + ": " + box.Text);
                return Answer(box);
            };
        }

        public RhinoDoc Doc { get; private set; }
        public ucAutoFloatTabControl Panel { get; private set; }
        public ucWeightPoints Weights { get; private set; }

        /// <summary>The folder LocalApplicationData points at during the run.</summary>
        public string DataFolder { get; private set; }

        /// <summary>Each Eto message box shown, as "caption: text".</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>How message boxes are answered; by default Yes to a question, else the box's default.</summary>
        public Func<MessageBoxHandler, DialogResult> Answer { get; set; } =
            box => box.Buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : box.DefaultAnswer;

        /// <summary>What the run wrote on the Rhino command line so far.</summary>
        public string CommandLine => commandLine.ToString();

        /// <summary>The open weight report window, or null.</summary>
        public static ReportDialog Report =>
            (ReportDialog)typeof(ReportDialog).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private System.Windows.Forms.TabControl Tabs => Panel.Controls.OfType<System.Windows.Forms.TabControl>().Single();

        /// <summary>Picks a database project in the Hydrostatics tab, as a user does.</summary>
        public void SelectProject(int yachtId)
        {
            Tabs.SelectedIndex = 0;
            PanelTests.SelectProject(PanelTests.Tab<ucAutoFloat>(Panel), yachtId);
        }

        /// <summary>Clicks a button of the Weight Points tab, with words typed ahead for its prompts.</summary>
        public void Click(string button, string typed = null)
        {
            if (typed != null)
            {
                RhinoApp.SendKeystrokes(typed, false);
            }
            // A button clicks only while its tab is shown; showing the tab again refreshes it
            // for the project.
            Tabs.SelectedTab = (System.Windows.Forms.TabPage)Weights.Parent;
            PanelTests.Field<System.Windows.Forms.Button>(Weights, button).PerformClick();
        }

        /// <summary>Selects the given objects, and only them.</summary>
        public void Select(params Guid[] ids)
        {
            Doc.Objects.UnselectAll();
            foreach (Guid id in ids)
            {
                Doc.Objects.Select(id, true);
            }
        }

        /// <summary>A flat rectangle at height z, from (x, y) with width w along X and depth d along Y.</summary>
        public Guid Plate(double x, double y, double z, double w, double d)
        {
            var loop = new PolylineCurve(new[]
            {
                new Point3d(x, y, z), new Point3d(x + w, y, z), new Point3d(x + w, y + d, z), new Point3d(x, y + d, z), new Point3d(x, y, z)
            });
            return Doc.Objects.AddBrep(Brep.CreatePlanarBreps(loop, 0.01)[0], null);
        }

        public Guid Box(Point3d min, Point3d max)
        {
            return Doc.Objects.AddBrep(new BoundingBox(min, max).ToBrep(), null);
        }

        public Guid Line(Point3d from, Point3d to)
        {
            return Doc.Objects.AddCurve(new LineCurve(from, to));
        }

        /// <summary>The weight layers stored on an object, as "name|type|unit weight" joined by ";".</summary>
        public string Entries(Guid id)
        {
            return Doc.Objects.FindId(id).Attributes.GetUserString(WeightData.KeyEntries);
        }

        /// <summary>The button of a dialog or window with the given text.</summary>
        public static Button Button(Container owner, string text)
        {
            return owner.Children.OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>The text boxes of a dialog in layout order (search boxes left out).</summary>
        public static List<TextBox> Boxes(Container owner)
        {
            return owner.Children.OfType<TextBox>().Where(t => !(t is SearchBox)).ToList();
        }

        /// <summary>The cell texts of a grid row, joined by " | ".</summary>
        public static string Row(GridView grid, int row)
        {
            return string.Join(" | ", Enumerable.Range(0, grid.Columns.Count).Select(c => grid.GetCellValue(row, c)));
        }

        /// <summary>The grid row whose item satisfies the test.</summary>
        public static int RowOf<T>(GridView grid, Func<T, bool> test)
        {
            return grid.DataStore.Cast<T>().ToList().FindIndex(i => test(i));
        }

        public void Dispose()
        {
            HeadlessPlatform.ModalHook = null;
            HeadlessPlatform.MessageBoxHook = null;
            HeadlessPlatform.FileDialogHook = null;
            HeadlessPlatform.ContextMenuHook = null;
            Report?.Close();
            Tabs.SelectedIndex = 0;
            projectBased.Checked = wasProjectBased;
            Console.SetOut(oldOut);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            MaterialStore.InvalidateCache();
            WeightData.InvalidateLibraryCache();
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
