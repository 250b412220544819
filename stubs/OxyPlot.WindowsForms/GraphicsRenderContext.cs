// Stand-in part of OxyPlot.WindowsForms, written for this project: the System.Drawing render
// context that PlotView and PngExporter paint OxyPlot.Core plot models through.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OxyPlot.WindowsForms
{
    /// <summary>
    /// Draws OxyPlot primitives (lines, polygons, rectangles, ellipses and text) on a GDI+
    /// <see cref="Graphics"/>. One unit of the plot is one pixel.
    /// </summary>
    internal sealed class GraphicsRenderContext : ClippingRenderContext, IDisposable
    {
        /// <summary>
        /// Used when the plot names no font family.
        /// </summary>
        private const string FallbackFontFamily = "Segoe UI";

        private readonly Graphics _g;
        private readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();
        private readonly StringFormat _format;

        /// <summary>
        /// Unlike the public OxyPlot class, which PlotView keeps and points at each paint's
        /// Graphics through SetGraphicsTarget, this context is tied to the one Graphics it is built
        /// with and is made and disposed for every paint or export, so its font cache lasts only
        /// that long.
        /// </summary>
        public GraphicsRenderContext(Graphics g, bool rendersToScreen)
        {
            _g = g;
            RendersToScreen = rendersToScreen;
            _g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // Typographic format: no padding around the text, so measuring and drawing agree.
            // Text cut to a max size is cut, not wrapped.
            _format = (StringFormat)StringFormat.GenericTypographic.Clone();
            _format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray = null, OxyPlot.LineJoin lineJoin = OxyPlot.LineJoin.Miter)
        {
            if (points == null || points.Count < 2 || !stroke.IsVisible() || thickness <= 0)
            {
                return;
            }

            SetSmoothing(ShouldUseAntiAliasingForLine(edgeRenderingMode, points));
            using (var pen = CreatePen(stroke, thickness, dashArray, lineJoin))
            {
                _g.DrawLines(pen, ToPoints(points));
            }
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray = null, OxyPlot.LineJoin lineJoin = OxyPlot.LineJoin.Miter)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }

            SetSmoothing(ShouldUseAntiAliasingForLine(edgeRenderingMode, points));
            PointF[] pts = ToPoints(points);
            if (fill.IsVisible())
            {
                using (var brush = new SolidBrush(ToColor(fill)))
                {
                    _g.FillPolygon(brush, pts);
                }
            }

            if (stroke.IsVisible() && thickness > 0)
            {
                using (var pen = CreatePen(stroke, thickness, dashArray, lineJoin))
                {
                    _g.DrawPolygon(pen, pts);
                }
            }
        }

        public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            SetSmoothing(ShouldUseAntiAliasingForRect(edgeRenderingMode));
            var r = new RectangleF((float)rect.Left, (float)rect.Top, (float)rect.Width, (float)rect.Height);
            if (fill.IsVisible())
            {
                using (var brush = new SolidBrush(ToColor(fill)))
                {
                    _g.FillRectangle(brush, r);
                }
            }

            if (stroke.IsVisible() && thickness > 0)
            {
                using (var pen = CreatePen(stroke, thickness, null, OxyPlot.LineJoin.Miter))
                {
                    _g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                }
            }
        }

        public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            SetSmoothing(ShouldUseAntiAliasingForEllipse(edgeRenderingMode));
            var r = new RectangleF((float)rect.Left, (float)rect.Top, (float)rect.Width, (float)rect.Height);
            if (fill.IsVisible())
            {
                using (var brush = new SolidBrush(ToColor(fill)))
                {
                    _g.FillEllipse(brush, r);
                }
            }

            if (stroke.IsVisible() && thickness > 0)
            {
                using (var pen = CreatePen(stroke, thickness, null, OxyPlot.LineJoin.Miter))
                {
                    _g.DrawEllipse(pen, r);
                }
            }
        }

        /// <summary>
        /// Draws text anchored at p by the given alignment, turned by rotation degrees about p. A
        /// max size cuts the text to that box.
        /// </summary>
        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily = null, double fontSize = 10, double fontWeight = 500, double rotation = 0, OxyPlot.HorizontalAlignment horizontalAlignment = OxyPlot.HorizontalAlignment.Left, OxyPlot.VerticalAlignment verticalAlignment = OxyPlot.VerticalAlignment.Top, OxySize? maxSize = null)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible())
            {
                return;
            }

            Font font = GetFont(fontFamily, fontSize, fontWeight);
            SizeF size = _g.MeasureString(text, font, PointF.Empty, _format);
            if (maxSize.HasValue)
            {
                size.Width = Math.Min(size.Width, (float)maxSize.Value.Width);
                size.Height = Math.Min(size.Height, (float)maxSize.Value.Height);
            }

            float dx = 0;
            if (horizontalAlignment == OxyPlot.HorizontalAlignment.Center)
            {
                dx = -size.Width / 2;
            }
            else if (horizontalAlignment == OxyPlot.HorizontalAlignment.Right)
            {
                dx = -size.Width;
            }

            float dy = 0;
            if (verticalAlignment == OxyPlot.VerticalAlignment.Middle)
            {
                dy = -size.Height / 2;
            }
            else if (verticalAlignment == OxyPlot.VerticalAlignment.Bottom)
            {
                dy = -size.Height;
            }

            GraphicsState state = _g.Save();
            try
            {
                _g.TranslateTransform((float)p.X, (float)p.Y);
                if (Math.Abs(rotation) > double.Epsilon)
                {
                    _g.RotateTransform((float)rotation);
                }

                using (var brush = new SolidBrush(ToColor(fill)))
                {
                    var layout = new RectangleF(dx, dy, size.Width + 1, size.Height + 1);
                    if (maxSize.HasValue)
                    {
                        _g.DrawString(text, font, brush, layout, _format);
                    }
                    else
                    {
                        _g.DrawString(text, font, brush, new PointF(dx, dy), _format);
                    }
                }
            }
            finally
            {
                _g.Restore(state);
            }
        }

        public override OxySize MeasureText(string text, string fontFamily = null, double fontSize = 10, double fontWeight = 500)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new OxySize(0, 0);
            }

            SizeF size = _g.MeasureString(text, GetFont(fontFamily, fontSize, fontWeight), PointF.Empty, _format);
            return new OxySize(size.Width, size.Height);
        }

        protected override void SetClip(OxyRect clippingRectangle)
        {
            _g.SetClip(new RectangleF((float)clippingRectangle.Left, (float)clippingRectangle.Top, (float)clippingRectangle.Width, (float)clippingRectangle.Height));
        }

        protected override void ResetClip()
        {
            _g.ResetClip();
        }

        public void Dispose()
        {
            foreach (Font font in _fonts.Values)
            {
                font.Dispose();
            }

            _fonts.Clear();
            _format.Dispose();
        }

        private void SetSmoothing(bool antiAlias)
        {
            _g.SmoothingMode = antiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
        }

        /// <summary>
        /// Dash lengths count in stroke thicknesses, in OxyPlot as in GDI+, so they pass
        /// straight through (GDI+ wants every length above zero).
        /// </summary>
        private static Pen CreatePen(OxyColor stroke, double thickness, double[] dashArray, OxyPlot.LineJoin lineJoin)
        {
            var pen = new Pen(ToColor(stroke), (float)thickness);
            if (dashArray != null && dashArray.Length > 0)
            {
                var pattern = new float[dashArray.Length];
                for (int i = 0; i < dashArray.Length; i++)
                {
                    pattern[i] = (float)Math.Max(dashArray[i], 0.01);
                }

                pen.DashPattern = pattern;
            }

            switch (lineJoin)
            {
                case OxyPlot.LineJoin.Round:
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    break;
                case OxyPlot.LineJoin.Bevel:
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Bevel;
                    break;
                default:
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Miter;
                    break;
            }

            return pen;
        }

        /// <summary>
        /// Font sizes in OxyPlot are pixels; a weight of 700 or more is bold.
        /// </summary>
        private Font GetFont(string family, double size, double weight)
        {
            string name = string.IsNullOrEmpty(family) ? FallbackFontFamily : family;
            FontStyle style = weight >= FontWeights.Bold ? FontStyle.Bold : FontStyle.Regular;
            float px = (float)Math.Max(size, 1.0);
            string key = name + "|" + px.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + style;
            Font font;
            if (!_fonts.TryGetValue(key, out font))
            {
                font = new Font(name, px, style, GraphicsUnit.Pixel);
                _fonts[key] = font;
            }

            return font;
        }

        private static Color ToColor(OxyColor c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private static PointF[] ToPoints(IList<ScreenPoint> points)
        {
            var pts = new PointF[points.Count];
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = new PointF((float)points[i].X, (float)points[i].Y);
            }

            return pts;
        }
    }
}
