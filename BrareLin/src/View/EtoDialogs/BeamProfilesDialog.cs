/*
 * Shows the beam profiles loaded from BeamProfileStore in a grid where the user can add, duplicate
 * and remove rows, edit four dimensions and pick a material from a context menu. Every change
 * writes the whole list back through BeamProfileStore.Save and SyncPresets and then invokes the
 * optional callback. Cell edits do this asynchronously and only repaint, while structural changes
 * rebuild the grid's DataStore. A refresh that throws sets _repaintPending, which MouseUp or
 * LostFocus later retries. Closing the dialog by any route saves once more and swallows any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Weight;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>
    /// Definícia nosníkov podľa profilu. Tabuľka: názov+typ (auto, RO),
    /// rozmery editovateľné, kg/m vypočítavaná (RO). Zmena na niektorej
    /// hodnote profilu uloží profil a okamžite aktualizuje jeho krivku kg/m.
    /// </summary>
    public class BeamProfilesDialog : Dialog<bool>
    {
        /// <summary>
        /// The list that is edited and saved; the grid only ever receives a copy of it, so each add
        /// or remove must be followed by a refresh.
        /// </summary>
        private readonly List<BeamProfile> _items;
        private readonly GridView _grid;
        /// <summary>
        /// May be null; when set it runs after every save.
        /// </summary>
        private readonly Action _onChanged;
        // Obnova gridu (DataStore) nad rozrobenou editáciou môže zlyhať
        // -> obnovu (a s ňou repaint kg/m) odkladáme na MouseUp/LostFocus.
        private bool _repaintPending;

        public BeamProfilesDialog(Action onChanged = null)
        {
            _onChanged = onChanged;
            _items = BeamProfileStore.Load();

            Title = "Beam Profiles";
            Padding = new Padding(12);
            Resizable = true;
            MinimumSize = new Size(860, 420);
            // Po načítaní nastaví pevnú veľkosť klientskej oblasti.
            LoadComplete += (s, e) => ClientSize = new Size(860, 460);

            _grid = new GridView { Size = new Size(560, 300) };
            _grid.Columns.Add(RoCol("Name (auto)", p => p.Name, 200));
            _grid.Columns.Add(RoCol("Type", p => p.TypeLabel, 60));
            // Materiál = RO bunka; výber sa robí cez kontextové menu po kliku.
            var materialColumn = new GridColumn
            {
                HeaderText = "Material",
                Width = 130,
                Editable = false,
                DataCell = new TextBoxCell { Binding = Binding.Delegate<BeamProfile, string>(p => p.Material) }
            };
            _grid.Columns.Add(materialColumn);
            _grid.CellClick += (s, e) =>
            {
                // The reference check ties the handler to this exact column instance, so clicks in
                // any other column do nothing.
                if (!ReferenceEquals(e.GridColumn, materialColumn)) return;
                if (e.Item is BeamProfile p) ShowMaterialMenu(p);
            };
            _grid.Columns.Add(EditCol("Web h [mm]", p => p.WebH, (p, v) => p.WebH = v));
            _grid.Columns.Add(EditCol("Web tw [mm]", p => p.WebTw, (p, v) => p.WebTw = v));
            _grid.Columns.Add(EditCol("Flange bf [mm]", p => p.FlangeBf, (p, v) => p.FlangeBf = v));
            _grid.Columns.Add(EditCol("Flange tf [mm]", p => p.FlangeTf, (p, v) => p.FlangeTf = v));
            // kg/m is recomputed each time the cell is bound, and KgM reloads the materials on
            // every call.
            _grid.Columns.Add(RoCol("kg/m", p => KgM(p), 80));
            // Queues the save onto the UI thread instead of running it inside the edit event, and
            // it ends with a repaint rather than a DataStore swap.
            _grid.CellEdited += (s, e) => Application.Instance.AsyncInvoke(SaveAndRepaint);
            // Odložená obnova sa doplní na MouseUp/LostFocus.
            _grid.MouseUp += (s, e) => FlushPendingRepaint();
            _grid.LostFocus += (s, e) => FlushPendingRepaint();
            // Initial fill; if it throws here, the next MouseUp or LostFocus retries it.
            RefreshGrid();

            var addBtn = new Button { Text = "+ Add profile" };
            addBtn.Click += (s, e) =>
            {
                _items.Add(new BeamProfile());
                SyncAndRefresh();
            };
            var duplicateBtn = new Button { Text = "Duplicate selected" };
            duplicateBtn.Click += (s, e) =>
            {
                if (_grid.SelectedItem is BeamProfile src)
                {
                    // Only the dimensions and the material are copied; every other property keeps
                    // the BeamProfile defaults.
                    _items.Add(new BeamProfile
                    {
                        WebH = src.WebH,
                        WebTw = src.WebTw,
                        FlangeBf = src.FlangeBf,
                        FlangeTf = src.FlangeTf,
                        Material = src.Material
                    });
                    SyncAndRefresh();
                }
            };
            var removeBtn = new Button { Text = "Remove" };
            removeBtn.Click += (s, e) =>
            {
                if (_grid.SelectedItem is BeamProfile p)
                {
                    // The selected row is the same instance that is held in _items, because the
                    // grid copy holds the same object references.
                    _items.Remove(p);
                    SyncAndRefresh();
                }
            };

            var closeBtn = new Button { Text = "Close" };
            closeBtn.Click += (s, e) => Close(true);
            // Zatvorenie akýmkoľvek spôsobom (aj X) uloží profily.
            Closed += (s, e) =>
            {
                // Any exception from saving or from the callback is swallowed, so the Closed
                // handler itself does not throw.
                try
                {
                    BeamProfileStore.Save(_items);
                    BeamProfileStore.SyncPresets(_items);
                    _onChanged?.Invoke();
                }
                catch { }
            };
            // Enter and Escape both go to the Close button, so the dialog result is true either
            // way.
            DefaultButton = closeBtn;
            AbortButton = closeBtn;

            Content = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows =
                        {
                            new TableRow(addBtn, duplicateBtn, removeBtn, null, closeBtn)
                        }
                    },
                    new TableRow(_grid) { ScaleHeight = true },
                    new Label
                    {
                        Text = "Changes are saved instantly as curve presets " +
                               "(kg/m) under the profile name. kg/m = (web + flange) area x material density."
                    }
                }
            };
        }

        private static string KgM(BeamProfile p)
        {
            var mats = MaterialStore.Load();
            // The density comes from the profile's material looked up in the loaded materials, and
            // the result has two decimals in invariant format, for example 7.5 becomes "7.50".
            return p.KgPerM(BeamProfileStore.DensityOf(p, mats)).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static GridColumn RoCol(string header, Func<BeamProfile, string> getter, int width)
        {
            // Binds only a getter, so the text shown has no path back into the profile.
            return new GridColumn
            {
                HeaderText = header,
                Width = width,
                DataCell = new TextBoxCell { Binding = Binding.Delegate(getter) }
            };
        }

        private static GridColumn EditCol(string header, Func<BeamProfile, double> get, Action<BeamProfile, double> set)
        {
            return new GridColumn
            {
                HeaderText = header,
                Width = 90,
                Editable = true,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<BeamProfile, string>(
                        p => get(p).ToString("0.###", CultureInfo.InvariantCulture),
                        (p, v) =>
                        {
                            // A null value is treated as empty text. Text that fails TryToNumber,
                            // or that gives a negative number, leaves the old value unchanged. The
                            // getter uses "0.###", so 12.5 shows as "12.5" and 10 shows as "10".
                            if ((v ?? "").TryToNumber(out double d) && d >= 0) set(p, d);
                        })
                }
            };
        }

        private void RefreshGrid()
        {
            try
            {
                // Odpojiť starý DataStore najprv.
                _grid.DataStore = null;
                // Detaching first and then assigning a fresh copy makes the grid rebuild all its
                // rows. The flag is cleared only if both assignments succeed.
                _grid.DataStore = _items.ToList();
                _repaintPending = false;
            }
            catch
            {
                // Uprostred editácie DataStore-obnova zlyhá - dorobí sa
                // na MouseUp alebo LostFocus.
                _repaintPending = true;
            }
        }

        private void SafeInvalidate()
        {
            try
            {
                // Repaints without replacing the DataStore, so an edit that is still open keeps
                // its row.
                _grid.Invalidate();
                _repaintPending = false;
            }
            catch
            {
                _repaintPending = true;
            }
        }

        // Doplní odloženú obnovu (MouseUp/LostFocus).
        private void FlushPendingRepaint()
        {
            // A pending flag always leads to a full RefreshGrid, even when the failure that set it
            // came from SafeInvalidate.
            if (_repaintPending) RefreshGrid();
        }

        private void ShowMaterialMenu(BeamProfile p)
        {
            // Objemové materiály projektu + materiály už použité v profiloch.
            var names = MaterialStore.LoadForProject(WeightType.Volume)
                .Select(m => m.Name)
                .Concat(_items.Select(x => x.Material))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With no names available, no menu is shown.
            if (names.Count == 0) return;

            var menu = new ContextMenu();
            foreach (var name in names)
            {
                // Each menu item captures its own name for its Click handler.
                string chosen = name;
                // The check mark uses a case-insensitive match against the profile's current
                // material.
                var item = new CheckMenuItem
                {
                    Text = name,
                    Checked = string.Equals(name, p.Material, StringComparison.OrdinalIgnoreCase)
                };
                item.Click += (s, e) =>
                {
                    // This comparison is ordinal, so choosing a name that differs from the current
                    // one only in letter case still saves and refreshes.
                    if (string.Equals(p.Material, chosen, StringComparison.Ordinal)) return;
                    p.Material = chosen;
                    SyncAndRefresh();
                };
                menu.Items.Add(item);
            }
            menu.Show(_grid);
        }

        private void SyncAndRefresh()
        {
            // The order is: persist, sync the presets, rebuild the grid, then notify the caller,
            // so the callback sees the saved state.
            BeamProfileStore.Save(_items);
            BeamProfileStore.SyncPresets(_items);
            RefreshGrid();
            _onChanged?.Invoke();
        }

        /// <summary>
        /// Unlike SyncAndRefresh, this path never swaps the DataStore, because it is reached from a
        /// cell edit that may still be active.
        /// </summary>
        private void SaveAndRepaint()
        {
            BeamProfileStore.Save(_items);
            BeamProfileStore.SyncPresets(_items);
            _onChanged?.Invoke();
            SafeInvalidate();
        }
    }
}
