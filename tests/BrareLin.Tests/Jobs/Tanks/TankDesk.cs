using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;

namespace BrareLin.Tests.Jobs.Tanks
{
    /// <summary>
    /// What the tank and load-case job tests share: a database project with a box hull (0–10 m
    /// long, ±2 m wide, 0–3 m high, model in mm) loaded through the panel, its rooms, and the
    /// ways a user reaches the tabs and forms.
    /// </summary>
    internal static class TankDesk
    {
        /// <summary>
        /// Makes a project holding <paramref name="rooms"/> and the stored box hull, opens the
        /// panel, picks the project on the Hydrostatics tab and, unless told not to, presses Load
        /// Hull there.
        /// </summary>
        public static ucAutoFloatTabControl Open(PluginFixture fixture, string name, out int yachtId, bool loadHull, params Compartment[] rooms)
        {
            yachtId = ProjectDbTests.NewProject(fixture.Db, name);
            var hull = new BoundingBox(new Point3d(0, -2000, 0), new Point3d(10000, 2000, 3000)).ToBrep();
            repoYacht.saveObjectData(yachtId, csSerializeHandler.SerializeToBytes(
                new Dictionary<GeometryBase, ObjectAttributes> { [hull] = new ObjectAttributes() }));
            foreach (Compartment room in rooms)
            {
                room.YachtID = yachtId;
                repoYacht.AddCompartment(room);
            }

            var panel = PanelTests.OpenPanel();
            var hydro = Show<ucAutoFloat>(panel);
            PanelTests.SelectProject(hydro, yachtId);
            if (loadHull)
            {
                Field<Button>(hydro, "btnLoadHull").PerformClick();
            }
            return panel;
        }

        /// <summary>Brings the panel tab holding <typeparamref name="T"/> to the front, as a click on it does.</summary>
        public static T Show<T>(ucAutoFloatTabControl panel) where T : Control
        {
            T content = PanelTests.Tab<T>(panel);
            var tabs = panel.Controls.OfType<TabControl>().Single();
            Modals.Answer(() => tabs.SelectedTab = (TabPage)content.Parent);
            return content;
        }

        /// <summary>A tank (or compartment) between six planes, in mm.</summary>
        public static Compartment Box(string name, double aft, double fore, double port, double stb, double bottom, double top,
            double density = 1000, string type = "Tank")
        {
            return new Compartment
            {
                Name = name, Type = type, FluidType = "Fresh Water", SpecificGravity = density,
                IntactPermability = 98, DamagedPermability = 98,
                Aft = aft, Fore = fore, Port = port, Starboard = stb, Bottom = bottom, Top = top
            };
        }

        /// <summary>A room whose solid was picked in the model: the given geometry, stored with the room.</summary>
        public static Compartment Picked(string name, GeometryBase solid, string type = "Compartment")
        {
            BoundingBox bb = solid.GetBoundingBox(true);
            Compartment room = Box(name, bb.Min.X, bb.Max.X, bb.Min.Y, bb.Max.Y, bb.Min.Z, bb.Max.Z, 1000, type);
            room.TankGeometry = csTankGeometryStore.Serialize(solid);
            return room;
        }

        /// <summary>A private field of a form or control, looked up through its base classes.</summary>
        public static T Field<T>(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return (T)f.GetValue(owner);
                }
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>Clicks a button and answers the message boxes it opens; returns what they said.</summary>
        public static List<string> Click(object owner, string button, params string[] answers)
        {
            return Modals.Answer(() => Field<Button>(owner, button).PerformClick(), null, answers);
        }

        /// <summary>The list's rows as text, the hidden id column left out.</summary>
        public static string[][] Rows(ListView list)
        {
            return list.Items.Cast<ListViewItem>()
                .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text).ToArray())
                .ToArray();
        }

        /// <summary>Selects the rows whose name (column 1) is given, and only those.</summary>
        public static void Select(ListView list, params string[] names)
        {
            foreach (ListViewItem item in list.Items)
            {
                item.Selected = names.Contains(item.SubItems[1].Text);
            }
        }

        /// <summary>Raises a control's own event method (OnMouseClick, OnKeyDown…), as the input would.</summary>
        public static void Raise(Control control, string method, EventArgs e)
        {
            MethodInfo m = null;
            for (Type t = control.GetType(); m == null; t = t.BaseType)
            {
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { e.GetType() }, null);
            }
            m.Invoke(control, new object[] { e });
        }

        /// <summary>Types into a grid cell and leaves it, as a user does.</summary>
        public static void Type(DataGridView grid, int row, string column, string text)
        {
            grid.CurrentCell = grid.Rows[row].Cells[column];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            grid.NotifyCurrentCellDirty(true);
            grid.EndEdit();
        }

        /// <summary>
        /// Closes the forms a test left open and brings the Hydrostatics tab back to the front,
        /// so that the panel is as the next test expects it.
        /// </summary>
        public static void Leave<T>() where T : Form
        {
            CloseAll<T>();
            if (ucAutoFloatTabControl.Instance != null)
            {
                Show<ucAutoFloat>(ucAutoFloatTabControl.Instance);
            }
        }

        /// <summary>The open forms of a type.</summary>
        public static List<T> Forms<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().ToList();
        }

        /// <summary>Closes every open form of a type, so that the next test starts clean.</summary>
        public static void CloseAll<T>() where T : Form
        {
            foreach (T f in Forms<T>())
            {
                f.Close();
            }
        }

        /// <summary>Every control inside a control.</summary>
        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c))
                {
                    yield return d;
                }
            }
        }

        /// <summary>Answers a file dialog: types the file name and presses its accept button.</summary>
        public static void Accept(Form dialog, string fileName, string button)
        {
            All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = fileName;
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }
    }
}
