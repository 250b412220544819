/*
 * Provides two kinds of UI feedback. csButtonIcons draws one glyph from an icon font onto a 16×16
 * bitmap, caches it by glyph and colour, and sets it as a button's image. When the font is not
 * installed or drawing fails, buttons are left untouched. csCalcProgress wraps Rhino's status-bar
 * progress meter: the constructor shows it, Set and Phase only move it forward, Text writes the
 * message pane, and Dispose hides it, so it fits a using block around a calculation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Rasterizes native Windows glyphs from the "Segoe MDL2 Assets" icon
    /// font — crisp at 16px, no image files — and puts each one into a WinForms
    /// button as a small monochrome icon.
    /// </summary>
    internal static class csButtonIcons
    {
        // Glyphs (Segoe MDL2 Assets codepoints).
        public const char Tag        = '\uE8EC';
        public const char Copy       = '\uE8C8';
        public const char Delete     = '\uE74D';
        public const char SelectAll  = '\uE8B3';
        public const char Calculator = '\uE8EF';
        public const char Library    = '\uE8F1';
        public const char Repair     = '\uE90F';
        public const char Page       = '\uE7C3';
        public const char View       = '\uE890';
        public const char Save       = '\uE74E';
        public const char Clear      = '\uE894';
        public const char MapPin     = '\uE707';
        public const char Cancel     = '\uE711';
        public const char Refresh    = '\uE72C';
        public const char Sync       = '\uE895';
        public const char Link       = '\uE71B';
        public const char Remove     = '\uE738';
        public const char Add        = '\uE710';

        // Muted palette.
        public static readonly Color Neutral = Color.FromArgb(90, 96, 105);
        public static readonly Color Blue    = Color.FromArgb(38, 92, 170);
        public static readonly Color Green   = Color.FromArgb(22, 130, 80);
        public static readonly Color Red     = Color.FromArgb(190, 66, 66);
        public static readonly Color Orange  = Color.FromArgb(200, 122, 28);
        public static readonly Color Purple  = Color.FromArgb(118, 80, 160);

        /// <summary>
        /// Used both to create the font and to check whether the system substituted another family.
        /// </summary>
        const string FontName = "Segoe MDL2 Assets";

        /// <summary>
        /// Null means not yet probed; after the first read it holds the result, so the probe runs
        /// once per process.
        /// </summary>
        static bool?                           _fontAvailable;
        /// <summary>
        /// Bitmaps are shared: every button asking for the same glyph and colour gets the same
        /// instance.
        /// </summary>
        static readonly Dictionary<string, Bitmap> Cache = new Dictionary<string, Bitmap>();

        static bool FontAvailable
        {
            get
            {
                if (!_fontAvailable.HasValue)
                {
                    try
                    {
                        // When a requested family is absent, GDI+ falls back to another font, so a
                        // Name that differs from FontName means the icon font is missing.
                        using (var f = new Font(FontName, 9f))
                            _fontAvailable = string.Equals(f.Name, FontName, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { _fontAvailable = false; }
                }
                return _fontAvailable.Value;
            }
        }

        /// <summary>Puts a coloured glyph at the left edge of the button's content.</summary>
        public static void Apply(Button button, char glyph, Color color)
        {
            if (button == null) return;
            // Null comes back when the font is unavailable or drawing threw.
            Bitmap icon = Render(glyph, color);
            if (icon == null) return;                      // no icon font → stay text-only
            button.Image = icon;
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            // Three pixels of horizontal padding keep the icon off the button border.
            button.Padding = new Padding(3, 0, 3, 0);
        }

        /// <summary>Muted neutral tone — the page default.</summary>
        public static void Apply(Button button, char glyph)
        {
            // The two-argument overload always uses the Neutral colour.
            Apply(button, glyph, Neutral);
        }

        static Bitmap Render(char glyph, Color color)
        {
            if (!FontAvailable) return null;
            // The key is the glyph's integer code, an underscore and the ARGB value; for example,
            // code 65 in opaque black gives "65_-16777216".
            string key = (int)glyph + "_" + color.ToArgb();
            if (Cache.TryGetValue(key, out Bitmap cached)) return cached;
            try
            {
                // The glyph is drawn at 8.5 pt, centred both ways in the full 16×16 rectangle.
                var bmp = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(bmp))
                using (var font = new Font(FontName, 8.5f, FontStyle.Regular, GraphicsUnit.Point))
                using (var brush = new SolidBrush(color))
                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center
                })
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(glyph.ToString(), font, brush, new RectangleF(0, 0, 16, 16), sf);
                }
                // Only a successfully drawn bitmap is cached; after an exception nothing is
                // stored, so a later call retries.
                Cache[key] = bmp;
                return bmp;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Busy feedback for any calculation: shows Rhino's status-bar progress meter
    /// (0→100 %) and a message pane text, and guarantees their release on Dispose.
    /// </summary>
    public sealed class csCalcProgress : IDisposable
    {
        /// <summary>
        /// Last percent sent to the meter; starts at 0 and only grows.
        /// </summary>
        int _pos;
        /// <summary>
        /// True only while the meter is shown; Set returns early and Dispose does nothing when it
        /// is false.
        /// </summary>
        bool _visible;
        /// <summary>
        /// Starts at construction, so Elapsed measures time since the progress object was created.
        /// </summary>
        readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();

        public csCalcProgress(string label)
        {
            try
            {
                // The 0–100 range matches the clamp in Set.
                Rhino.UI.StatusBar.ShowProgressMeter(0, 100, label, true, true);
                _visible = true;
            }
            catch { _visible = false; }
        }

        public TimeSpan Elapsed { get { return _sw.Elapsed; } }

        /// <summary>Absolute position; monotonic (never moves backwards).</summary>
        public void Set(int percent)
        {
            if (!_visible) return;
            // Clamps out-of-range input: Set(150) becomes 100, and Set(-5) becomes 0, which is not
            // above the initial 0 and is ignored.
            int p = Math.Max(0, Math.Min(100, percent));
            if (p <= _pos) return;
            _pos = p;
            try { Rhino.UI.StatusBar.UpdateProgressMeter(_pos, true); } catch { }
        }

        /// <summary>Map a completed-of-expected sub-sweep into the [fromPct..toPct] band.</summary>
        public void Phase(int fromPct, int toPct, int done, int expected)
        {
            // An expected of zero or less is treated as 1 to avoid dividing by zero, and a done
            // beyond expected is capped at t = 1.
            if (expected < 1) expected = 1;
            double t = Math.Min(1.0, done / (double)expected);
            // For example, Phase(20, 60, 3, 4) gives t = 0.75 and 20 + (int)(40 × 0.75) = 50; the
            // cast truncates fractions.
            Set(fromPct + (int)((toPct - fromPct) * t));
        }

        public void Text(string message)
        {
            // A null or empty message leaves the previous pane text in place.
            if (string.IsNullOrEmpty(message)) return;
            try { Rhino.UI.StatusBar.SetMessagePane(message); } catch { }
        }

        /// <summary>Hides the progress meter and clears the message pane.</summary>
        public void Dispose()
        {
            // A second Dispose, or a meter that never showed, returns here without touching the
            // status bar.
            if (!_visible) return;
            _visible = false;
            try { Rhino.UI.StatusBar.HideProgressMeter(); } catch { }
            // Each call is guarded on its own, so a failure to hide the meter does not stop the
            // message pane from being cleared.
            try { Rhino.UI.StatusBar.ClearMessagePane(); } catch { }
        }
    }
}
