using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TorriTra.Objects
{
    /// <summary>
    /// The built-in, read-only Sample Project. It is registered once from the embedded JSON and hull
    /// bytes, and every repository serves it from memory: reads return copies, writes are refused.
    /// </summary>
    public static class csSampleProject
    {
        /// <summary>
        /// The sample's yacht id: not a database id (those are positive) and not -1, which means no
        /// project.
        /// </summary>
        public const int SampleYachtId = -2;
        public const string SampleName = "Sample Project";

        /// <summary>
        /// Sample row ids start above this, so they never shadow a database row.
        /// </summary>
        private const int IdBase = 2000000000;

        private static List<Compartment> compartments = new List<Compartment>();
        private static List<LoadCase> loadCases = new List<LoadCase>();
        private static List<LoadCaseItem> loadCaseItems = new List<LoadCaseItem>();
        private static List<WeightInfo> weights = new List<WeightInfo>();
        private static List<LoadCondition> conditions = new List<LoadCondition>();
        private static byte[] hull;
        private static string name = SampleName;

        public static bool IsRegistered { get; private set; }

        /// <summary>
        /// Parses the JSON written by SerializeBundle and keeps the hull bytes. Either may be null.
        /// Ids are moved into the sample's own range and every yacht id becomes SampleYachtId.
        /// Malformed JSON throws before anything is replaced.
        /// </summary>
        public static void Register(string json, byte[] hullBytes)
        {
            var bundle = string.IsNullOrWhiteSpace(json) ? new csSampleBundle() : Deserialize(json);

            var compartmentIds = new Dictionary<int, int>();
            var newCompartments = Rows<Compartment>(bundle.Compartments);
            foreach (var c in newCompartments)
            {
                c.ID = compartmentIds[c.ID] = IdBase + compartmentIds.Count + 1;
                c.YachtID = SampleYachtId;
            }

            var loadCaseIds = new Dictionary<int, int>();
            var newLoadCases = Rows<LoadCase>(bundle.LoadCases);
            foreach (var lc in newLoadCases)
            {
                lc.ID = loadCaseIds[lc.ID] = IdBase + loadCaseIds.Count + 1;
                lc.YachtID = SampleYachtId;
            }

            // The dictionary key, not the item's own LoadCaseID, decides the owning load case.
            var newItems = new List<LoadCaseItem>();
            foreach (var pair in bundle.LoadCaseItems ?? new Dictionary<string, List<Dictionary<string, string>>>())
            {
                if (!int.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int oldCaseId)) continue;
                if (!loadCaseIds.TryGetValue(oldCaseId, out int caseId)) continue;
                foreach (var item in Rows<LoadCaseItem>(pair.Value))
                {
                    item.ID = IdBase + newItems.Count + 1;
                    item.LoadCaseID = caseId;
                    // An item whose compartment is not in the sample becomes a custom item.
                    item.CompartmentID = item.CompartmentID.HasValue && compartmentIds.TryGetValue(item.CompartmentID.Value, out int compartmentId)
                        ? (int?)compartmentId : null;
                    newItems.Add(item);
                }
            }

            var newWeights = Rows<WeightInfo>(bundle.Weights);
            for (int i = 0; i < newWeights.Count; i++)
            {
                newWeights[i].ID = IdBase + i + 1;
                newWeights[i].YachtID = SampleYachtId;
            }

            var newConditions = Rows<LoadCondition>(bundle.Conditions);
            for (int i = 0; i < newConditions.Count; i++)
            {
                newConditions[i].ID = IdBase + i + 1;
                newConditions[i].ProjectID = SampleYachtId;
            }

            compartments = newCompartments;
            loadCases = newLoadCases;
            loadCaseItems = newItems;
            weights = newWeights;
            conditions = newConditions;
            hull = hullBytes;
            name = string.IsNullOrWhiteSpace(bundle.Name) ? SampleName : bundle.Name;
            IsRegistered = true;
        }

        /// <summary>
        /// True for the sample's id, also before registration, so writes for it stay refused.
        /// </summary>
        public static bool IsSampleYacht(int yachtId)
        {
            return yachtId == SampleYachtId;
        }

        public static csYacht GetCsYacht()
        {
            return new csYacht { Id = SampleYachtId, Name = name };
        }

        public static bool HasCompartment(int compartmentId)
        {
            return compartments.Any(c => c.ID == compartmentId);
        }

        public static Compartment GetCompartment(int compartmentId)
        {
            var c = compartments.FirstOrDefault(x => x.ID == compartmentId);
            return c == null ? null : Copy(c);
        }

        /// <summary>
        /// Sorted by name, as the database path sorts them.
        /// </summary>
        public static List<Compartment> GetCompartments()
        {
            return compartments.OrderBy(c => c.Name).Select(x => Copy(x)).ToList();
        }

        public static bool HasLoadCase(int loadCaseId)
        {
            return loadCases.Any(lc => lc.ID == loadCaseId);
        }

        public static LoadCase GetLoadCase(int id)
        {
            var lc = loadCases.FirstOrDefault(x => x.ID == id);
            return lc == null ? null : Copy(lc);
        }

        /// <summary>
        /// The HydroStab and LightShip cases, LightShip first, then by name, as the database path
        /// returns them.
        /// </summary>
        public static List<LoadCase> GetLoadCases()
        {
            return loadCases
                .Where(lc => lc.Source == "HydroStab" || lc.Source == "LightShip")
                .OrderBy(lc => lc.Source == "LightShip" ? 0 : 1)
                .ThenBy(lc => lc.Name)
                .Select(x => Copy(x))
                .ToList();
        }

        public static LoadCase GetLightShip()
        {
            var lc = loadCases.FirstOrDefault(x => string.Equals(x.Source, "LightShip", StringComparison.OrdinalIgnoreCase));
            return lc == null ? null : Copy(lc);
        }

        /// <summary>
        /// Ordered by id; an unknown load case gives an empty list.
        /// </summary>
        public static List<LoadCaseItem> GetLoadCaseItems(int loadCaseId)
        {
            return loadCaseItems.Where(i => i.LoadCaseID == loadCaseId).OrderBy(i => i.ID).Select(x => Copy(x)).ToList();
        }

        public static List<WeightInfo> GetWeights()
        {
            return weights.Select(x => Copy(x)).ToList();
        }

        public static List<LoadCondition> GetConditions()
        {
            return conditions.OrderBy(c => c.ID).Select(x => Copy(x)).ToList();
        }

        public static byte[] GetHullData()
        {
            return hull;
        }

        public static bool HasHullData()
        {
            return hull != null && hull.Length > 0;
        }

        /// <summary>
        /// Copies the scalar fields of a project's rows into plain values, so no entity (or its
        /// lazy navigation) is kept. Items are keyed by the id of their load case.
        /// </summary>
        public static csSampleBundle BuildBundle(List<Compartment> compartments, List<LoadCase> loadCases,
            Dictionary<int, List<LoadCaseItem>> loadCaseItems, List<WeightInfo> weights, List<LoadCondition> loadConditions)
        {
            return new csSampleBundle
            {
                FormatVersion = 1,
                Name = SampleName,
                Compartments = Values(compartments),
                LoadCases = Values(loadCases),
                LoadCaseItems = (loadCaseItems ?? new Dictionary<int, List<LoadCaseItem>>())
                    .ToDictionary(p => p.Key.ToString(CultureInfo.InvariantCulture), p => Values(p.Value)),
                Weights = Values(weights),
                Conditions = Values(loadConditions)
            };
        }

        public static string SerializeBundle(csSampleBundle bundle)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(csSampleBundle), Settings()).WriteObject(stream, bundle);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static csSampleBundle Deserialize(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (csSampleBundle)new DataContractJsonSerializer(typeof(csSampleBundle), Settings()).ReadObject(stream);
            }
        }

        private static DataContractJsonSerializerSettings Settings()
        {
            return new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
        }

        /// <summary>
        /// The scalar properties of an entity: numbers, dates, text and byte arrays; navigations are
        /// left out.
        /// </summary>
        private static IEnumerable<PropertyInfo> Scalars(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite &&
                    (p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(byte[])));
        }

        private static T Copy<T>(T source) where T : new()
        {
            var copy = new T();
            foreach (var p in Scalars(typeof(T)))
            {
                var value = p.GetValue(source);
                p.SetValue(copy, value is byte[] bytes ? (byte[])bytes.Clone() : value);
            }
            return copy;
        }

        private static List<Dictionary<string, string>> Values<T>(IEnumerable<T> rows)
        {
            return (rows ?? Enumerable.Empty<T>())
                .Select(row => Scalars(typeof(T)).ToDictionary(p => p.Name, p => Format(p.GetValue(row))))
                .ToList();
        }

        /// <summary>
        /// Missing rows or fields read as empty or default; unknown fields are ignored.
        /// </summary>
        private static List<T> Rows<T>(List<Dictionary<string, string>> values) where T : new()
        {
            var rows = new List<T>();
            foreach (var v in values ?? new List<Dictionary<string, string>>())
            {
                var row = new T();
                foreach (var p in Scalars(typeof(T)))
                {
                    if (v != null && v.TryGetValue(p.Name, out string text)) p.SetValue(row, Parse(text, p.PropertyType));
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Culture-invariant text that parses back to the same value: round-trip numbers and dates,
        /// base64 bytes, null for null.
        /// </summary>
        private static string Format(object value)
        {
            if (value == null) return null;
            if (value is byte[] bytes) return Convert.ToBase64String(bytes);
            if (value is DateTime date) return date.ToString("o", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (text == null) return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            if (target == typeof(string)) return text;
            if (target == typeof(byte[])) return Convert.FromBase64String(text);
            if (target == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The sample project as sample.json holds it: each row is its entity's scalar fields by name,
    /// as invariant text.
    /// </summary>
    [DataContract]
    public class csSampleBundle
    {
        [DataMember(Order = 1)] public int FormatVersion { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public List<Dictionary<string, string>> Compartments { get; set; }
        [DataMember(Order = 4)] public List<Dictionary<string, string>> LoadCases { get; set; }
        [DataMember(Order = 5)] public Dictionary<string, List<Dictionary<string, string>>> LoadCaseItems { get; set; }
        [DataMember(Order = 6)] public List<Dictionary<string, string>> Weights { get; set; }
        [DataMember(Order = 7)] public List<Dictionary<string, string>> Conditions { get; set; }
    }
}
