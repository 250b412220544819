using System.Drawing;

namespace BrareLin.Logic.Handlers
{
    /// <summary>Colours of the drawings the plug-in adds to the model.</summary>
    internal static class ValvivelColors
    {
        /// <summary>The grid lines of the lines plan.</summary>
        public static readonly Color GridLightGray = Color.FromArgb(210, 210, 210);
    }
}
