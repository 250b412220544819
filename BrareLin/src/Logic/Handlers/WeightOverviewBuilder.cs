/*
 * Turns a load case's items into the ordered rows of a weight overview table. Items are split into
 * fixed and consumable groups. Each group is emitted as a section header, one row per item, a
 * subtotal and a spacer. The overall total, the free surface adjustment row and the adjusted
 * centre of gravity follow. All CGs are mass-weighted averages of the item arms, with masses taken
 * from csLoadCaseItemUnits.ParseMass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorriTra;
using TorriTra.DataAccessLayer;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Builds the Weight Overview data model from a load case's items:
    /// rows and groups, fixed/consumable split, Total Weight and the adjusted
    /// LCG/TCG/VCG with Free Surface Adjustment VCG = sum of FSM / total weight.
    /// </summary>
    public static class WeightOverviewBuilder
    {
        public static List<WeightOverviewRow> Build(int loadCaseId)
        {
            var items = repoLoadCase.GetLoadCaseItemsByLoadCaseId(loadCaseId);
            // Runs csLoadCaseItemUnits.HealLegacyKilogramItems on the fetched items before any
            // mass is read.
            csLoadCaseItemUnits.HealLegacyKilogramItems(loadCaseId, items);
            return Build(items);
        }

        public static List<WeightOverviewRow> Build(List<LoadCaseItem> items)
        {
            var rows = new List<WeightOverviewRow>();
            // No items produces an empty list, not empty sections.
            if (items == null || items.Count == 0) return rows;

            // An item is "consumable" when it belongs to a compartment.
            bool IsConsumable(LoadCaseItem x) =>
                (x.CompartmentID.HasValue && x.CompartmentID.Value > 0);

            double MassTonne(LoadCaseItem x) => csLoadCaseItemUnits.ParseMass(x.TotalMassTonne);

            // Surface a grid-seeded "LightShip" as "Light Ship Weight".
            string DisplayName(string n)
            {
                if (string.IsNullOrWhiteSpace(n)) return "";
                // Matching ignores case, so "lightship" is renamed too; other names pass through
                // unchanged.
                if (n.Equals("LightShip", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("Light Ship", StringComparison.OrdinalIgnoreCase)) return "Light Ship Weight";
                return n;
            }

            WeightOverviewRow ItemRow(LoadCaseItem x)
            {
                bool cons = IsConsumable(x);
                double wt = MassTonne(x);
                // Volumes at or below 1e-9 count as absent, which also keeps SG from dividing by
                // zero.
                double vol = x.TotalVolume ?? 0;
                // Fixed items get null LoadPercent, SG and FSM, so those cells stay blank. For a
                // consumable with Quantity 0.85, 8.5 t and 10 m³, LoadPercent is 85 and SG is
                // 0.85.
                return new WeightOverviewRow
                {
                    Name = DisplayName(x.CustomItemName),
                    LoadPercent = cons ? (x.Quantity ?? 0) * 100.0 : (double?)null,
                    SG = (cons && vol > 1e-9) ? wt / vol : (double?)null,
                    WeightMT = wt,
                    VolumeM3 = vol > 1e-9 ? vol : (double?)null,
                    LCG = x.LongitudinalArm ?? 0,
                    TCG = x.TransversalArm ?? 0,
                    VCG = x.VerticalArm ?? 0,
                    FSM = cons ? (x.TotalFSMTonne ?? 0) : (double?)null
                };
            }

            WeightOverviewRow Subtotal(string name, List<LoadCaseItem> group, bool showFsm)
            {
                double wt = 0, fsm = 0, vol = 0, lxw = 0, txw = 0, vxw = 0;
                foreach (var x in group)
                {
                    double m = MassTonne(x);
                    wt += m;
                    fsm += x.TotalFSMTonne ?? 0;
                    vol += x.TotalVolume ?? 0;
                    // weight-weighted arm sums
                    lxw += m * (x.LongitudinalArm ?? 0);
                    txw += m * (x.TransversalArm ?? 0);
                    vxw += m * (x.VerticalArm ?? 0);
                }
                // Zero total weight gives null CGs instead of a division by zero. For example, 10
                // t at LCG 5 plus 30 t at LCG 15 gives LCG (50 + 450) / 40 = 12.5.
                bool hasW = wt > 1e-9;
                return new WeightOverviewRow
                {
                    Name = name, IsSubtotal = true,
                    WeightMT = wt,
                    VolumeM3 = vol > 1e-9 ? vol : (double?)null,
                    LCG = hasW ? lxw / wt : (double?)null,
                    TCG = hasW ? txw / wt : (double?)null,
                    VCG = hasW ? vxw / wt : (double?)null,
                    FSM = showFsm ? fsm : (double?)null
                };
            }

            var fixedItems = items.Where(x => !IsConsumable(x)).ToList();
            var consumableItems = items.Where(x => IsConsumable(x)).ToList();

            // Fixed Weight items
            rows.Add(new WeightOverviewRow { Name = "Fixed Weight items", IsSection = true });
            foreach (var x in fixedItems) rows.Add(ItemRow(x));
            // FSM is hidden here but still summed, because the final adjustment uses the FSM of
            // every item.
            rows.Add(Subtotal("Total Fixed Weight", fixedItems, showFsm: false));
            rows.Add(new WeightOverviewRow { IsSpacer = true });

            // Consumable items
            rows.Add(new WeightOverviewRow { Name = "Consumable items", IsSection = true });
            foreach (var x in consumableItems) rows.Add(ItemRow(x));
            rows.Add(Subtotal("Total Consumable items", consumableItems, showFsm: true));
            rows.Add(new WeightOverviewRow { IsSpacer = true });

            // Total Weight (fixed + consumable)
            var total = Subtotal("Total Weight", items, showFsm: false);
            // The total is built from all items, so its weight equals the fixed and consumable
            // subtotals added together.
            rows.Add(total);

            // Free Surface Adjustment VCG = sum of FSM over all items / total weight.
            double sumW = items.Sum(x => MassTonne(x));
            double sumFsm = items.Sum(x => x.TotalFSMTonne ?? 0);
            // For example, a summed FSM of 40 over 400 t of weight raises VCG by 0.1; zero weight
            // gives no adjustment.
            double fsaVcg = sumW > 1e-9 ? sumFsm / sumW : 0;
            // This row carries only VCG. The next row adds it to the total's VCG, and a null total
            // VCG is read as 0.
            rows.Add(new WeightOverviewRow { Name = "Free Surface Adjustment", VCG = fsaVcg });

            // Adjusted CG = Total weight + FSA, same weight/LCG/TCG, VCG + FSA.
            rows.Add(new WeightOverviewRow
            {
                Name = "Total Weight Adjusted Centre of Gravity", IsSubtotal = true,
                WeightMT = total.WeightMT, LCG = total.LCG, TCG = total.TCG,
                VCG = (total.VCG ?? 0) + fsaVcg
            });

            return rows;
        }
    }
}
