/*
 * Lets the plugin tint objects in a Rhino document with a marker color and later undo it. The
 * on/off flag and the marker color are kept as strings in the plugin settings, the color as
 * "r,g,b" text. Apply saves each object's original color source and color in the object's own user
 * strings before overwriting them. Restore reads those values back and deletes them, so the two
 * calls pair per object. ApplyAll runs one or the other over every object that carries an
 * "NSH_Type" user string, then redraws.
 */
using Rhino.DocObjects;

namespace BrareLin.Logic.Weight
{
    // Farbanzeige der gefundenen Objekte im Zeichnungsbereich (steuerbar).
    // Markierfarbe wird in den Zeichnungs-Einstellungen (Plugin-Settings) persistiert.
    // Original-Objektfarbe wird pro Objekt als UserString gesichert und bei
    // Deaktivieren wieder hergestellt (nicht-destruktiv).
    public static class ColorSettings
    {
        private const string KeyEnabled = "ColorDefinedEnabled";
        private const string KeyColor = "DefinedColor";
        /// <summary>
        /// Apply writes both per-object keys together and Restore clears them together; only the
        /// presence of KeyOrigSource decides whether an original is already saved.
        /// </summary>
        private const string KeyOrigColor = "NSH_OrigColor";
        private const string KeyOrigSource = "NSH_OrigColorSource";

        public static bool Enabled
        {
            get
            {
                // Reads false when there is no plugin instance, the key is absent, or it holds
                // anything other than "1".
                var p = BrareLinPlugin.Instance;
                return p != null
                    && p.Settings.TryGetString(KeyEnabled, out var v)
                    && v == "1";
            }
            set
            {
                var p = BrareLinPlugin.Instance;
                // Without a plugin instance the value is not stored.
                if (p != null)
                    p.Settings.SetString(KeyEnabled, value ? "1" : "0");
            }
        }

        // Standardfarbe Magenta, falls noch nichts gespeichert ist.
        public static System.Drawing.Color MarkColor
        {
            get
            {
                var p = BrareLinPlugin.Instance;
                if (p != null && p.Settings.TryGetString(KeyColor, out var v) && !string.IsNullOrEmpty(v))
                {
                    // Only exactly three comma-separated integers are accepted; "255,0" or "a,b,c"
                    // fall through to Magenta.
                    var parts = v.Split(',');
                    if (parts.Length == 3
                        && int.TryParse(parts[0], out int r)
                        && int.TryParse(parts[1], out int g)
                        && int.TryParse(parts[2], out int b))
                    {
                        return System.Drawing.Color.FromArgb(r, g, b);
                    }
                }
                return System.Drawing.Color.Magenta;
            }
            set
            {
                var p = BrareLinPlugin.Instance;
                if (p != null)
                    p.Settings.SetString(KeyColor, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0},{1},{2}", value.R, value.G, value.B));
            }
        }

        // Komma-Text "r,g,b".
        public static string ColorText()
        {
            var c = MarkColor;
            return c.R + "," + c.G + "," + c.B;
        }

        // Setzt die Markierfarbe auf das Objekt (nichts zeichnen, nur Attribut).
        // Urspruengliche Farbe wird beim ersten Aufruf gesichert.
        public static void Apply(RhinoObject ro)
        {
            var att = ro.Attributes;
            // Only the first Apply saves the originals. A red object marked twice still has
            // "255,0,0" stored rather than the mark color, so Restore returns it to red.
            if (string.IsNullOrEmpty(att.GetUserString(KeyOrigSource)))
            {
                // The color source is stored as its integer enum value and cast back in Restore.
                att.SetUserString(KeyOrigSource, ((int)att.ColorSource).ToString(System.Globalization.CultureInfo.InvariantCulture));
                att.SetUserString(KeyOrigColor, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0},{1},{2}", att.ObjectColor.R, att.ObjectColor.G, att.ObjectColor.B));
            }
            att.ObjectColor = MarkColor;
            // ColorFromObject makes the object display ObjectColor instead of taking its color
            // from another source such as its layer.
            att.ColorSource = ObjectColorSource.ColorFromObject;
            // Writes the changed attributes back to the object in the document.
            ro.CommitChanges();
        }

        // Stellt die urspruengliche Farbe wieder her.
        public static void Restore(RhinoObject ro)
        {
            var att = ro.Attributes;
            var src = att.GetUserString(KeyOrigSource);
            // Objects that were never marked have no saved source and are left untouched.
            if (string.IsNullOrEmpty(src))
                return;
            if (int.TryParse(src, out int csVal))
                att.ColorSource = (ObjectColorSource)csVal;
            var colText = att.GetUserString(KeyOrigColor);
            if (!string.IsNullOrEmpty(colText))
            {
                var parts = colText.Split(',');
                if (parts.Length == 3
                    && int.TryParse(parts[0], out int r)
                    && int.TryParse(parts[1], out int g)
                    && int.TryParse(parts[2], out int b))
                    att.ObjectColor = System.Drawing.Color.FromArgb(r, g, b);
            }
            // Clearing both keys lets a later Apply save the object's color as it is at that time.
            att.SetUserString(KeyOrigSource, null);
            att.SetUserString(KeyOrigColor, null);
            ro.CommitChanges();
        }

        // Wendet Markierfarbe auf alle/von allen steuerbaren Objekten an.
        public static void ApplyAll(Rhino.RhinoDoc doc, bool enable)
        {
            if (doc == null) return;
            foreach (var obj in doc.Objects)
            {
                // Objects without an "NSH_Type" user string are skipped in both directions.
                if (obj != null && !string.IsNullOrEmpty(obj.Attributes.GetUserString("NSH_Type")))
                {
                    if (enable) Apply(obj); else Restore(obj);
                }
            }
            // Views are redrawn once after all objects have been changed.
            doc.Views.Redraw();
        }
    }
}
