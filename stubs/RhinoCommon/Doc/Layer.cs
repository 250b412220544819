// A stand-in for RhinoCommon's Rhino.DocObjects.ModelComponent and Layer, written for this
// project: only the members BrareLin calls. A layer in a document knows the document, so its
// full path ("Parent::Child") follows its parents.
using System;
using System.Drawing;

namespace Rhino.DocObjects
{
    /// <summary>Base of the document's table entries: an id and an index.</summary>
    public abstract class ModelComponent : Rhino.Runtime.CommonObject
    {
        /// <summary>The component's id.</summary>
        public Guid Id { get; set; }

        /// <summary>The component's index in its table; -1 when it is in none.</summary>
        public int Index { get; set; } = -1;
    }

    /// <summary>A layer.</summary>
    public sealed class Layer : ModelComponent
    {
        internal RhinoDoc m_doc;

        /// <summary>The separator between the names of a layer's full path.</summary>
        public static string PathSeparator
        {
            get { return "::"; }
        }

        /// <summary>The layer's own name.</summary>
        public string Name { get; set; }

        /// <summary>The layer colour.</summary>
        public Color Color { get; set; } = Color.Black;

        /// <summary>The parent layer's id; Guid.Empty for a top-level layer.</summary>
        public Guid ParentLayerId { get; set; }

        /// <summary>Whether the layer is on.</summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>Whether the layer is locked.</summary>
        public bool IsLocked { get; set; }

        /// <summary>True once the layer was deleted.</summary>
        public bool IsDeleted { get; internal set; }

        private bool m_persistentVisibility = true;

        /// <summary>The names from the top-level parent down to this layer, joined by <see cref="PathSeparator"/>.</summary>
        public string FullPath
        {
            get
            {
                string path = Name ?? string.Empty;
                Layer parent = ParentLayerId == Guid.Empty ? null : m_doc?.Layers.FindId(ParentLayerId);
                int guard = 0;
                while (parent != null && guard++ < 256)
                {
                    path = parent.Name + PathSeparator + path;
                    parent = parent.ParentLayerId == Guid.Empty ? null : m_doc.Layers.FindId(parent.ParentLayerId);
                }
                return path;
            }
        }

        /// <summary>Sets the visibility the layer returns to when its parent is turned back on.</summary>
        public void SetPersistentVisibility(bool persistentVisibility)
        {
            m_persistentVisibility = persistentVisibility;
        }

        internal void CopySettingsFrom(Layer other)
        {
            Name = other.Name;
            Color = other.Color;
            ParentLayerId = other.ParentLayerId;
            IsVisible = other.IsVisible;
            IsLocked = other.IsLocked;
            m_persistentVisibility = other.m_persistentVisibility;
        }
    }
}
