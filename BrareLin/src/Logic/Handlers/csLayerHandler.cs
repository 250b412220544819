using System;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Layers the plug-in puts its objects on: the weight-point tree (NA_WEIGHTS, then a layer
    /// per category and per item) and child layers with a colour per index for the lines plan.
    /// </summary>
    internal static class csLayerHandler
    {
        /// <summary>Root layer of the weight points.</summary>
        private const string WeightsRootLayer = "NA_WEIGHTS";

        /// <summary>Colours handed out by index, repeating after the last.</summary>
        private static readonly Color[] FramePalette =
        {
            Color.FromArgb(31, 119, 180),
            Color.FromArgb(255, 127, 14),
            Color.FromArgb(44, 160, 44),
            Color.FromArgb(214, 39, 40),
            Color.FromArgb(148, 103, 189),
            Color.FromArgb(140, 86, 75),
            Color.FromArgb(227, 119, 194),
            Color.FromArgb(127, 127, 127),
            Color.FromArgb(188, 189, 34),
            Color.FromArgb(23, 190, 207)
        };

        /// <summary>
        /// Puts a weight-point marker on its layer NA_WEIGHTS::category::item, creating the
        /// layers that are missing. A blank item stops at the category layer; a blank category
        /// is filed as "Uncategorized".
        /// </summary>
        public static void DefineLayer(string category, string item, RhinoObject marker, RhinoDoc doc)
        {
            if (marker == null || doc == null)
                return;

            int root = createChildLayer(WeightsRootLayer, -1, Color.Black);
            string categoryName = string.IsNullOrWhiteSpace(category) ? "Uncategorized" : category;
            int layer = createChildLayer(categoryName, root, Color.Black);
            if (!string.IsNullOrWhiteSpace(item))
                layer = createChildLayer(item, layer, Color.Black);

            marker.Attributes.LayerIndex = layer;
            marker.CommitChanges();
        }

        /// <summary>The colour for a station, buttock or waterline by its index.</summary>
        public static Color GetFrameColor(int index)
        {
            int i = index % FramePalette.Length;
            return FramePalette[i < 0 ? i + FramePalette.Length : i];
        }

        /// <summary>
        /// The index of the layer <paramref name="name"/> under the given parent, created with
        /// the colour when missing. A negative parent index means a top-level layer. An existing
        /// layer keeps its colour.
        /// </summary>
        public static int createChildLayer(string name, int parentLayerIndex, Color color)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return -1;

            string safeName = SafeLayerName(name);
            Layer parent = parentLayerIndex >= 0 && parentLayerIndex < doc.Layers.Count ? doc.Layers[parentLayerIndex] : null;
            string fullPath = parent == null ? safeName : parent.FullPath + Layer.PathSeparator + safeName;

            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0)
                return existing;

            var layer = new Layer { Name = safeName, Color = color };
            if (parent != null)
                layer.ParentLayerId = parent.Id;
            return doc.Layers.Add(layer);
        }

        /// <summary>A layer name without the path separator, trimmed; "Unnamed" when blank.</summary>
        private static string SafeLayerName(string name)
        {
            string s = (name ?? string.Empty).Replace(Layer.PathSeparator, "-").Trim();
            return s.Length == 0 ? "Unnamed" : s;
        }
    }
}
