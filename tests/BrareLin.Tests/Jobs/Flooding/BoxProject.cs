using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Jobs.Flooding
{
    /// <summary>
    /// A database project with a box hull L × B × D (mm; keel at z = 0, aft end at x = 0, centre
    /// line at y = 0) stored and loaded through the panel, and a load case floating it at draft
    /// <see cref="T"/> with its centre of gravity at mid-length on the centre line.
    /// </summary>
    internal sealed class BoxProject
    {
        public const double L = 20000.0, B = 6000.0, D = 3000.0, T = 2000.0, Kg = 1000.0, Rho = 1025.0;

        /// <summary>Displacement (t) of the box at draft <see cref="T"/>.</summary>
        public static double Tonnes
        {
            get { return L * B * T / 1e9 * Rho / 1000.0; }
        }

        public int YachtId;
        public ucAutoFloatTabControl Panel;

        /// <summary>
        /// Makes the project, stores the hull, opens the panel, picks the project and loads the
        /// hull, as a user does on the Hydrostatics tab; the load case is written first so the
        /// tabs list it.
        /// </summary>
        public static BoxProject Create(PluginFixture fixture, string name)
        {
            Properties.Settings.Default.formAutoFloatFluidDensity = Rho;
            var p = new BoxProject { YachtId = Db.ProjectDbTests.NewProject(fixture.Db, name) };
            var box = new BoundingBox(new Point3d(0, -B / 2, 0), new Point3d(L, B / 2, D)).ToBrep();
            repoYacht.saveObjectData(p.YachtId, csSerializeHandler.SerializeToBytes(
                new Dictionary<GeometryBase, ObjectAttributes> { [box] = new ObjectAttributes() }));
            repoYacht.SaveLoadCaseItems(p.YachtId, new List<LoadCaseItem>(), "Departure", Tonnes, L / 2000.0, 0.0, Kg / 1000.0);

            p.Panel = PanelTests.OpenPanel();
            var hydro = p.Show<ucAutoFloat>();
            PanelTests.SelectProject(hydro, p.YachtId);
            PanelTests.Field<Button>(hydro, "btnLoadHull").PerformClick();
            Assert.NotEqual(Guid.Empty, csAppConfig.HullId);
            return p;
        }

        /// <summary>Adds a box room (mm) inside the hull through the repository and returns its id.</summary>
        public int AddRoom(string name, string type, double aft, double fore, double port, double stb, double bottom, double top, double permeability = 95)
        {
            var c = new Compartment
            {
                YachtID = YachtId, Name = name, Type = type, FluidType = type == "Tank" ? "Fuel Oil" : null,
                IntactPermability = permeability, DamagedPermability = permeability, SpecificGravity = 0.85,
                Aft = aft, Fore = fore, Port = port, Starboard = stb, Bottom = bottom, Top = top,
                Volume = (fore - aft) * (stb - port) * (top - bottom) / 1e9
            };
            repoYacht.AddCompartment(c);
            return c.ID;
        }

        /// <summary>Brings the tab holding <typeparamref name="TTab"/> to the front, as a click on it does, and returns it.</summary>
        public TTab Show<TTab>() where TTab : Control
        {
            TTab content = PanelTests.Tab<TTab>(Panel);
            Modals.Answer(() => Panel.Controls.OfType<TabControl>().Single().SelectedTab = (TabPage)content.Parent);
            Pump(() => false, 100);
            return content;
        }

        /// <summary>
        /// Brings the Hydrostatics tab of the open panel back to the front, where the other tests
        /// expect the panel to start.
        /// </summary>
        public static void Leave()
        {
            var panel = Rhino.UI.Panels.GetPanel(RhinoPanelManager.PanelId) as ucAutoFloatTabControl;
            if (panel != null && !panel.IsDisposed)
            {
                Modals.Answer(() => panel.Controls.OfType<TabControl>().Single().SelectedIndex = 0);
            }
        }

        /// <summary>Clicks a button a tab keeps in a field and returns the windows it opened (see <see cref="Modals.Answer"/>).</summary>
        public static List<string> Click(object tab, string button, Action<Form> onForm = null, params string[] answers)
        {
            return Modals.Answer(() => PanelTests.Field<Button>(tab, button).PerformClick(), onForm, answers);
        }

        /// <summary>The rows of a list view, each as its cells joined by commas.</summary>
        public static string[] Rows(ListView list)
        {
            return list.Items.Cast<ListViewItem>()
                .Select(i => string.Join(",", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))).ToArray();
        }

        /// <summary>Runs the message loop until <paramref name="done"/> holds or the time runs out.</summary>
        public static bool Pump(Func<bool> done, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                if (done())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(10);
            }
            return done();
        }
    }
}
