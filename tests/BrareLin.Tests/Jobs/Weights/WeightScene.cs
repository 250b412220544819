using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Jobs.Weights
{
    /// <summary>
    /// Base of the weight job tests: after each test the panel is back on its Hydrostatics tab,
    /// where the other job tests expect it.
    /// </summary>
    [Collection("Plug-in")]
    public abstract class WeightJobTests : IDisposable
    {
        protected WeightJobTests(PluginFixture fixture)
        {
            Fixture = fixture;
        }

        protected PluginFixture Fixture { get; }

        public void Dispose()
        {
            PanelTests.OpenPanel().Controls.OfType<TabControl>().Single().SelectedIndex = 0;
        }
    }

    /// <summary>
    /// What the weight jobs start from: a database project with weight items, picked in the panel,
    /// its Weight Points tab on show in Item mode, block instances in the document, and the X
    /// server's input focus moved as a user does when switching programs.
    /// </summary>
    internal sealed class WeightScene
    {
        public WeightScene(PluginFixture fixture, string project)
        {
            Db = fixture.Db;
            Doc = RhinoDoc.ActiveDoc;
            Doc.Objects.UnselectAll();
            YachtId = ProjectDbTests.NewProject(Db, project);
            var panel = PanelTests.OpenPanel();
            PanelTests.SelectProject(PanelTests.Tab<ucAutoFloat>(panel), YachtId);
            Tab = PanelTests.Tab<ucWeightPoints>(panel);
            // From the Hydrostatics tab to the Weight Points tab, which then reloads the project.
            var tabs = panel.Controls.OfType<TabControl>().Single();
            tabs.SelectedIndex = 0;
            tabs.SelectedTab = (TabPage)Tab.Parent;
            Control<RadioButton>("rbItemBased").Checked = true;
        }

        public DbFixture Db { get; }
        public RhinoDoc Doc { get; }
        public int YachtId { get; }
        public ucWeightPoints Tab { get; }

        /// <summary>A weight item of the project (positions in metres).</summary>
        public int Item(string name, double kg, double lcg, double tcg, double vcg, double margin = 0, string category = "Hull")
        {
            return repoWeightInfo.InsertWeightItem(YachtId, category, Db.HullCategoryId, null, name, kg, margin, lcg, tcg, vcg);
        }

        public WeightInfo Record(int id)
        {
            return repoWeightInfo.GetWeightInfoByYachtId(YachtId).SingleOrDefault(w => w.ID == id);
        }

        public T Control<T>(string name)
        {
            return PanelTests.Field<T>(Tab, name);
        }

        /// <summary>Clicks a button of the tab and answers what it opens (see <see cref="Modals.Answer"/>).</summary>
        public string Click(string button, Action<Form> onForm = null, params string[] answers)
        {
            return string.Join("\n", Modals.Answer(() => Control<Button>(button).PerformClick(), onForm, answers));
        }

        /// <summary>Runs a macro and answers what it opens.</summary>
        public string Run(string macro, params string[] answers)
        {
            return string.Join("\n", Modals.Answer(() => RhinoApp.RunScript(macro, false), null, answers));
        }

        /// <summary>The weight-point dot of a record, or null.</summary>
        public RhinoObject Dot(int id)
        {
            return Doc.Objects.FirstOrDefault(o => o.Attributes.GetUserString("WeightInfoID") == id.ToString()
                && o.Attributes.GetUserString("YachtID") == YachtId.ToString());
        }

        public TextDot DotGeometry(int id)
        {
            return (TextDot)Dot(id).Geometry;
        }

        /// <summary>Instances of a new 200 mm cube block, centred on the given points.</summary>
        public Guid[] Blocks(params Point3d[] at)
        {
            var cube = new BoundingBox(new Point3d(-100, -100, -100), new Point3d(100, 100, 100)).ToBrep();
            int def = Doc.InstanceDefinitions.Add("Block" + Guid.NewGuid().ToString("N"), "", Point3d.Origin, new GeometryBase[] { cube }, null);
            return at.Select(p => Doc.Objects.AddInstanceObject(def, Transform.Translation(p.X, p.Y, p.Z), null)).ToArray();
        }

        public void Move(Guid id, double dx, double dy, double dz)
        {
            Doc.Objects.Transform(Doc.Objects.FindId(id), Transform.Translation(dx, dy, dz), true);
        }

        /// <summary>What an action writes to the command history.</summary>
        public static string History(Action action)
        {
            var saved = Console.Out;
            var text = new System.IO.StringWriter();
            Console.SetOut(text);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(saved);
            }
            return text.ToString();
        }

        /// <summary>Gives the X input focus to the window (0: the root, another program's).</summary>
        public static void Focus(IntPtr window)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XSetInputFocus(display, window == IntPtr.Zero ? XDefaultRootWindow(display) : window, 0, IntPtr.Zero);
            XCloseDisplay(display);
        }

        /// <summary>Gives the focus back to the pointer, as the X server starts.</summary>
        public static void FocusPointerRoot()
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XSetInputFocus(display, (IntPtr)1, 0, IntPtr.Zero);
            XCloseDisplay(display);
        }

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        [DllImport("libX11")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);
    }
}
