// A stand-in for RhinoCommon's Rhino.DocObjects.ObjectAttributes, written for this project:
// only the members BrareLin calls. Serializable because the project stores
// Dictionary<GeometryBase, ObjectAttributes> with BinaryFormatter; the colour is written as an
// ARGB integer and the user strings as two string arrays, so the project's binder (which admits
// only RhinoCommon types, primitives, strings and arrays of them) accepts the stream.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.Serialization;

namespace Rhino.DocObjects
{
    /// <summary>An object's name, layer, colour, visibility and user strings.</summary>
    [Serializable]
    public class ObjectAttributes : Rhino.Runtime.CommonObject, ISerializable
    {
        // Keys compare without regard to case, as Rhino's user string list does; the order of
        // first insertion is kept.
        private List<KeyValuePair<string, string>> m_userStrings = new List<KeyValuePair<string, string>>();

        /// <summary>Default attributes: layer 0, colour by layer, normal mode.</summary>
        public ObjectAttributes()
        {
        }

        /// <summary>Reads attributes written by <see cref="GetObjectData"/>.</summary>
        protected ObjectAttributes(SerializationInfo info, StreamingContext context)
        {
            Name = info.GetString("Name");
            LayerIndex = info.GetInt32("LayerIndex");
            ObjectColor = Color.FromArgb(info.GetInt32("ObjectColor"));
            ColorSource = (ObjectColorSource)info.GetInt32("ColorSource");
            Mode = (ObjectMode)info.GetInt32("Mode");
            WireDensity = info.GetInt32("WireDensity");
            var keys = (string[])info.GetValue("UserStringKeys", typeof(string[]));
            var values = (string[])info.GetValue("UserStringValues", typeof(string[]));
            for (int i = 0; i < keys.Length; i++)
                m_userStrings.Add(new KeyValuePair<string, string>(keys[i], values[i]));
        }

        /// <summary>The object's name; null when it has none.</summary>
        public string Name { get; set; }

        /// <summary>Index of the object's layer in the layer table.</summary>
        public int LayerIndex { get; set; }

        /// <summary>The object's own colour, used when <see cref="ColorSource"/> says so.</summary>
        public Color ObjectColor { get; set; } = Color.Black;

        /// <summary>Where the display colour comes from.</summary>
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;

        /// <summary>Normal, hidden or locked.</summary>
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;

        /// <summary>False when the object is hidden; setting it hides or shows the object.</summary>
        public bool Visible
        {
            get { return Mode != ObjectMode.Hidden; }
            set
            {
                if (!value)
                    Mode = ObjectMode.Hidden;
                else if (Mode == ObjectMode.Hidden)
                    Mode = ObjectMode.Normal;
            }
        }

        /// <summary>Isocurve density of surfaces; -1 shows none.</summary>
        public int WireDensity { get; set; } = 1;

        /// <summary>The value stored under <paramref name="key"/>, or null.</summary>
        public string GetUserString(string key)
        {
            int i = IndexOf(key);
            return i < 0 ? null : m_userStrings[i].Value;
        }

        /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>; a null value removes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            int i = IndexOf(key);
            if (value == null)
            {
                if (i >= 0)
                    m_userStrings.RemoveAt(i);
                return true;
            }
            if (i >= 0)
                m_userStrings[i] = new KeyValuePair<string, string>(m_userStrings[i].Key, value);
            else
                m_userStrings.Add(new KeyValuePair<string, string>(key, value));
            return true;
        }

        /// <summary>All user strings, keys in the order they were first set.</summary>
        public NameValueCollection GetUserStrings()
        {
            var all = new NameValueCollection();
            foreach (var pair in m_userStrings)
                all.Add(pair.Key, pair.Value);
            return all;
        }

        /// <summary>A copy that shares nothing with this one.</summary>
        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.m_userStrings = new List<KeyValuePair<string, string>>(m_userStrings);
            return copy;
        }

        /// <summary>Writes the attributes for BinaryFormatter.</summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("LayerIndex", LayerIndex);
            info.AddValue("ObjectColor", ObjectColor.ToArgb());
            info.AddValue("ColorSource", (int)ColorSource);
            info.AddValue("Mode", (int)Mode);
            info.AddValue("WireDensity", WireDensity);
            var keys = new string[m_userStrings.Count];
            var values = new string[m_userStrings.Count];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = m_userStrings[i].Key;
                values[i] = m_userStrings[i].Value;
            }
            info.AddValue("UserStringKeys", keys);
            info.AddValue("UserStringValues", values);
        }

        private int IndexOf(string key)
        {
            if (key == null)
                return -1;
            for (int i = 0; i < m_userStrings.Count; i++)
            {
                if (string.Equals(m_userStrings[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
