using System;
using System.Globalization;
using System.Linq;
using BrareLin.Logic.Handlers;
using TorriTra;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.UI;

namespace BrareLin.Logic.Weight
{
    /// <summary>
    /// Weight-item markers: the label wording, the text-dot drawing path, and the create-item
    /// workflow.
    /// </summary>
    internal static class csWeightPointDot
    {
        /// <summary>Labels switch from Kg to metric tons at this magnitude (below = kilograms).</summary>
        public const double KilogramLabelLimitKg = 1000.0;

        /// <summary>
        /// The weight-figure wording of a marker label. Uses the signed value — a deduction (negative
        /// weight) keeps its sign.
        /// </summary>
        public static string FormatWeightLabel(double weightKg)
        {
            // Values below the limit read as kilograms with one decimal; larger magnitudes read as tonnes
            // with one decimal (35500 kg → 35.5T).
            if (Math.Abs(weightKg) < KilogramLabelLimitKg)
                return weightKg.ToString("F1", CultureInfo.InvariantCulture) + "kg";
            // The limit is 1000, so values from 1000 kg upward are shown in tonnes: 1000 kg → "1.0T" and
            // 35500 kg → "35.5T", while 999.96 kg → "1000.0kg".
            return (weightKg / 1000.0).ToString("F1", CultureInfo.InvariantCulture) + "T";
        }

        /// <summary>
        /// Draws the marker via AddTextDot, showing "name\nweight" including the margin.
        /// </summary>
        public static Guid Draw(string category, string item, double weight, double margin,
            double lcg, double tcg, double vcg, int yachtId, int? weightInfoId)
        {
            // The margin share: for example, 2000 kg with a 10 %
            // margin gives 200, and the label shows 2200 kg as "2.2T".
            double marginWeight = weight * (margin / 100);
            string weightString = FormatWeightLabel(weight + marginWeight);
            string itemName = item ?? category;

            // Record coordinates are in metres and are multiplied by 1000 here, which places the
            // dot correctly only when the model unit is millimetres.
            Point3d location = new Point3d(lcg * 1000, tcg * 1000, vcg * 1000);

            ObjectAttributes attrs = new ObjectAttributes();
            attrs.SetUserString("WeightPoint", "1");
            attrs.SetUserString("YachtID", yachtId.ToString());
            attrs.SetUserString("Category", category ?? "");
            if (weightInfoId.HasValue)
            {
                attrs.SetUserString("PointMode", "Item");
                attrs.SetUserString("WeightInfoID", weightInfoId.Value.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                attrs.SetUserString("PointMode", "Category");
            }

            // Raw LCG/TCG/VCG as placed.
            attrs.SetUserString("OrigLCG", lcg.ToString("R", CultureInfo.InvariantCulture));
            attrs.SetUserString("OrigTCG", tcg.ToString("R", CultureInfo.InvariantCulture));
            attrs.SetUserString("OrigVCG", vcg.ToString("R", CultureInfo.InvariantCulture));

            Guid newMarkerId = RhinoDoc.ActiveDoc.Objects.AddTextDot(itemName + "\n" + weightString, location, attrs);

            // The layer is assigned after the dot is added. A failure there is only logged, and
            // the marker stays on whatever layer it was added to.
            RhinoObject markerObj = new ObjRef(newMarkerId).Object();
            try
            {
                csLayerHandler.DefineLayer(category, item, markerObj, RhinoDoc.ActiveDoc);
            }
            catch (Exception exDot)
            {
                csLogger.log("Weight point layer assignment failed for \"" + (item ?? category) + "\": " + exDot.Message);
            }

            return newMarkerId;
        }

        /// <summary>
        /// Asks for a new weight item in a dialog, stores it in the database and draws its marker.
        /// </summary>
        /// <returns>The committed row's id, or null when cancelled/refused.</returns>
        public static int? CreateInteractive(int yachtId, bool announceSuccess = true)
        {
            // A yacht id of -1 means no project has been chosen.
            if (yachtId == -1)
            {
                csLogger.msgBox("Please select a project first.");
                return null;
            }
            if (TorriTra.Objects.csSampleProject.IsSampleYacht(yachtId))
            {
                csLogger.msgBox("The Sample Project is read-only; weight items cannot be added to it.");
                return null;
            }
            if (csDbConfig.DatabaseDisabled)
            {
                csLogger.msgBox("Database access is disabled; weight items cannot be created.");
                return null;
            }

            BrareLin.View.EtoDialogs.CreateWeightItemDialog dialog =
                new BrareLin.View.EtoDialogs.CreateWeightItemDialog(csAppConfig.projectName);
            if (!dialog.ShowModal(RhinoEtoApp.MainWindow))
                return null;

            int newId;
            try
            {
                // The database insert is committed before anything is drawn. If drawing is skipped
                // because there is no document, the row still exists.
                newId = TorriTra.DataAccessLayer.repoWeightInfo.InsertWeightItem(yachtId,
                    dialog.SelectedCategoryName, dialog.SelectedCategoryId, dialog.SelectedSubCategoryId,
                    dialog.ItemName, dialog.WeightKg, dialog.MarginPercent,
                    dialog.Lcg, dialog.Tcg, dialog.Vcg, null, null);
            }
            catch (Exception ex)
            {
                csLogger.log("Create Weight Item failed: " + ex.ToString());
                csLogger.msgBox("Creating the weight item failed:\n" + ex.Message);
                return null;
            }

            // An id of zero or below is treated as a refused insert, even when no exception was
            // thrown.
            if (newId <= 0)
            {
                csLogger.msgBox("The weight item could not be created.");
                return null;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                Draw(dialog.SelectedCategoryName, dialog.ItemName, dialog.WeightKg, dialog.MarginPercent,
                    dialog.Lcg, dialog.Tcg, dialog.Vcg, yachtId, newId);
                doc.Views.Redraw();
            }

            if (announceSuccess)
                csLogger.msgBox(string.Format("Weight item \"{0}\" created (#{1}).", dialog.ItemName, newId));

            return newId;
        }
    }
}
