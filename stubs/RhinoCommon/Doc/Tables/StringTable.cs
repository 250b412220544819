// A stand-in for RhinoCommon's Rhino.DocObjects.Tables.StringTable (document user text), written
// for this project: only the members BrareLin calls.
using System;
using System.Collections.Generic;

namespace Rhino.DocObjects.Tables
{
    /// <summary>A document's user text: string values under string keys.</summary>
    public sealed class StringTable
    {
        private readonly RhinoDoc m_doc;
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal StringTable(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>Stores <paramref name="value"/> under <paramref name="key"/> (a null value removes it); answers the previous value, or null.</summary>
        public string SetString(string key, string value)
        {
            m_values.TryGetValue(key, out string previous);
            if (value == null)
                m_values.Remove(key);
            else
                m_values[key] = value;
            m_doc.Modified = true;
            return previous;
        }

        /// <summary>Removes the entry under <paramref name="key"/>.</summary>
        public void Delete(string key)
        {
            if (m_values.Remove(key))
                m_doc.Modified = true;
        }

        /// <summary>The value under <paramref name="key"/>, or null.</summary>
        public string GetValue(string key)
        {
            m_values.TryGetValue(key, out string value);
            return value;
        }
    }
}
