using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using BrareLin.Logic.Handlers;

namespace BrareLin.View.UserControls
{
    /// <summary>
    /// The BrareLin Rhino panel (registered by RhinoPanelManager under its PanelId). It hosts one
    /// tab per job area: Hydrostatics, Tanks, Loadcases, Weight Points, Downflooding Points,
    /// Damage Stability and Margin Line. Tabs that implement <see cref="IProjectAwareTab"/> are
    /// brought up to date with the current project whenever they are shown again.
    /// </summary>
    [Guid("98B4FDD0-4B13-47A9-A788-2F8C44091433")]
    public class ucAutoFloatTabControl : UserControl
    {
        #region Fields

        private TabControl tabMain;
        private TabPage tpHydrostatics;
        private TabPage tpTanks;
        private TabPage tpLoadCases;
        private TabPage tpWeightPoints;
        private TabPage tpDownfloodingPoints;
        private TabPage tpDamageStability;
        private TabPage tpMarginLine;
        private ucAutoFloat ucAutoFloat1;
        private ucTanks ucTanks1;
        private ucLoadCases ucLoadCases1;
        private ucWeightPoints ucWeightPoints1;
        private ucDownfloodingPoints ucDownfloodingPoints1;
        private ucDamageStability ucDamageStability1;
        private ucMarginLine ucMarginLine1;

        /// <summary>Tabs shown at least once. The first showing is refreshed by the tab's own
        /// Load handler, so only later showings are refreshed here.</summary>
        private readonly HashSet<Control> _shownTabs = new HashSet<Control>();

        /// <summary>Set while a global refresh runs; a second request in that time is dropped.</summary>
        private static bool _globalRefreshRunning;

        /// <summary>Set while an update check runs; a second request in that time is dropped.</summary>
        private bool _updateCheckRunning;

        /// <summary>The start-up update check runs once per Rhino session.</summary>
        private static bool _startupCheckDone;

        #endregion

        /// <summary>The panel instance Rhino created last, or null before the panel is opened.</summary>
        public static ucAutoFloatTabControl Instance { get; private set; }

        public ucAutoFloatTabControl()
        {
            InitializeComponent();
            Instance = this;
        }

        private void InitializeComponent()
        {
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tpHydrostatics = new System.Windows.Forms.TabPage();
            this.tpTanks = new System.Windows.Forms.TabPage();
            this.tpLoadCases = new System.Windows.Forms.TabPage();
            this.tpWeightPoints = new System.Windows.Forms.TabPage();
            this.tpDownfloodingPoints = new System.Windows.Forms.TabPage();
            this.tpDamageStability = new System.Windows.Forms.TabPage();
            this.tpMarginLine = new System.Windows.Forms.TabPage();
            this.ucAutoFloat1 = new BrareLin.View.UserControls.ucAutoFloat();
            this.ucTanks1 = new BrareLin.View.UserControls.ucTanks();
            this.ucLoadCases1 = new BrareLin.View.UserControls.ucLoadCases();
            this.ucWeightPoints1 = new BrareLin.View.UserControls.ucWeightPoints();
            this.ucDownfloodingPoints1 = new BrareLin.View.UserControls.ucDownfloodingPoints();
            this.ucDamageStability1 = new BrareLin.View.UserControls.ucDamageStability();
            this.ucMarginLine1 = new BrareLin.View.UserControls.ucMarginLine();
            this.tabMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tpHydrostatics);
            this.tabMain.Controls.Add(this.tpTanks);
            this.tabMain.Controls.Add(this.tpLoadCases);
            this.tabMain.Controls.Add(this.tpWeightPoints);
            this.tabMain.Controls.Add(this.tpDownfloodingPoints);
            this.tabMain.Controls.Add(this.tpDamageStability);
            this.tabMain.Controls.Add(this.tpMarginLine);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Multiline = true;
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.TabIndex = 0;
            this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
            // A tab made before it is first shown (Mono makes a tab early when it measures text
            // while it is built) has had its Load already, so that showing is refreshed here too.
            this.tabMain.Selecting += (s, e) => { if (e.TabPage != null && e.TabPage.Controls.Count > 0 && e.TabPage.Controls[0].IsHandleCreated) _shownTabs.Add(e.TabPage.Controls[0]); };
            // 
            // tab pages, one user control each, docked to fill
            // 
            AddTab(this.tpHydrostatics, "tpHydrostatics", "Hydrostatics", this.ucAutoFloat1, 0);
            AddTab(this.tpTanks, "tpTanks", "Tanks", this.ucTanks1, 1);
            AddTab(this.tpLoadCases, "tpLoadCases", "Loadcases", this.ucLoadCases1, 2);
            AddTab(this.tpWeightPoints, "tpWeightPoints", "Weight Points", this.ucWeightPoints1, 3);
            AddTab(this.tpDownfloodingPoints, "tpDownfloodingPoints", "Downflooding Points", this.ucDownfloodingPoints1, 4);
            AddTab(this.tpDamageStability, "tpDamageStability", "Damage Stability", this.ucDamageStability1, 5);
            AddTab(this.tpMarginLine, "tpMarginLine", "Margin Line", this.ucMarginLine1, 6);
            // 
            // ucAutoFloatTabControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabMain);
            this.Name = "ucAutoFloatTabControl";
            this.Size = new System.Drawing.Size(320, 700);
            this.tabMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>Puts one tab user control on its page, filling it.</summary>
        private static void AddTab(TabPage page, string name, string text, UserControl content, int index)
        {
            content.Dock = DockStyle.Fill;
            content.Name = name.Replace("tp", "uc") + "1";
            page.Controls.Add(content);
            page.Name = name;
            page.Text = text;
            page.TabIndex = index;
            page.UseVisualStyleBackColor = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (tabMain.SelectedTab != null && tabMain.SelectedTab.Controls.Count > 0)
                _shownTabs.Add(tabMain.SelectedTab.Controls[0]);

            // One quiet update check per session. It needs the database, so it is skipped when
            // the database is switched off; it only speaks up when an update exists.
            if (!_startupCheckDone && !TorriTra.csDbConfig.DatabaseDisabled)
            {
                _startupCheckDone = true;
                CheckForPluginUpdate(false, null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && ReferenceEquals(Instance, this))
                Instance = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// A tab shown again picks up project changes made on other tabs in the meantime. The
        /// first showing is left to the tab's own Load handler.
        /// </summary>
        private void tabMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            TabPage page = tabMain.SelectedTab;
            if (page == null || page.Controls.Count == 0) return;
            Control content = page.Controls[0];
            if (!_shownTabs.Add(content) && content is IProjectAwareTab aware)
            {
                try
                {
                    aware.RefreshProjectContext();
                }
                catch (Exception ex)
                {
                    csLogger.log("[Panel] " + page.Text + " refresh failed: " + ex.Message);
                }
            }
        }

        // ── Global refresh ──────────────────────────────────────────────

        /// <summary>
        /// Creates the small refresh button of a tab, drawn with <see cref="DrawRefreshGlyph"/>.
        /// It is added to the top right corner of <paramref name="tab"/>; a caller that wants it
        /// elsewhere re-parents and moves the returned button. A click runs
        /// <see cref="RunGlobalRefresh"/> with <paramref name="refresh"/> as the tab's own step.
        /// </summary>
        public static Button AddGlobalRefreshButton(Control tab, Action refresh)
        {
            var btn = new Button
            {
                Name = "btnGlobalRefresh",
                Size = new Size(32, 28),
                Text = string.Empty,
                UseVisualStyleBackColor = true,
                TabStop = false
            };
            bool hover = false;
            btn.Paint += (s, pe) =>
            {
                pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color c = !btn.Enabled ? Color.FromArgb(150, 158, 170)
                        : hover ? Color.FromArgb(29, 78, 216)
                        : Color.FromArgb(37, 99, 235);
                // The glyph is a centred square of 14 px, whatever the button size.
                float side = Math.Min(14f, Math.Min(btn.ClientSize.Width, btn.ClientSize.Height) - 6f);
                var r = new RectangleF((btn.ClientSize.Width - side) / 2f, (btn.ClientSize.Height - side) / 2f, side, side);
                DrawRefreshGlyph(pe.Graphics, r, c);
            };
            btn.MouseEnter += (s, e) => { hover = true; btn.Invalidate(); };
            btn.MouseLeave += (s, e) => { hover = false; btn.Invalidate(); };
            btn.Click += (s, e) =>
            {
                btn.Enabled = false;
                try
                {
                    RunGlobalRefresh(refresh);
                }
                finally
                {
                    btn.Enabled = true;
                }
            };
            new ToolTip().SetToolTip(btn, "Refresh this tab and the other tabs from the database");

            if (tab != null)
            {
                btn.Location = new Point(Math.Max(0, tab.ClientSize.Width - btn.Width - 3), 3);
                btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                tab.Controls.Add(btn);
                btn.BringToFront();
            }
            return btn;
        }

        /// <summary>
        /// Refreshes every tab from the database: the project and load-case lists of the
        /// Hydrostatics tab first (they hold the current project), then
        /// <paramref name="current"/> (the calling tab's own refresh), then every other
        /// <see cref="IProjectAwareTab"/>. A request made while a refresh runs is dropped.
        /// </summary>
        public static void RunGlobalRefresh(Action current)
        {
            if (_globalRefreshRunning) return;
            _globalRefreshRunning = true;
            try
            {
                using (csWaitCursor.Show())
                {
                    ucAutoFloatTabControl host = Instance != null && !Instance.IsDisposed ? Instance : null;
                    // The tab whose refresh this is: the owner of the action, else the tab on show.
                    Control source = current?.Target as Control;
                    if (source == null && host != null && host.tabMain.SelectedTab != null && host.tabMain.SelectedTab.Controls.Count > 0)
                        source = host.tabMain.SelectedTab.Controls[0];

                    ucAutoFloat hydro = host != null ? host.ucAutoFloat1 : ucAutoFloat.Instance;
                    if (hydro != null && !hydro.IsDisposed && !ReferenceEquals(hydro, source))
                        RunStep("Hydrostatics", hydro.RefreshDataFromDb);

                    if (current != null)
                        RunStep("current tab", current);

                    if (host == null) return;
                    foreach (IProjectAwareTab tab in host.ProjectAwareTabs())
                    {
                        if (ReferenceEquals(tab, source)) continue;
                        RunStep(((Control)tab).Name, tab.RefreshProjectContext);
                    }
                }
            }
            finally
            {
                _globalRefreshRunning = false;
            }
        }

        /// <summary>Runs one refresh step; a failing tab is logged and the others still run.</summary>
        private static void RunStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                csLogger.log("[Refresh] " + name + " failed: " + ex.Message);
            }
        }

        /// <summary>The hosted tabs that reload with the project, in tab order.</summary>
        private IEnumerable<IProjectAwareTab> ProjectAwareTabs()
        {
            return tabMain.TabPages.Cast<TabPage>()
                .SelectMany(p => p.Controls.Cast<Control>())
                .OfType<IProjectAwareTab>()
                .Where(t => !((Control)t).IsDisposed)
                .ToList();
        }

        /// <summary>
        /// Draws the circular-arrow refresh glyph in <paramref name="r"/>: an open circle of
        /// 300 degrees with an arrow head at its end.
        /// </summary>
        public static void DrawRefreshGlyph(Graphics g, RectangleF r, Color c)
        {
            if (g == null || r.Width <= 0f || r.Height <= 0f) return;
            float size = Math.Min(r.Width, r.Height);
            float stroke = Math.Max(1f, size / 7f);
            float head = Math.Max(2f, size * 0.32f);
            // The arc runs inside the box, leaving room for the stroke and the arrow head.
            float inset = stroke / 2f + head * 0.35f;
            var arc = new RectangleF(r.X + (r.Width - size) / 2f + inset, r.Y + (r.Height - size) / 2f + inset,
                                     size - 2f * inset, size - 2f * inset);
            if (arc.Width <= 0f) return;

            const float startDeg = -60f, sweepDeg = 300f;
            using (var pen = new Pen(c, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Flat })
                g.DrawArc(pen, arc, startDeg, sweepDeg);

            // Arrow head at the end of the arc, pointing along the direction of travel.
            double end = (startDeg + sweepDeg) * Math.PI / 180.0;
            float cx = arc.X + arc.Width / 2f, cy = arc.Y + arc.Height / 2f, rad = arc.Width / 2f;
            var tip = new PointF(cx + rad * (float)Math.Cos(end), cy + rad * (float)Math.Sin(end));
            // Clockwise in screen coordinates: the tangent is (-sin, cos).
            var dir = new PointF(-(float)Math.Sin(end), (float)Math.Cos(end));
            var nrm = new PointF(-dir.Y, dir.X);
            var p1 = new PointF(tip.X + dir.X * head * 0.6f, tip.Y + dir.Y * head * 0.6f);
            var p2 = new PointF(tip.X - dir.X * head * 0.4f + nrm.X * head * 0.6f, tip.Y - dir.Y * head * 0.4f + nrm.Y * head * 0.6f);
            var p3 = new PointF(tip.X - dir.X * head * 0.4f - nrm.X * head * 0.6f, tip.Y - dir.Y * head * 0.4f - nrm.Y * head * 0.6f);
            using (var brush = new SolidBrush(c))
                g.FillPolygon(brush, new[] { p1, p2, p3 });
        }

        // ── Plug-in update ──────────────────────────────────────────────

        /// <summary>
        /// Looks for a newer plug-in build in the database on a worker thread. When one exists the
        /// user is asked whether to fetch it; the package is then saved under LocalAppData and
        /// opened for installation, and the installed version is recorded. When none exists the
        /// Hydrostatics tab shows its "latest version" note. A failed check is reported only for a
        /// <paramref name="manual"/> check. <paramref name="onCompleted"/> runs at the end, on the
        /// UI thread when the panel still exists, else on the worker thread.
        /// </summary>
        public void CheckForPluginUpdate(bool manual, Action onCompleted)
        {
            if (_updateCheckRunning)
            {
                onCompleted?.Invoke();
                return;
            }
            _updateCheckRunning = true;
            string installed = csAppConfig.GetInstalledVersion();

            System.Threading.Tasks.Task.Run(() =>
            {
                TorriTra.Version update = null;
                bool ok = false;
                string error = null;
                try
                {
                    // The versions live in the database; without it there is nothing to ask.
                    if (TorriTra.csDbConfig.DatabaseDisabled)
                        error = "The database connection is disabled.";
                    else
                    {
                        update = csStartupConfig.getAvailablePluginUpdate(installed, out ok);
                        if (!ok)
                            error = csStartupConfig.LastUpdateCheckError;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    csLogger.debug("[UpdateCheck] " + ex.Message);
                }

                Action finish = () =>
                {
                    try
                    {
                        ShowUpdateResult(manual, ok, error, update);
                    }
                    catch (Exception ex)
                    {
                        csLogger.log("[UpdateCheck] " + ex.Message);
                    }
                    finally
                    {
                        _updateCheckRunning = false;
                        onCompleted?.Invoke();
                    }
                };

                try
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke(finish);
                        return;
                    }
                }
                catch
                {
                    // The panel went away between the check and BeginInvoke.
                }
                _updateCheckRunning = false;
                onCompleted?.Invoke();
            });
        }

        /// <summary>Tells the user what the update check found (UI thread).</summary>
        private void ShowUpdateResult(bool manual, bool checkOk, string error, TorriTra.Version update)
        {
            ucAutoFloat hydro = ucAutoFloat1 ?? ucAutoFloat.Instance;
            if (!checkOk)
            {
                hydro?.ShowUpToDateNote(false);
                if (manual)
                    MessageBox.Show(this,
                        "The update check could not run:\n" + (error ?? "unknown error"),
                        "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (update == null)
            {
                hydro?.ShowUpToDateNote(true);
                return;
            }

            hydro?.ShowUpToDateNote(false);
            string info = string.IsNullOrWhiteSpace(update.Info) ? "" : "\n\n" + update.Info.Trim();
            if (MessageBox.Show(this,
                    "BrareLin " + update.Number + " is available (installed: " + csAppConfig.GetInstalledVersion() + ")." +
                    info + "\n\nDownload and install it now?",
                    "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;

            byte[] data;
            using (csWaitCursor.Show())
                data = csStartupConfig.getPluginUpdateData(update.ID);
            if (data == null || data.Length == 0)
            {
                MessageBox.Show(this, "The update package could not be downloaded.", "Update",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The package is a Rhino installer (.rhi); opening it hands it to Rhino's installer.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         csAppConfig.PluginKey, "updates");
            string file = Path.Combine(folder, csAppConfig.PluginKey + "-" + SafeFileName(update.Number) + ".rhi");
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(file, data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The update package could not be saved:\n" + ex.Message, "Update",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The update was saved but could not be opened:\n" + file + "\n\n" + ex.Message +
                    "\n\nOpen the file to install it.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            csAppConfig.SetInstalledVersion(update.Number);
            MessageBox.Show(this, "The installer for BrareLin " + update.Number + " was started.\n" +
                "Restart Rhino when it has finished.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string SafeFileName(string s)
        {
            string name = string.IsNullOrWhiteSpace(s) ? "update" : s.Trim();
            foreach (char ch in Path.GetInvalidFileNameChars())
                name = name.Replace(ch, '_');
            return name;
        }
    }
}
