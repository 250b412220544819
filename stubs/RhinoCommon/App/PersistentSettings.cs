// A stand-in for RhinoCommon's Rhino.PersistentSettings, written for this project: only the
// members BrareLin calls. Values are kept for the session in memory.
using System;
using System.Collections.Generic;

namespace Rhino
{
    /// <summary>A plug-in's named string settings.</summary>
    public class PersistentSettings
    {
        private readonly Dictionary<string, string> m_values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Finds the value stored under <paramref name="key"/>.</summary>
        public bool TryGetString(string key, out string value)
        {
            return m_values.TryGetValue(key, out value);
        }

        /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>.</summary>
        public void SetString(string key, string value)
        {
            m_values[key] = value;
        }
    }
}
