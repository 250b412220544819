// Stand-in for OxyPlot.WindowsForms' PngExporter, written for this project: only the members
// BrareLin calls. It renders a plot model with System.Drawing and saves a PNG.

using System.Drawing;
using System.Drawing.Imaging;

namespace OxyPlot.WindowsForms
{
    /// <summary>
    /// Writes a plot model to a PNG file of the given size in pixels.
    /// </summary>
    public class PngExporter
    {
        /// <summary>
        /// Width of the image in pixels.
        /// </summary>
        public int Width { get; set; } = 600;

        /// <summary>
        /// Height of the image in pixels.
        /// </summary>
        public int Height { get; set; } = 400;

        /// <summary>
        /// Updates the model, draws it on a bitmap of <see cref="Width"/> × <see cref="Height"/>
        /// and saves it as PNG. The model's background is used where it has one, white
        /// otherwise.
        /// </summary>
        public void ExportToFile(IPlotModel model, string fileName)
        {
            using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    OxyColor back = model.Background;
                    g.Clear(back.IsVisible() ? Color.FromArgb(back.A, back.R, back.G, back.B) : Color.White);
                    using (var rc = new GraphicsRenderContext(g, false))
                    {
                        model.Update(true);
                        model.Render(rc, new OxyRect(0, 0, Width, Height));
                    }
                }

                bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
