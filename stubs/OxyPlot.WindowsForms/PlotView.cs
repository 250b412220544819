// Stand-in for OxyPlot.WindowsForms' PlotView, written for this project: only the members
// BrareLin uses. A WinForms control that paints its plot model with System.Drawing.

using System.Drawing;
using System.Windows.Forms;

namespace OxyPlot.WindowsForms
{
    /// <summary>
    /// Shows a plot model. The plot is drawn again whenever the control paints, so it follows
    /// the control's size. It does not zoom, pan or show a tracker.
    /// </summary>
    public class PlotView : Control
    {
        private PlotModel _model;

        public PlotView()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>
        /// The plot shown. Setting it repaints the control.
        /// </summary>
        public PlotModel Model
        {
            get { return _model; }
            set
            {
                _model = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_model == null || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }

            IPlotModel model = _model;
            OxyColor back = model.Background;
            if (back.IsVisible())
            {
                e.Graphics.Clear(Color.FromArgb(back.A, back.R, back.G, back.B));
            }

            using (var rc = new GraphicsRenderContext(e.Graphics, true))
            {
                model.Update(true);
                model.Render(rc, new OxyRect(0, 0, ClientSize.Width, ClientSize.Height));
            }
        }
    }
}
