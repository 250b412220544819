// A stand-in for RhinoCommon's Rhino.DocObjects.Tables.LayerTable, written for this project:
// only the members BrareLin calls. Layer names are unique among siblings (ignoring case), as
// in Rhino; a full path joins the names with "::".
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.DocObjects.Tables
{
    /// <summary>The layers of one document.</summary>
    public sealed class LayerTable
    {
        private readonly RhinoDoc m_doc;
        private readonly List<Layer> m_layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>The layer at <paramref name="index"/>, or null when there is none.</summary>
        public Layer this[int index]
        {
            get { return index >= 0 && index < m_layers.Count ? m_layers[index] : null; }
        }

        /// <summary>The number of layers.</summary>
        public int Count
        {
            get { return m_layers.Count; }
        }

        /// <summary>
        /// Adds a layer with the settings of <paramref name="layer"/>; answers its index, or -1 when
        /// the name is empty or already used by a sibling, or the parent does not exist.
        /// </summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || layer.Name.Contains(Layer.PathSeparator))
                return -1;
            if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null)
                return -1;
            foreach (Layer sibling in m_layers)
            {
                if (!sibling.IsDeleted && sibling.ParentLayerId == layer.ParentLayerId &&
                    string.Equals(sibling.Name, layer.Name, StringComparison.OrdinalIgnoreCase))
                    return -1;
            }
            var added = new Layer();
            added.CopySettingsFrom(layer);
            added.Id = layer.Id == Guid.Empty || FindId(layer.Id) != null ? Guid.NewGuid() : layer.Id;
            added.Index = m_layers.Count;
            added.m_doc = m_doc;
            m_layers.Add(added);
            m_doc.Modified = true;
            return added.Index;
        }

        /// <summary>Adds a top-level layer; answers its index, or -1.</summary>
        public int Add(string layerName, Color layerColor)
        {
            return Add(new Layer { Name = layerName, Color = layerColor });
        }

        /// <summary>The index of the layer whose full path is <paramref name="layerPath"/> (ignoring case), or <paramref name="notFoundReturnValue"/>.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            foreach (Layer layer in m_layers)
            {
                if (!layer.IsDeleted && string.Equals(layer.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))
                    return layer.Index;
            }
            return notFoundReturnValue;
        }

        /// <summary>The layer with <paramref name="layerId"/>, or null.</summary>
        public Layer FindId(Guid layerId)
        {
            foreach (Layer layer in m_layers)
            {
                if (layer.Id == layerId)
                    return layer;
            }
            return null;
        }

        /// <summary>The first layer (by index) named <paramref name="layerName"/>, at any level, or null.</summary>
        public Layer FindName(string layerName)
        {
            foreach (Layer layer in m_layers)
            {
                if (!layer.IsDeleted && string.Equals(layer.Name, layerName, StringComparison.OrdinalIgnoreCase))
                    return layer;
            }
            return null;
        }

        /// <summary>Turns the layer and all its parents on.</summary>
        public bool ForceLayerVisible(Guid layerId)
        {
            Layer layer = FindId(layerId);
            if (layer == null)
                return false;
            int guard = 0;
            while (layer != null && guard++ < 256)
            {
                layer.IsVisible = true;
                layer = layer.ParentLayerId == Guid.Empty ? null : FindId(layer.ParentLayerId);
            }
            return true;
        }

        /// <summary>Copies the settings of <paramref name="newSettings"/> to the layer at <paramref name="layerIndex"/>.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            Layer layer = this[layerIndex];
            if (layer == null || newSettings == null || layer.IsDeleted)
                return false;
            if (!ReferenceEquals(layer, newSettings))
                layer.CopySettingsFrom(newSettings);
            m_doc.Modified = true;
            return true;
        }
    }
}
