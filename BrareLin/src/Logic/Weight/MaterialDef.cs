/*
 * Holds a material library entry and the counts from saving a library. EffectiveId picks an
 * entry's identity: a database row id with a group prefix, else its own Id, else an id derived
 * from Name and Type. Clone copies every field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrareLin.Logic.Weight
{
    public class MaterialDef
    {
        public string Name;
        public WeightType Type;
        public double UnitWeight;
        public string Material;
        public string Id;
        public int DbId;
        public string MovedFromId;
        public string LegacyId;

        /// <summary>
        /// Volume entries are the base materials.
        /// </summary>
        public bool IsBase => Type == WeightType.Volume;

        public string EffectiveId
        {
            get
            {
                // Example: DbId 7 gives "bm:7" for a Volume entry and "db:7" otherwise; DbId 0
                // with an empty Id falls back to DeriveId.
                if (DbId <= 0)
                {
                    if (!string.IsNullOrEmpty(Id)) return Id;
                    return MaterialStore.DeriveId(Name, Type);
                }
                return (IsBase ? "bm:" : "db:") + DbId.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string TypeLabel => Type.ToString();

        public string UnitLabel => WeightData.UnitLabel(Type);

        public MaterialDef Clone()
        {
            return new MaterialDef
            {
                Name = Name,
                Type = Type,
                UnitWeight = UnitWeight,
                Material = Material,
                Id = Id,
                DbId = DbId,
                LegacyId = LegacyId,
                MovedFromId = MovedFromId
            };
        }
    }

    /// <summary>
    /// Totals from a save; Failed and Error report a save that did not go through.
    /// </summary>
    public class MaterialSaveResult
    {
        public bool Failed;
        public string Error;
        public int Inserted;
        public int Updated;
        public int Deleted;
        public int WeightRowsUpdated;
        public int WeightRowsSkipped;
        public readonly List<int> UpdatedRowIds = new List<int>();
    }
}
