using System;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Sizes rows of WinForms controls so they fill a fixed horizontal span.
    /// </summary>
    internal static class csResponsiveLayout
    {
        /// <summary>
        /// Default horizontal gap between controls in a row (WinForms pixel units).
        /// </summary>
        public const int DefaultGutter = 5;

        /// <summary>
        /// Fills [spanLeft, spanRight] with controls placed from left to right. Nothing
        /// is hidden; every non-null entry is laid out (hide controls before calling).
        ///
        /// Uniform width per cell; the last control ends exactly at spanRight.
        /// </summary>
        /// <param name="spanLeft">Left edge of the row, in parent client coordinates.</param>
        /// <param name="spanRight">Right edge (exclusive), in parent client coordinates.</param>
        /// <param name="gutter">
        /// Gap between consecutive controls (same as Margin.Horizontal in .eto row layout).
        /// </param>
        /// <param name="items">Controls laid out left-to-right.</param>
        public static void FillRow(int spanLeft, int spanRight, int gutter, params Control[] items)
        {
            if (items == null || items.Length == 0) return;

            var n = items.Length;
            var totalW = spanRight - spanLeft;
            // Each cell needs at least 1 px plus the gutters between cells. Below that the row is
            // left untouched rather than overlapped.
            var minNeeded = (n - 1) * gutter + n; // at least 1 px per cell
            if (totalW < minNeeded) return;

            // Integer division; the remainder goes to the last cell. Example: a 101 px span with 3
            // cells and a gutter of 5 gives widths of 30, 30 and 31 at left edges 0, 35 and 70.
            var itemW = (totalW - (n - 1) * gutter) / n;

            var x = spanLeft;
            for (var i = 0; i < n; i++)
            {
                var c = items[i];
                // A null entry keeps its slot, so the gap it leaves stays empty.
                if (c == null) { x += itemW + gutter; continue; }
                c.Left = x;
                // The last cell absorbs the rounding, so the row always ends exactly at spanRight.
                c.Width = (i == n - 1) ? (spanRight - x) : itemW;
                x += itemW + gutter;
            }
        }

        /// <summary>
        /// Re-layout the row whenever <paramref name="reference"/> resizes, so its
        /// Left/Width define the fill area. Use when the number of visible controls
        /// changes and the row must track another control's width.
        /// </summary>
        /// <param name="reference">Control whose Left/Width define the row span.</param>
        /// <param name="gutter">
        /// Gap between consecutive controls (same as Margin.Horizontal in .eto row layout).
        /// </param>
        /// <param name="items">Controls laid out left-to-right.</param>
        public static void WireRowToReference(Control reference, int gutter, params Control[] items)
        {
            if (reference == null) return;
            // The handler is added on every call. Wiring the same reference twice lays the row out
            // twice per resize.
            reference.SizeChanged += (s, e) =>
            {
                FillRow(reference.Left, reference.Right, gutter, items);
            };
            // Laid out once immediately, so the row is correct before the first resize.
            FillRow(reference.Left, reference.Right, gutter, items);
        }

        /// <summary>
        /// Re-layout the row whenever <paramref name="container"/> resizes, using this
        /// container's client width. <paramref name="inset"/> draws a matching
        /// margin on both sides (both edges). Use when the row spans a
        /// Panel/TableLayoutPanel rather than a named GroupBox sub-control.
        /// </summary>
        /// <param name="container">Panel (or similar) whose client area defines the row span.</param>
        /// <param name="inset">Left and right inset, subtracted from the client width.</param>
        /// <param name="gutter">Gap between consecutive controls.</param>
        /// <param name="items">Controls laid out left-to-right.</param>
        public static void WireRowToContainer(
            Control container, int inset, int gutter, params Control[] items)
        {
            if (container == null) return;

            EventHandler handler = (s, e) =>
            {
                // DisplayRectangle is used rather than ClientRectangle, so padding and scrolling
                // of the container are respected.
                var dr = container.DisplayRectangle;
                FillRow(dr.Left + inset, dr.Right - inset, gutter, items);
            };

            container.SizeChanged += handler;
            // Runs once now so that the initial layout matches the current size.
            handler(null, null);
        }
    }
}
