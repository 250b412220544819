/*
 * Turns damage-stability run results into a PDF booklet. BuildBooklet renders each result's GZ
 * curve to a temporary PNG with OxyPlot. It captures profile and plan views of the compartment
 * scene, once unflooded and once per damaged case with its flooded rooms. It then packs each
 * result, with the report inputs from BuildReportInputs, into a condition.
 * StabilityBookletPdf.Build writes the document and calls back to append the arrangement figure,
 * the tank and compartment table, the damage matrix and the per-case provenance, in that order.
 * All temporary images go into one list and are deleted after the build, whether it succeeds or
 * throws.
 */
using BrareLin.Properties;
using TorriTra;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using NhsSection = MigraDocCore.DocumentObjectModel.Section;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using LineAnnotation = OxyPlot.Annotations.LineAnnotation;
using LineAnnotationType = OxyPlot.Annotations.LineAnnotationType;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Damage-mode extension of <see cref="csReportPdf"/>, kept in its own file.
    /// </summary>
    internal static class DamageReportBuilder
    {
        // ------------------------------------------------------------------
        // GZReportInputs for one damaged case.
        // ------------------------------------------------------------------
        private static string Fmt(double v, string f = "0.###")
        {
            // The invariant culture keeps the decimal point a dot on any machine locale; e.g.
            // 12.3456 prints as 12.346 with the default "0.###" and as 12.3 with "0.#".
            return v.ToString(f, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flattens one run into the generic GZ report inputs: a text block of loading summary,
        /// flooded rooms, downflooding angle and assumptions, plus the heel sweep and mass
        /// properties. A null run gives null.
        /// </summary>
        public static GZReportInputs BuildReportInputs(DamageRunResult res)
        {
            if (res == null) return null;

            var lines = new List<string>();

            // Loading summary, followed by the flooded rooms of this case.
            if (res.Particulars != null)
                lines.AddRange(res.Particulars.ToLines());

            // The damage-case heading and the flooded-room lines appear only when at least one
            // room is flooded; each tuple is a name and a permeability, e.g. ("Engine room", 85)
            // gives "Flooded - Engine room: fully flooded, perm. 85 %".
            if (res.FloodedRooms.Count > 0)
            {
                lines.Add("Damage case: " + res.DamageCaseName);
                foreach (var fr in res.FloodedRooms)
                    lines.Add("Flooded - " + fr.Item1 + ": fully flooded, perm. " +
                              Fmt(fr.Item2, "0.#") + " %");
            }
            // NaN marks a missing downflooding angle, and then no line is written.
            if (!double.IsNaN(res.FirstDownfloodingAngleDeg))
                lines.Add("First downflooding angle deg: " +
                          Fmt(res.FirstDownfloodingAngleDeg, "0.#"));
            if (res.Assumptions != null)
                lines.AddRange(res.Assumptions.ToLines());

            // Without particulars the displacement falls back to 0 and the density to 1025. The
            // heel range is read from the sampled angles on the assumption of an even step: angles
            // 0, 5, ..., 60 give HeelFrom 0, HeelTo 60 and HeelStep 5. A single angle gives step
            // 0, and an empty list gives zeros throughout.
            var p = res.Particulars;
            return new GZReportInputs
            {
                Displacement      = p != null ? p.DisplacementTonne : 0.0,
                KG                = res.KgM,
                LCG               = res.LcgM,
                Density           = p != null ? p.Density : 1025.0,
                HeelFrom          = res.Angles.Count > 0 ? res.Angles[0] : 0.0,
                HeelTo            = res.Angles.Count > 0 ? res.Angles[res.Angles.Count - 1] : 0.0,
                HeelStep          = res.Angles.Count > 1 ? res.Angles[1] - res.Angles[0] : 0.0,
                DirectionSign     = res.SweptDirectionSign,
                TrimSetup         = "Free to trim (damaged equilibrium)",
                TrimMode          = GZTrimMode.FreeToTrim,
                HydrostaticLines  = lines,
                LoadCaseName      = res.Title,
                WeightOverview    = null,
            };
        }

        // ------------------------------------------------------------------
        // Booklet: one document, one section per condition, in table order.
        // The GZ curve is drawn to PNG with OxyPlot.
        // ------------------------------------------------------------------
        public static void BuildBooklet(string pdfPath, List<DamageRunResult> results,
                                        List<TorriTra.Compartment> rooms,
                                        List<TorriTra.DamageCase> cases)
        {
            // A blank path fails before any image is rendered or any temporary file is created.
            if (string.IsNullOrWhiteSpace(pdfPath)) throw new ArgumentNullException("pdfPath");
            results = results ?? new List<DamageRunResult>();
            // Collects every temporary PNG made below. The finally block deletes them only after
            // StabilityBookletPdf.Build has returned, so the images stay on disk while the
            // document embeds them.
            var toDelete = new List<string>();
            try
            {
                // Compartment arrangement figure: every compartment plus the
                // rooms that some damage case floods. Skipped for rooms
                // nothing references.
                var drawnIds = new HashSet<int>((cases ?? new List<TorriTra.DamageCase>())
                                    .Where(c => c != null && !c.IsIntact)
                                    .SelectMany(c => c.FloodedRoomIds ?? new List<int>()));
                // The scene holds every compartment plus any other room that a non-intact case
                // floods; rooms that are neither are left out of all figures. Null entries in
                // either list are skipped.
                var scene = csDamageViewCapture.BuildScene((rooms ?? new List<TorriTra.Compartment>())
                                .Where(r => r != null && (csRoomTypes.IsCompartment(r) || drawnIds.Contains(r.ID)))
                                .ToList());
                string arrProfile = null, arrPlan = null;
                // With no scene, no arrangement or case views are made and those paths stay null,
                // which BuildArrangementSection treats as nothing to draw.
                if (scene != null)
                {
                    // A null flood set captures the undamaged arrangement. Either output path may
                    // come back null, and only non-null paths are queued for deletion.
                    csDamageViewCapture.CapturePair(scene, null, out arrProfile, out arrPlan);
                    if (arrProfile != null) toDelete.Add(arrProfile);
                    if (arrPlan != null) toDelete.Add(arrPlan);
                }

                var conditions = new List<StabilityConditionResult>();
                // One condition is made per result, in list order. The GZ image path is null when
                // the curve has fewer than two points or rendering failed.
                foreach (var r in results)
                {
                    string png = RenderGzPng(r);
                    if (png != null) toDelete.Add(png);

                    // A damaged case also gets the opened model: profile and
                    // plan views with that case's compartments filled red.
                    string profileNew = null, planNew = null;
                    // Intact results, and damaged results that flood nothing, get no views and
                    // leave both image paths null.
                    if (scene != null && !r.IsIntact && r.FloodedRoomIds.Count > 0)
                    {
                        csDamageViewCapture.CapturePair(scene, r.FloodedRoomIds, out profileNew, out planNew);
                        if (profileNew != null) toDelete.Add(profileNew);
                        if (planNew != null) toDelete.Add(planNew);
                    }

                    conditions.Add(new StabilityConditionResult
                    {
                        Name               = r.Title,
                        Inputs             = BuildReportInputs(r),
                        Angles             = r.Angles,
                        Gz                 = r.Gz,
                        Criteria           = r.Criteria,
                        InitialGMt         = r.InitialGMt,
                        GzImagePath        = png,
                        ProfileImagePath   = profileNew,
                        PlanImagePath      = planNew,
                        FloodedRooms       = r.FloodedRooms,
                        KeyPointFreeboards = r.KeyPointFreeboards,
                        EquilibriumHeelDeg = r.EquilibriumHeelDeg,
                        FirstDownfloodingAngleDeg = r.FirstDownfloodingAngleDeg,
                    });
                }

                // Project name: same precedence as the rest of the application.
                string projectName = !string.IsNullOrWhiteSpace(csAppConfig.projectName)
                    ? csAppConfig.projectName
                    : Settings.Default.ProjectName;

                // The callback runs inside Build and appends the closing sections in this order.
                // Rooms and cases are passed through unfiltered, so these tables cover every room
                // and not only those in the scene.
                StabilityBookletPdf.Build(
                    pdfPath,
                    Settings.Default.CompanyName,
                    Settings.Default.CompanyLogoPath,
                    projectName,
                    conditions,
                    "Damage Stability Booklet",
                    doc =>
                    {
                        BuildArrangementSection(doc, arrProfile, arrPlan);
                        BuildRoomDefinitionSection(doc, rooms);
                        BuildDamageDefinitionSection(doc, rooms, cases);
                    });
            }
            finally
            {
                // Each deletion is tried on its own and its failures are swallowed. A locked or
                // missing file therefore neither stops the other deletions nor replaces an
                // exception thrown by the build.
                foreach (var f in toDelete)
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
        }

        /// <summary>
        /// Draws heel against GZ, with a zero line and optional equilibrium and downflooding
        /// markers, to a 900×500 PNG in the temp folder and returns its path. It returns null when
        /// the data is too short or the export throws.
        /// </summary>
        private static string RenderGzPng(DamageRunResult res)
        {
            if (res?.Angles == null || res.Gz == null || res.Angles.Count < 2) return null;
            try
            {
                var model = new PlotModel
                {
                    Title = res.Title,
                    TitleFontSize = 12,
                    PlotAreaBorderColor = OxyColors.Gray,
                };
                model.Axes.Add(new LinearAxis
                {
                    Position = AxisPosition.Bottom, Title = "Heel (deg)",
                    MajorGridlineStyle = LineStyle.Dot, MinorGridlineStyle = LineStyle.None,
                });
                model.Axes.Add(new LinearAxis
                {
                    Position = AxisPosition.Left, Title = "GZ (m)",
                    MajorGridlineStyle = LineStyle.Dot, MinorGridlineStyle = LineStyle.None,
                });

                var s = new LineSeries
                {
                    Title = res.IsIntact ? "GZ (intact)" : "GZ (damaged)",
                    StrokeThickness = 2.0,
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 3,
                };
                // Points are paired by index up to the shorter list, so surplus angles or GZ
                // values are dropped instead of throwing.
                for (int i = 0; i < res.Angles.Count && i < res.Gz.Count; i++)
                    s.Points.Add(new DataPoint(res.Angles[i], res.Gz[i]));
                model.Series.Add(s);

                // Zero line
                model.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal, Y = 0,
                    Color = OxyColors.Black, LineStyle = LineStyle.Solid, StrokeThickness = 1,
                });
                // Equilibrium marker
                if (Math.Abs(res.EquilibriumHeelDeg) > 1e-6)
                    model.Annotations.Add(new LineAnnotation
                    {
                        Type = LineAnnotationType.Vertical, X = Math.Abs(res.EquilibriumHeelDeg),
                        Color = OxyColors.Firebrick, LineStyle = LineStyle.Dash, Text = "equilibrium",
                        TextColor = OxyColors.Firebrick,
                    });
                // The downflooding line uses the angle as given. The equilibrium line above is
                // drawn at the absolute heel and is omitted when that heel is within 1e-6 of zero.
                if (!double.IsNaN(res.FirstDownfloodingAngleDeg))
                    model.Annotations.Add(new LineAnnotation
                    {
                        Type = LineAnnotationType.Vertical, X = res.FirstDownfloodingAngleDeg,
                        Color = OxyColors.DarkOrange, LineStyle = LineStyle.Dash, Text = "downflooding",
                        TextColor = OxyColors.DarkOrange,
                    });

                // A GUID in the name keeps files from repeated runs apart; the caller owns the
                // file and must delete it.
                string path = Path.Combine(Path.GetTempPath(), "nhs_dmg_" + Guid.NewGuid().ToString("N") + ".png");
                var exporter = new OxyPlot.WindowsForms.PngExporter { Width = 900, Height = 500 };
                exporter.ExportToFile(model, path);
                return path;
            }
            catch (Exception ex)
            {
                // The failure is logged and null is returned, so one bad plot leaves its condition
                // without a GZ figure instead of stopping the booklet.
                csLogger.log("[Damage] GZ image could not be rendered: " + ex.Message);
                return null;
            }
        }

        // ==================================================================
        // Figure: the two views of the modelled arrangement (profile, plan).
        // ==================================================================
        private static void BuildArrangementSection(Document doc, string profilePng, string planPng)
        {
            // The section is skipped only when both views are missing; with one view present,
            // ArrangementFigure receives the other as null or blank.
            if (string.IsNullOrWhiteSpace(profilePng) && string.IsNullOrWhiteSpace(planPng))
                return;
            var sec = StabilityBookletPdf.NewSection(doc);
            sec.AddParagraph("Compartment Arrangement").Style = "Heading1";
            StabilityBookletPdf.ArrangementFigure(sec, profilePng, planPng, "15.5cm");
            var cap = sec.AddParagraph(
                "Subdivision as modelled. Individual damage cases are shown in the same " +
                "two views at the start of each condition, with the compartments open to " +
                "the sea filled red.");
            cap.Format.Font.Size   = 8;
            cap.Format.Font.Italic = true;
        }

        // ==================================================================
        // Section: tank and compartment definition — the subdivision as
        // modelled, one row per compartment, starting a landscape section.
        // ==================================================================
        private static void BuildRoomDefinitionSection(Document doc, List<TorriTra.Compartment> rooms)
        {
            // The heading is written even when there are no rooms, followed by a one-line notice.
            // Only a filled table switches the section to landscape.
            var sec = StabilityBookletPdf.NewSection(doc);
            sec.AddParagraph("Tank and Compartment Definition").Style = "Heading1";
            if (rooms == null || rooms.Count == 0)
            {
                sec.AddParagraph("No tanks or compartments are defined for this project.");
                return;
            }
            sec.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Landscape;

            var grey = new Color(225, 225, 225);
            var table = sec.AddTable();
            table.Borders.Width = 0.4;
            table.Borders.Color = new Color(160, 160, 160);
            table.Format.Font.Size = 7;
            string[] headers =
            {
                "Name", "Type", "Intact\nPerm. %", "Damaged\nPerm. %", "Specific\ngravity",
                "Fluid\ntype", "Aft\nm", "Fore\nm", "Port\nm", "Stbd.\nm", "Top\nm",
                "Bott.\nm", "Volume\nm³"
            };
            // There are thirteen widths, one per header, so column, header and row-cell indices
            // stay aligned. Adding a column means extending the headers, the widths and the row
            // cells together.
            string[] widths = { "4.2cm", "1.8cm", "1.4cm", "1.5cm", "1.4cm", "1.6cm",
                                "1.3cm", "1.3cm", "1.3cm", "1.3cm", "1.3cm", "1.3cm", "1.5cm" };
            foreach (var w in widths) table.AddColumn(w);
            var h = table.AddRow();
            h.Shading.Color = grey;
            h.Format.Font.Bold = true;
            // HeadingFormat repeats this row at the top of each page the table runs onto.
            h.HeadingFormat = true;
            for (int i = 0; i < headers.Length; i++)
            {
                h.Cells[i].AddParagraph(headers[i]);
                h.Cells[i].Format.Alignment = i == 0
                    ? MigraDocCore.DocumentObjectModel.ParagraphAlignment.Left
                    : MigraDocCore.DocumentObjectModel.ParagraphAlignment.Center;
            }

            // Tanks before compartments, each alphabetically.
            foreach (var c in rooms.OrderBy(x => csRoomTypes.IsCompartment(x) ? 1 : 0)
                                   .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The sort key puts non-compartments first, then orders by name ignoring case; the
                // damage matrix uses the same order, so rows line up between the two tables.
                bool comp = csRoomTypes.IsCompartment(c);
                var row = table.AddRow();
                // k walks the thirteen cells left to right in header order.
                int k = 0;
                row.Cells[k++].AddParagraph(c.Name ?? "");
                row.Cells[k++].AddParagraph(csRoomTypes.Display(c));
                row.Cells[k++].AddParagraph(Fmt(c.IntactPermability, "0.#"));
                row.Cells[k++].AddParagraph(Fmt(c.DamagedPermability, "0.#"));
                // SG and fluid mean nothing for a compartment (it holds sea).
                row.Cells[k++].AddParagraph(comp ? "" : Fmt(c.SpecificGravity, "0.###"));
                row.Cells[k++].AddParagraph(comp ? "" : (c.FluidType ?? ""));
                // Stored extents are scaled by 0.001 for the metre columns; e.g. an aft value of
                // 12500 prints as 12.5.
                row.Cells[k++].AddParagraph(Fmt(c.Aft  * 0.001, "0.###"));
                row.Cells[k++].AddParagraph(Fmt(c.Fore * 0.001, "0.###"));
                row.Cells[k++].AddParagraph(Fmt(c.Port * 0.001, "0.###"));
                row.Cells[k++].AddParagraph(Fmt(c.Starboard * 0.001, "0.###"));
                row.Cells[k++].AddParagraph(Fmt(c.Top  * 0.001, "0.###"));
                row.Cells[k++].AddParagraph(Fmt(c.Bottom * 0.001, "0.###"));
                row.Cells[k++].AddParagraph(Fmt(c.Volume, "0.00"));
                for (int i = 1; i < headers.Length; i++)
                    row.Cells[i].Format.Alignment = MigraDocCore.DocumentObjectModel.ParagraphAlignment.Right;
                // Compartment rows get a brown-red text colour that sets them apart from the other
                // rooms.
                if (comp)
                    row.Format.Font.Color = new Color(150, 60, 30);
            }
        }

        // ==================================================================
        // Section: damage definition — which rooms each damage case floods,
        // and the assumptions behind each case.
        // ==================================================================
        private static void BuildDamageDefinitionSection(Document doc, List<TorriTra.Compartment> rooms, List<TorriTra.DamageCase> cases)
        {
            // Builds a room-by-case matrix over the non-intact cases, then appends the provenance
            // for those same cases.
            var sec = StabilityBookletPdf.NewSection(doc);
            sec.AddParagraph("Damage Definition").Style = "Heading1";
            var activeCases = (cases ?? new List<TorriTra.DamageCase>()).Where(c => !c.IsIntact).ToList();
            // Without rooms, or without any non-intact case, only the heading and a notice are
            // written and no provenance follows.
            if (rooms == null || rooms.Count == 0 || activeCases.Count == 0)
            {
                sec.AddParagraph("No damage cases are defined for this project.");
                return;
            }

            // Legend: the matrix cells alone do not say what "1" means.
            var note = sec.AddParagraph(
                "1 marks a room that is open to the sea in that damage case. " +
                "The Intact column is the undamaged reference condition.");
            note.Format.Font.Size   = 8;
            note.Format.Font.Italic = true;
            note.Format.SpaceAfter  = "6pt";

            // More than five case columns switch the page to landscape. The table is 6 cm plus 1.6
            // cm plus 1.6 cm per case, so six cases make 17.2 cm.
            if (activeCases.Count > 5) sec.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Landscape;
            var grey = new Color(225, 225, 225);
            var table = sec.AddTable();
            table.Borders.Width = 0.4;
            table.Borders.Color = new Color(160, 160, 160);
            table.Format.Font.Size = 8;
            table.AddColumn("6cm");
            table.AddColumn("1.6cm");
            foreach (var c in activeCases) table.AddColumn("1.6cm");
            var h = table.AddRow();
            h.Shading.Color = grey;
            h.Format.Font.Bold = true;
            h.HeadingFormat = true;
            h.Cells[0].AddParagraph("Room");
            h.Cells[1].AddParagraph("Intact");
            for (int i = 0; i < activeCases.Count; i++)
                h.Cells[i + 2].AddParagraph(activeCases[i].Name ?? ("Case " + (i + 1)));
            for (int i = 1; i < h.Cells.Count; i++)
                h.Cells[i].Format.Alignment = MigraDocCore.DocumentObjectModel.ParagraphAlignment.Center;

            foreach (var r in rooms.OrderBy(x => csRoomTypes.IsCompartment(x) ? 1 : 0)
                                   .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var row = table.AddRow();
                row.Cells[0].AddParagraph(r.Name ?? "");
                // The intact reference column is always 0, because nothing is open to the sea
                // without damage.
                row.Cells[1].AddParagraph("0");
                for (int i = 0; i < activeCases.Count; i++)
                {
                    // Floods decides membership per room ID, and a flooded cell is printed as a
                    // bold 1.
                    bool hit = activeCases[i].Floods(r.ID);
                    var p = row.Cells[i + 2].AddParagraph(hit ? "1" : "0");
                    if (hit) p.Format.Font.Bold = true;
                }
                for (int i = 1; i < row.Cells.Count; i++)
                    row.Cells[i].Format.Alignment = MigraDocCore.DocumentObjectModel.ParagraphAlignment.Center;
                if (csRoomTypes.IsCompartment(r))
                    row.Format.Font.Color = new Color(150, 60, 30);
            }
            // Provenance receives only the non-intact cases, matching the matrix columns.
            BuildCaseProvenance(sec, rooms, activeCases);
        }

        /// <summary>
        /// States, per case, when it was calculated and under which assumptions,
        /// and flags any case whose compartment data has changed since — the
        /// figures printed below were computed before that.
        /// </summary>
        private static void BuildCaseProvenance(NhsSection sec,
                                                List<TorriTra.Compartment> rooms,
                                                List<TorriTra.DamageCase> cases)
        {
            // Without cases nothing is written, not even the heading.
            if (cases == null || cases.Count == 0) return;
            sec.AddParagraph("Rule set and assumptions per case").Style = "Heading2";
            foreach (var c in cases)
            {
                var p = sec.AddParagraph();
                p.Format.Font.Size   = 8;
                p.Format.SpaceAfter  = "4pt";
                p.AddFormattedText(c.Name ?? "", TextFormat.Bold);
                // A case that has never run is marked as not calculated and skips the stamp
                // comparison.
                if (!c.LastRunAt.HasValue)
                {
                    p.AddText(" — not calculated.");
                    continue;
                }
                // The run time is printed in a fixed year-month-day, 24-hour pattern with the
                // invariant culture, followed by the stored assumption text.
                p.AddText(" — calculated " + c.LastRunAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                          + ". " + c.LastRunAssumptions);

                // The stamp was taken when this case ran. If the compartment
                // data has changed since, these figures predate it — the
                // booklet records for each case whether they do, so a stale
                // set cannot be mistaken for a current one.
                var changed = DamageCaseStamp.Changes(c.LastRunStamp,
                                  DamageCaseStamp.For(c, rooms), rooms);
                // DamageCaseStamp.For recomputes the stamp from the current case and rooms, and
                // Changes lists how it differs from the stamp saved at the run. An empty list
                // means the printed result still matches the data.
                if (changed.Count > 0)
                {
                    // The warning follows the case paragraph in red and names each change,
                    // separated by semicolons.
                    var sp = sec.AddParagraph(
                        "Compartments changed after this case was calculated: "
                        + string.Join("; ", changed)
                        + ". The result printed here predates those changes.");
                    sp.Format.Font.Size  = 8;
                    sp.Format.Font.Color = new Color(180, 40, 40);
                    sp.Format.SpaceAfter = "6pt";
                }
            }
        }
    }
}
