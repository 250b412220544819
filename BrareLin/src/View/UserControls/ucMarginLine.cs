/*
 * Lets the user tag, show and untag the margin-line curves of the current project, handing picking
 * and storage to csMarginLine keyed by csAppConfig.yachtId. Each button first checks that a
 * project is selected, where a yachtId of -1 means none. After a define or clear, the status label
 * is recounted through FindAll. RefreshProjectContext runs on load and from the shared refresh
 * button to sync the project name, the group's enabled state and the status.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;

namespace BrareLin.View.UserControls
{
    /// <summary>
    /// Margin-line management: the deck edge that the GZ stability criteria use to compute the
    /// "freeboard at equilibrium". This tab hosts the "Define Margin Line" / "Show" / "Clear" buttons.
    /// </summary>
    public class ucMarginLine : UserControl, IProjectAwareTab
    {
        private readonly Label lblProjectName;
        private readonly Label lblStatus;
        private readonly Button btnDefine, btnShow, btnClear;
        private readonly GroupBox grp;
        private readonly Label _lblProjectCaption;
        private float _dpi;
        /// <summary>
        /// Converts a 96-dpi design value to device pixels and caches the factor on first use; at
        /// 144 dpi the factor is 1.5, so S(10) returns 15. If CreateGraphics throws, the factor
        /// falls back to 1.
        /// </summary>
        private int S(int v) { if (_dpi <= 0f) { try { using (var g = CreateGraphics()) _dpi = g.DpiX / 96f; } catch { _dpi = 1f; } } return (int)Math.Round(v * _dpi); }
        public ucMarginLine()
        {
            _lblProjectCaption = new Label { Text = "Project:", AutoSize = true };
            lblProjectName = new Label { Text = "Not Selected", AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            grp = new GroupBox { Text = "Margin Line" };
            btnDefine = new Button { Text = "Define Margin Line" };
            btnShow = new Button { Text = "Show" };
            btnClear = new Button { Text = "Clear" };
            lblStatus = new Label { Text = "" };
            grp.Controls.Add(btnDefine); grp.Controls.Add(btnShow); grp.Controls.Add(btnClear); grp.Controls.Add(lblStatus);
            Controls.Add(_lblProjectCaption); Controls.Add(lblProjectName); Controls.Add(grp);
            btnDefine.Click += BtnDefine_Click;
            // Show only reports when Select returns zero and leaves the status label unchanged.
            btnShow.Click += (s, e) => { if (!RequireProject()) return; int n = csMarginLine.Select(csAppConfig.yachtId); if (n == 0) csLogger.msgBox("No margin line defined for this project."); };
            btnClear.Click += BtnClear_Click;
            ucAutoFloatTabControl.AddGlobalRefreshButton(this, RefreshProjectContext);
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout passes raised before the constructor has assigned grp are skipped.
            if (grp == null) return;
            const int gm = 6, x0 = 10;
            _lblProjectCaption.Location = new Point(S(8), S(10));
            lblProjectName.Location = new Point(_lblProjectCaption.Right + S(4), S(10));
            // The group is never narrower than S(160); at 96 dpi a 400-pixel client gives 400 - 12
            // = 388.
            int w = Math.Max(S(160), ClientSize.Width - 2 * S(gm)); grp.Bounds = new Rectangle(S(gm), S(36), w, S(150));
            int iw = grp.Width - 2 * S(x0);
            btnDefine.Bounds = new Rectangle(S(x0), S(22), iw, S(28));
            // The Show and Clear row splits the inner width around a gap, and Clear takes the
            // remainder, so an odd width such as 369 gives Show 181 and Clear 182.
            int gap6 = S(6); int bw2 = (iw - gap6) / 2;
            btnShow.Bounds = new Rectangle(S(x0), S(54), bw2, S(26));
            btnClear.Bounds = new Rectangle(S(x0) + bw2 + gap6, S(54), iw - bw2 - gap6, S(26));
            lblStatus.Bounds = new Rectangle(S(x0), S(90), iw, S(52));
        }
        private void BtnDefine_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;
            int added = csMarginLine.DefineByPick(csAppConfig.yachtId);
            // A zero count shows no message, but the status is still refreshed below.
            if (added > 0)
                csLogger.msgBox($"Margin line defined ({added} curve(s)). The freeboard criterion will now be computed from it.");
            UpdateStatus();
        }
        private void BtnClear_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;
            int n = csMarginLine.Clear(csAppConfig.yachtId);
            csLogger.msgBox(n > 0 ? $"Margin line cleared ({n} curve(s) untagged; the curves themselves were not deleted)." : "No margin line defined for this project.");
            UpdateStatus();
        }
        private bool RequireProject()
        {
            if (csAppConfig.yachtId == -1) { csLogger.msgBox("Select a project on the Hydrostatics tab first."); return false; }
            return true;
        }
        public void RefreshProjectContext()
        {
            // Guards against calls made before construction has set these controls.
            if (lblProjectName == null || grp == null) return;
            lblProjectName.Text = string.IsNullOrEmpty(csAppConfig.projectName) ? "Not Selected" : csAppConfig.projectName;
            // With no project, every button in the group is disabled.
            grp.Enabled = csAppConfig.yachtId != -1;
            UpdateStatus();
        }
        private void UpdateStatus()
        {
            try
            {
                // With no project, FindAll is not called and the count is 0; any exception is only
                // logged, and the label keeps its previous text.
                int n = csAppConfig.yachtId == -1 ? 0 : csMarginLine.FindAll(csAppConfig.yachtId).Count;
                lblStatus.Text = n > 0
                    ? $"Defined: {n} curve(s). Used as \"freeboard at equilibrium\" in the GZ stability criteria."
                    : "Not defined. Pick the deck-edge curve(s); the GZ criteria will compute the freeboard at equilibrium from them.";
            }
            catch (Exception ex) { csLogger.debug("[MarginLine] status: " + ex.Message); }
        }
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); RefreshProjectContext(); }
    }
}
