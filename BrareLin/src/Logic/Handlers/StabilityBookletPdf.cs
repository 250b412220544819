/*
 * Builds a stability booklet as a PDF with MigraDoc. It adds, in this order, a cover page, a
 * contents page, optional caller front matter, an optional ISO 12217-1 downflooding checklist, and
 * one results section per loading condition, then renders and saves the whole document in one
 * pass. The multi-condition Build does the assembly; the single-condition overload only wraps its
 * arguments into one StabilityConditionResult. Each part gets its own section from NewSection,
 * which sets A4 portrait margins and a page-number footer. Contents entries link to cond_N
 * bookmarks that the condition sections place on their headings, so both must number conditions
 * from 1 in list order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Multi-page stability booklet: cover page, table of contents and one results section per loading condition.
    /// Each condition mirrors the sample report: compartments damaged, weight overview, hydrostatic particulars,
    /// key points, GZ curve data with plot, and the criteria table.
    /// </summary>
    public static class StabilityBookletPdf
    {
        /// <summary>
        /// Formats with the invariant culture so decimals always use a point. The default pattern
        /// keeps up to three decimals and drops trailing zeros: 1.23456 gives "1.235" and 2.0 gives
        /// "2".
        /// </summary>
        static string Fmt(double v, string f = "0.###") => v.ToString(f, CultureInfo.InvariantCulture);

        // =====================================================================
        // Public builders
        // =====================================================================
        /// <summary>Single-condition booklet.</summary>
        public static void Build(string pdfPath, string companyName, string logoPath, string projectName,
            GZReportInputs? inputs, List<double> anglesDeg, List<double> gz_m,
            List<CriterionResult>? criteria, double initialGMt, string? gzCurveImagePath)
        {
            // The condition name falls back to "Loading Condition" when inputs is null or has a
            // blank LoadCaseName; the other fields pass through as given, including null lists,
            // which the section builders handle.
            var cond = new StabilityConditionResult
            {
                Name = inputs != null && !string.IsNullOrWhiteSpace(inputs.LoadCaseName) ? inputs.LoadCaseName : "Loading Condition",
                Inputs = inputs,
                Angles = anglesDeg,
                Gz = gz_m,
                Criteria = criteria,
                InitialGMt = initialGMt,
                GzImagePath = gzCurveImagePath
            };
            // Delegates to the multi-condition overload with a one-item list, so the booklet gets
            // the default title and no front matter.
            Build(pdfPath, companyName, logoPath, projectName, new List<StabilityConditionResult> { cond });
        }

        /// <summary>Multi-condition booklet.</summary>
        public static void Build(string pdfPath, string companyName, string? logoPath, string projectName,
            List<StabilityConditionResult> conditions, string? title = null,
            Action<MigraDocCore.DocumentObjectModel.Document>? frontMatter = null)
        {
            // A null list is treated as empty, which yields a booklet with a cover, an empty
            // contents page and no condition sections.
            if (conditions == null) conditions = new List<StabilityConditionResult>();

            // Images reach the document through an image source, which is set once.
            if (ImageSource.ImageSourceImpl == null) ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
            // The image source must be in place before any ImageSource.FromFile call below, which
            // is why it is set before the cover is built.
            var doc = new MigraDocCore.DocumentObjectModel.Document();
            // A blank title falls back to the same default text that BuildCover prints, so
            // metadata and cover agree.
            doc.Info.Title = string.IsNullOrWhiteSpace(title) ? "Stability Booklet" : title!;
            doc.Info.Author = string.IsNullOrWhiteSpace(companyName) ? "Valvivel Stability" : companyName;
            // Styles must exist before sections are added, because the contents page and headings
            // refer to "Heading1" and "TOCEntry" by name.
            DefineStyles(doc);

            // The cover and contents always come first; the contents page only lists the condition
            // sections.
            BuildCover(doc, companyName, logoPath, projectName, title);
            BuildToc(doc, conditions);
            // The callback receives the document after the contents page, so anything it adds sits
            // between the contents and the condition sections and gets no contents entry.
            frontMatter?.Invoke(doc);
            // The checklist is controlled by a static setting read at build time, not by an
            // argument.
            if (NhsCriteriaSettings.EnableIso12217_1)
            {
                AppendIso611Checklist(doc);
            }

            // Condition sections are numbered from 1 in list order, matching the cond_N bookmarks
            // that BuildToc links to.
            for (int i = 0; i < conditions.Count; i++)
                BuildConditionSection(doc, i + 1, conditions[i]);

            // Unicode rendering lets text such as "°", "³" and "—" be embedded in the PDF.
            var renderer = new PdfDocumentRenderer(unicode: true) { Document = doc };
            renderer.RenderDocument();
            // RenderDocument must run before Save, because PdfDocument holds only what has been
            // rendered. Errors from rendering or saving, such as an unwritable path, propagate to
            // the caller.
            renderer.PdfDocument.Save(pdfPath);
        }

        /// <summary>
        /// Adds a separate page of manual checks; the software evaluates none of these items, and
        /// each one is printed only as a tickable line.
        /// </summary>
        private static void AppendIso611Checklist(MigraDocCore.DocumentObjectModel.Document doc)
        {
            var sec = NewSection(doc);
            sec.AddParagraph("ISO 12217-1 — 6.1.1 Downflooding Openings (checklist)").Style = "Heading1";
            sec.AddParagraph(
                    "The following requirements of ISO 12217-1:2013, 6.1.1 must be verified on the boat and its " +
                    "documentation. They are not evaluated by the software.")
                .Format.SpaceAfter = "8pt";

            // The items are fixed strings, printed in this order for every booklet.
            foreach (string item in new[]
            {
                "6.1.1.1 — All closing appliances (windows, portlights, hatches, deadlights, doors) comply with ISO 12216 for the design category and appliance location area.",
                "6.1.1.2 — No hatches or opening windows in the hull with the lowest part of the opening less than 0,2 m (cat. A/B/C) or 0,1 m (cat. D) above the loaded waterline (emergency escape hatches on cat. C boats: 0,1 m allowed).",
                "6.1.1.3 — Through-hull fittings below the loaded waterline have seacocks to ISO 9093-1/-2 plus a means of preventing inflow, except engine exhausts and integral drains extending at least 0,12/0,08/0,06/0,04 m (cat. A/B/C/D) above the fully loaded waterline.",
                "6.1.1.4 — Openings within the boat (outboard engine trunks, free-flooding bait tanks, …) are considered as possible downflooding openings.",
                "6.1.1.5 — Cat. A/B: openings without closing appliances only outside Area I (ISO 12216), only where essential for ventilation, and at least tightness degree 3.",
                "6.1.1.6 — Exemptions from 6.1.2/6.1.3 (small watertight or quick-draining recesses, protected drains, compliant non-opening appliances, topside appliances marked “KEEP SHUT WHEN UNDER WAY”, restricted-volume compartments, engine-well openings per Figure 2) are documented in the owner's manual and marked on board where required.",
                "Seacock operating instructions are included in the owner's manual (6.1.1.3, Note 1)."
            })
            {
                // The "[  ]" prefix gives the reader an empty box to tick by hand, and the left
                // indent sets the list off from the heading text.
                var p = sec.AddParagraph("[  ]  " + item);
                p.Format.SpaceAfter = "6pt";
                p.Format.LeftIndent = "0.4cm";
            }

            // The small italic note closes the checklist page.
            var note = sec.AddParagraph(
                "Reference: ISO 12217-1:2013, 6.1.1. This page is informational and does not replace the standard.");
            note.Format.Font.Size = 8;
            note.Format.Font.Italic = true;
            note.Format.SpaceBefore = "10pt";
        }

        // =====================================================================
        // Document setup
        // =====================================================================
        static void DefineStyles(MigraDocCore.DocumentObjectModel.Document doc)
        {
            // "Normal" is the base style, so its Arial 10 pt setting carries into every paragraph
            // and table that does not override it.
            var normal = doc.Styles["Normal"];
            normal.Font.Name = "Arial";
            normal.Font.Size = 10;

            var h1 = doc.Styles["Heading1"];
            h1.Font.Size = 15;
            h1.Font.Bold = true;
            h1.ParagraphFormat.SpaceBefore = "12pt";
            h1.ParagraphFormat.SpaceAfter = "8pt";

            // TOCEntry derives from Normal. Its right-aligned tab at 16 cm, with a dotted leader,
            // puts page numbers at the right edge: A4 is 21 cm wide, less 2.5 cm and 2.0 cm
            // margins, leaving 16.5 cm of text width.
            var toc = doc.Styles.AddStyle("TOCEntry", "Normal");
            toc.ParagraphFormat.AddTabStop("16cm", TabAlignment.Right, TabLeader.Dots);
            toc.ParagraphFormat.SpaceAfter = "4pt";
        }

        /// <summary>
        /// Every part of the booklet goes through this helper, so all pages share the same A4
        /// portrait layout and margins.
        /// </summary>
        internal static MigraDocCore.DocumentObjectModel.Section NewSection(MigraDocCore.DocumentObjectModel.Document doc)
        {
            var sec = doc.AddSection();
            sec.PageSetup.PageFormat = MigraDocCore.DocumentObjectModel.PageFormat.A4;
            sec.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Portrait;
            sec.PageSetup.LeftMargin = "2.5cm";
            sec.PageSetup.RightMargin = "2.0cm";
            sec.PageSetup.TopMargin = "2.0cm";
            sec.PageSetup.BottomMargin = "2.0cm";

            // The footer belongs to this section only, so every section needs its own; the page
            // field is filled in at render time with the running page number.
            var foot = sec.Footers.Primary.AddParagraph();
            foot.Format.Alignment = ParagraphAlignment.Center;
            foot.Format.Font.Size = 8;
            foot.AddText("Page ");
            foot.AddPageField();
            return sec;
        }

        /// <summary>
        /// Gives block titles inside a section a bold 12 pt look, sitting between Heading1 and body
        /// text.
        /// </summary>
        internal static void SubHeading(MigraDocCore.DocumentObjectModel.Section sec, string text)
        {
            var p = sec.AddParagraph(text);
            p.Format.Font.Bold = true;
            p.Format.Font.Size = 12;
            p.Format.SpaceBefore = "10pt";
            p.Format.SpaceAfter = "4pt";
        }

        /// <summary>
        /// Adds an empty paragraph whose space-after value creates the vertical gap; "6pt" is used
        /// when no size is given.
        /// </summary>
        internal static void Spacer(MigraDocCore.DocumentObjectModel.Section sec, string after = "6pt")
        {
            sec.AddParagraph().Format.SpaceAfter = after;
        }

        /// <summary>Renders the profile and top-down views of an arrangement, centred, with captions.</summary>
        internal static void ArrangementFigure(MigraDocCore.DocumentObjectModel.Section sec,
            string? profilePath, string? planPath, string width = "15.5cm")
        {
            // The profile view is always placed above the plan view, and either one is skipped on
            // its own if its file cannot be used.
            AddCaptionedImage(sec, profilePath, "PROFILE", width);
            AddCaptionedImage(sec, planPath, "PLAN", width);
        }

        private static void AddCaptionedImage(MigraDocCore.DocumentObjectModel.Section sec,
            string? path, string caption, string width)
        {
            // A blank or missing path adds nothing, not even the caption.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                // If loading or adding the image throws, the method returns before the caption, so
                // no caption is left without its picture.
                var img = sec.AddImage(ImageSource.FromFile(path));
                img.LockAspectRatio = true;
                img.Width = width;
                img.Left = ShapePosition.Center;
            }
            catch { return; }

            // The caption is centred and bold under the image, with 10 pt of space before whatever
            // follows.
            var cap = sec.AddParagraph(caption);
            cap.Format.Alignment = ParagraphAlignment.Center;
            cap.Format.Font.Size = 9;
            cap.Format.Font.Bold = true;
            cap.Format.SpaceAfter = "10pt";
        }

        // =====================================================================
        // Cover page
        // =====================================================================
        private static void BuildCover(MigraDocCore.DocumentObjectModel.Document doc, string companyName,
            string? logoPath, string projectName, string? bookletTitle = null)
        {
            // Builds the cover as its own section, with a fixed vertical layout of logo or company
            // name, project name, booklet title, subtitle, date and generator line.
            var sec = NewSection(doc);
            var red = new Color(206, 27, 45);

            // The empty paragraph pushes the cover content 3 cm down the page.
            sec.AddParagraph().Format.SpaceBefore = "3cm";
            // The logo is used only if the path is set, the file exists and the image loads; any
            // failure switches to the text fallback below.
            bool logoOk = !string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath);
            if (logoOk)
            {
                try
                {
                    var img = sec.AddImage(ImageSource.FromFile(logoPath!));
                    img.LockAspectRatio = true;
                    img.Width = "7cm";
                    img.Left = ShapePosition.Center;
                }
                catch { logoOk = false; }
            }
            if (!logoOk)
            {
                // The fallback prints the company name in red, or the placeholder "Company Logo"
                // when the name is blank.
                var nameP = sec.AddParagraph(string.IsNullOrWhiteSpace(companyName) ? "Company Logo" : companyName);
                nameP.Format.Alignment = ParagraphAlignment.Center;
                nameP.Format.Font.Size = 22;
                nameP.Format.Font.Bold = true;
                nameP.Format.Font.Color = red;
            }

            // A blank project name shows the placeholder "PROJECT NAME", in the same red bold
            // style as the company name.
            var projP = sec.AddParagraph(string.IsNullOrWhiteSpace(projectName) ? "PROJECT NAME" : projectName);
            projP.Format.Alignment = ParagraphAlignment.Center;
            projP.Format.Font.Size = 22;
            projP.Format.Font.Bold = true;
            projP.Format.Font.Color = red;
            projP.Format.SpaceBefore = "5cm";

            var title = sec.AddParagraph(string.IsNullOrWhiteSpace(bookletTitle)
                ? "Stability Booklet" : bookletTitle!);
            title.Format.Alignment = ParagraphAlignment.Center;
            title.Format.Font.Size = 30;
            title.Format.Font.Bold = true;
            title.Format.SpaceBefore = "3cm";

            var sub = sec.AddParagraph("GZ Curve & Stability Criteria");
            sub.Format.Alignment = ParagraphAlignment.Center;
            sub.Format.Font.Size = 15;

            // The date is the local date at build time, written year-month-day, not a date taken
            // from the inputs.
            var dateP = sec.AddParagraph("Date: " + DateTime.Now.ToString("yyyy-MM-dd"));
            dateP.Format.Alignment = ParagraphAlignment.Center;
            dateP.Format.SpaceBefore = "1cm";

            var genP = sec.AddParagraph("Generated by Valvivel Stability");
            genP.Format.Alignment = ParagraphAlignment.Center;
            genP.Format.Font.Size = 8;
            genP.Format.Font.Color = new Color(120, 120, 120);
            genP.Format.SpaceBefore = "0.3cm";
        }

        // =====================================================================
        // Table of contents
        // =====================================================================
        private static void BuildToc(MigraDocCore.DocumentObjectModel.Document doc, List<StabilityConditionResult> conditions)
        {
            // Lists one linked entry per condition.
            var sec = NewSection(doc);
            sec.AddParagraph("Contents").Style = "Heading1";
            for (int i = 0; i < conditions.Count; i++)
            {
                // This name fallback matches the one in BuildConditionSection, so a contents entry
                // and its section heading read the same.
                string name = string.IsNullOrWhiteSpace(conditions[i].Name) ? $"Loading Condition {i + 1}" : conditions[i].Name;
                // The bookmark name "cond_" + (i + 1) must match what BuildConditionSection adds
                // for index i + 1, or both the link and the page number fail to resolve.
                AddTocEntry(sec, "cond_" + (i + 1), $"{i + 1}. {name}");
            }
        }

        private static void AddTocEntry(MigraDocCore.DocumentObjectModel.Section sec, string bookmark, string text)
        {
            var p = sec.AddParagraph();
            p.Style = "TOCEntry";
            // The hyperlink wraps both the text and the page number, so either one jumps to the
            // section in the PDF.
            var link = p.AddHyperlink(bookmark);
            link.AddText(text);
            link.AddTab();
            // The page reference is filled in when the document is rendered, after the target
            // section has been laid out.
            link.AddPageRefField(bookmark);
        }

        // =====================================================================
        // Per-condition section
        // =====================================================================
        private static void BuildConditionSection(MigraDocCore.DocumentObjectModel.Document doc, int index, StabilityConditionResult cond)
        {
            // Builds one condition on a new section. The flooded rooms, arrangement, weight
            // overview and key-point blocks appear only when their data is present; hydrostatics,
            // the GZ curve and criteria always appear, each handling missing data itself.
            var sec = NewSection(doc);
            string title = string.IsNullOrWhiteSpace(cond.Name) ? $"Loading Condition {index}" : cond.Name;
            var head = sec.AddParagraph($"{index}. {title}");
            head.Style = "Heading1";
            // This bookmark is the target of the matching contents entry.
            head.AddBookmark("cond_" + index);

            var inp = cond.Inputs;

            // Flooded compartments (damaged stability)
            if (cond.FloodedRooms != null && cond.FloodedRooms.Count > 0)
            {
                // Each tuple holds a compartment name and its permeability in percent.
                BuildDamagedRoomsBlock(sec, cond.FloodedRooms);
                Spacer(sec, "8pt");
            }

            // Arrangement drawing (profile + plan)
            if (!string.IsNullOrWhiteSpace(cond.ProfileImagePath) || !string.IsNullOrWhiteSpace(cond.PlanImagePath))
            {
                // The heading is printed when either image path is non-blank; ArrangementFigure
                // still skips files that do not exist, so the heading can stand alone.
                SubHeading(sec, "Damaged Compartments — Arrangement");
                ArrangementFigure(sec, cond.ProfileImagePath, cond.PlanImagePath);
                Spacer(sec, "8pt");
            }

            // Weight overview
            if (inp != null && inp.WeightOverview != null && inp.WeightOverview.Count > 0)
            {
                // Only a non-empty list from the inputs produces the table.
                BuildWeightOverviewTable(sec, inp.WeightOverview);
                Spacer(sec, "8pt");
            }

            // Hydrostatic particulars
            BuildHydroParticulars(sec, inp, cond.InitialGMt);
            // The hydrostatics block always prints; with null inputs it shows only its section
            // labels and the initial GMt row.
            Spacer(sec, "8pt");

            // Key points
            if (cond.KeyPointFreeboards != null && cond.KeyPointFreeboards.Count > 0)
            {
                // The first downflooding angle row is always added below the key points, even when
                // it is NaN.
                BuildKeyPointBlock(sec, cond.KeyPointFreeboards, cond.FirstDownfloodingAngleDeg);
                Spacer(sec, "8pt");
            }

            // GZ curve data + plot
            BuildGZCurveBlock(sec, cond.Angles, cond.Gz, cond.GzImagePath);
            // The GZ block is always printed and shows its own message when no curve is available.
            Spacer(sec, "8pt");

            // Stability criteria
            BuildCriteriaBlock(sec, cond.Criteria);
        }

        private static void BuildDamagedRoomsBlock(MigraDocCore.DocumentObjectModel.Section sec,
            List<Tuple<string, double>> rooms)
        {
            // Lists each flooded room with a fixed "Fully flooded" status; the rows follow the
            // order of the list.
            SubHeading(sec, "Compartments Damaged");
            var t = sec.AddTable();
            t.Borders.Width = 0.5;
            t.Format.Font.Size = 9;
            t.AddColumn("7cm");
            t.AddColumn("3.5cm");
            t.AddColumn("2.5cm");
            var hdr = t.AddRow();
            hdr.Shading.Color = new Color(225, 225, 225);
            hdr.Format.Font.Bold = true;
            hdr.Cells[0].AddParagraph("Compartment or Tank");
            hdr.Cells[1].AddParagraph("Status");
            hdr.Cells[2].AddParagraph("Perm. %");
            foreach (var r in rooms)
            {
                var row = t.AddRow();
                row.Cells[0].AddParagraph(r.Item1 ?? "");
                row.Cells[1].AddParagraph("Fully flooded");
                // The permeability is shown with at most one decimal, so 97.5 stays "97.5" and
                // 95.0 becomes "95".
                row.Cells[2].AddParagraph(Fmt(r.Item2, "0.#"));
                row.Cells[2].Format.Alignment = ParagraphAlignment.Right;
            }
            // The note states the calculation method for every damaged table and is printed after
            // the rows.
            var note = sec.AddParagraph("Lost buoyancy method: displacement and KG are unchanged; the flooded volume " +
                                        "(× permeability, less any intact tanks inside it) no longer provides buoyancy.");
            note.Format.Font.Size = 8;
            note.Format.Font.Italic = true;
            note.Format.SpaceBefore = "3pt";
        }

        private static void BuildKeyPointBlock(MigraDocCore.DocumentObjectModel.Section sec,
            List<Tuple<string, double>> points, double firstDownfloodingDeg)
        {
            // Tabulates the freeboard at each key point and ends with the first downflooding
            // angle.
            SubHeading(sec, "Key Points");
            var t = sec.AddTable();
            t.Borders.Width = 0.5;
            t.Format.Font.Size = 9;
            t.AddColumn("8cm");
            t.AddColumn("3cm");
            var hdr = t.AddRow();
            hdr.Shading.Color = new Color(225, 225, 225);
            hdr.Format.Font.Bold = true;
            hdr.Cells[0].AddParagraph("Key point");
            hdr.Cells[1].AddParagraph("Freeboard m");
            foreach (var p in points)
            {
                var row = t.AddRow();
                row.Cells[0].AddParagraph(p.Item1 ?? "");
                // NaN marks an unknown freeboard and prints as "-" without shading.
                row.Cells[1].AddParagraph(double.IsNaN(p.Item2) ? "-" : Fmt(p.Item2));
                row.Cells[1].Format.Alignment = ParagraphAlignment.Right;
                // A negative freeboard means the point is below the waterline, so its row is
                // shaded red.
                if (!double.IsNaN(p.Item2) && p.Item2 < 0)
                    row.Shading.Color = new Color(250, 214, 214);
            }
            var fd = t.AddRow();
            fd.Format.Font.Bold = true;
            fd.Cells[0].AddParagraph("First downflooding angle");
            // NaN means no downflooding angle was found in the range computed, printed as "none in
            // range"; otherwise one decimal and a degree sign, for example 38.24 gives "38.2°".
            fd.Cells[1].AddParagraph(double.IsNaN(firstDownfloodingDeg) ? "none in range" : Fmt(firstDownfloodingDeg, "0.#") + "°");
            fd.Cells[1].Format.Alignment = ParagraphAlignment.Right;
        }

        private static void BuildHydroParticulars(MigraDocCore.DocumentObjectModel.Section sec,
            GZReportInputs? inp, double initialGMt)
        {
            // Builds a two-column key/value table in three groups: loading condition, hydrostatics
            // and GZ analysis.
            SubHeading(sec, "Hydrostatic Particulars");
            var t = sec.AddTable();
            t.Borders.Width = 0.5;
            t.AddColumn("8cm");
            t.AddColumn("6.5cm");

            // The local helpers close over the table t, so every row lands in this one table.
            void Row(string k, string v)
            {
                var r = t.AddRow();
                r.Cells[0].AddParagraph(k);
                r.Cells[1].AddParagraph(v);
            }
            void SectionRow(string label)
            {
                var r = t.AddRow();
                r.Shading.Color = new Color(225, 225, 225);
                // MergeRight = 1 joins the two columns, so a group label spans the full width.
                r.Cells[0].MergeRight = 1;
                r.Cells[0].AddParagraph(label).Format.Font.Bold = true;
            }

            SectionRow("Loading condition");
            // With null inputs the loading-condition label is printed with no rows under it.
            if (inp != null)
            {
                Row("Displacement", Fmt(inp.Displacement) + " t");
                Row("KG (vertical centre of gravity)", Fmt(inp.KG) + " m");
                Row("LCG (longitudinal centre of gravity)", Fmt(inp.LCG) + " m");
                Row("Fluid density", Fmt(inp.Density) + " kg/m³");
            }

            if (inp != null && inp.HydrostaticLines != null && inp.HydrostaticLines.Count > 0)
            {
                SectionRow("Hydrostatics (computed at equilibrium)");
                foreach (var line in inp.HydrostaticLines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Each line is split at its first colon: "Draft: 1.234 m" gives key "Draft"
                    // and value "1.234 m". A line with no colon, or one starting with a colon,
                    // goes entirely into the key column.
                    int colon = line.IndexOf(':');
                    if (colon > 0) Row(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                    else Row(line.Trim(), "");
                }
            }

            // NaN prints as "n/a"; otherwise up to four decimals, for example 0.81234 gives
            // "0.8123 m".
            Row("Initial GMt", double.IsNaN(initialGMt) ? "n/a" : Fmt(initialGMt, "0.####") + " m");

            SectionRow("GZ analysis");
            if (inp != null)
            {
                // For example, HeelFrom 0, HeelTo 90 and HeelStep 5 print as "0° to 90° in steps
                // of 5°".
                Row("Heel range", Fmt(inp.HeelFrom) + "° to " + Fmt(inp.HeelTo) + "° in steps of " + Fmt(inp.HeelStep) + "°");
                Row("Heel direction", inp.DirectionText);
            }
        }

        private static void BuildWeightOverviewTable(MigraDocCore.DocumentObjectModel.Section sec, List<WeightOverviewRow> rows)
        {
            // Builds a nine-column table with a two-row header of names and units, then one row
            // per entry. Spacer, section and subtotal rows are drawn differently.
            var heading = sec.AddParagraph("Weight overview Table");
            heading.Format.Font.Bold = true;
            heading.Format.Font.Size = 12;
            heading.Format.SpaceBefore = "4pt";
            heading.Format.SpaceAfter = "4pt";

            var headerFill = new Color(225, 225, 225);
            var t = sec.AddTable();
            t.Borders.Width = 0.5;
            t.Borders.Color = new Color(160, 160, 160);
            t.Format.Font.Size = 8;
            // The widths add up to 15.4 cm, which fits the 16.5 cm text width set by NewSection.
            t.AddColumn("4.0cm");
            t.AddColumn("1.4cm");
            t.AddColumn("1.7cm");
            t.AddColumn("1.5cm");
            t.AddColumn("1.5cm");
            t.AddColumn("1.4cm");
            t.AddColumn("1.2cm");
            t.AddColumn("1.2cm");
            t.AddColumn("1.5cm");
            // Both arrays must hold nine entries, one per column, because the header loop indexes
            // cells by their position.
            string[] names = { "", "Load", "S.G.", "Weight", "Volume", "LCG", "TCG", "VCG", "FSM" };
            string[] units = { "", "[%]", "[MT/m³]", "[MT]", "[m³]", "[m]", "[m]", "[m]", "[mMT]" };
            var h1 = t.AddRow();
            var h2 = t.AddRow();
            h1.Shading.Color = headerFill;
            h2.Shading.Color = headerFill;
            h1.Format.Font.Bold = true;
            h2.Format.Font.Bold = true;
            for (int i = 0; i < names.Length; i++)
            {
                h1.Cells[i].AddParagraph(names[i]);
                h2.Cells[i].AddParagraph(units[i]);
                var a = i == 0 ? ParagraphAlignment.Left : ParagraphAlignment.Right;
                h1.Cells[i].Format.Alignment = a;
                h2.Cells[i].Format.Alignment = a;
            }

            // A row is added before the type checks, so even a spacer entry takes up space in the
            // table.
            foreach (var r in rows)
            {
                var row = t.AddRow();
                // A spacer stays as an empty bordered row.
                if (r.IsSpacer) continue;

                if (r.IsSection)
                {
                    // MergeRight = 8 spans the label across all nine columns for a bold group
                    // heading.
                    row.Cells[0].MergeRight = 8;
                    row.Cells[0].AddParagraph(r.Name ?? "").Format.Font.Bold = true;
                    continue;
                }

                // Subtotal rows reuse the header grey and bold font, but still fill every column
                // like a data row.
                if (r.IsSubtotal)
                {
                    row.Shading.Color = headerFill;
                    row.Format.Font.Bold = true;
                }

                row.Cells[0].AddParagraph(r.Name ?? "");
                // Missing values print as empty cells; load percent shows no decimals, SG and
                // positions three, weight and volume two.
                row.Cells[1].AddParagraph(FormatOptional(r.LoadPercent, "0"));
                row.Cells[2].AddParagraph(FormatOptional(r.SG, "0.000"));
                row.Cells[3].AddParagraph(FormatOptional(r.WeightMT, "0.00"));
                row.Cells[4].AddParagraph(FormatOptional(r.VolumeM3, "0.00"));
                row.Cells[5].AddParagraph(FormatOptional(r.LCG, "0.000"));
                row.Cells[6].AddParagraph(FormatOptional(r.TCG, "0.000"));
                row.Cells[7].AddParagraph(FormatOptional(r.VCG, "0.000"));
                row.Cells[8].AddParagraph(FormatOptional(r.FSM, "0.000"));
                // Number columns 1 to 8 are right-aligned so decimals line up; the name column
                // stays left-aligned.
                for (int i = 1; i <= 8; i++) row.Cells[i].Format.Alignment = ParagraphAlignment.Right;
            }
        }

        private static void BuildGZCurveBlock(MigraDocCore.DocumentObjectModel.Section sec,
            List<double> anglesDeg, List<double> gz_m, string? imagePath)
        {
            // Prints the plot image when it can be loaded, followed by a heel-versus-GZ table.
            SubHeading(sec, "GZ Curve");
            // With either list null or fewer than two angles, only the message is printed; no
            // image or table follows.
            if (anglesDeg == null || gz_m == null || anglesDeg.Count < 2)
            {
                sec.AddParagraph("GZ curve could not be computed for this loading condition.");
                return;
            }

            // An image that is missing or fails to load is skipped, and the table is still
            // printed.
            if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
            {
                try
                {
                    var img = sec.AddImage(ImageSource.FromFile(imagePath!));
                    img.LockAspectRatio = true;
                    img.Width = "15cm";
                }
                catch { /* image unavailable – table is still printed */ }
            }

            var t = sec.AddTable();
            t.Borders.Width = 0.5;
            t.AddColumn("4cm");
            t.AddColumn("4cm");
            var hdr = t.AddRow();
            hdr.Shading.Color = new Color(225, 225, 225);
            hdr.Cells[0].AddParagraph("Heel (deg)");
            hdr.Cells[1].AddParagraph("GZ (m)");
            // Rows stop at the shorter list, so 10 angles with 8 GZ values give 8 rows.
            for (int i = 0; i < anglesDeg.Count && i < gz_m.Count; i++)
            {
                var row = t.AddRow();
                row.Cells[0].AddParagraph(Fmt(anglesDeg[i]));
                row.Cells[1].AddParagraph(Fmt(gz_m[i], "0.####"));
            }
        }

        private static void BuildCriteriaBlock(MigraDocCore.DocumentObjectModel.Section sec, List<CriterionResult>? criteria)
        {
            // The header row is always drawn. Each criterion then adds a row shaded green for a
            // pass, red for a fail, and left unshaded when the result is unknown.
            SubHeading(sec, "Stability Criteria");
            var t = sec.AddTable();
            t.Borders.Width = 0.5;
            t.AddColumn("3.8cm");
            t.AddColumn("4.6cm");
            t.AddColumn("2.6cm");
            t.AddColumn("2.6cm");
            t.AddColumn("1.8cm");
            var hdr = t.AddRow();
            hdr.Shading.Color = new Color(225, 225, 225);
            hdr.Cells[0].AddParagraph("Section");
            hdr.Cells[1].AddParagraph("Criterion");
            hdr.Cells[2].AddParagraph("Required");
            hdr.Cells[3].AddParagraph("Value");
            hdr.Cells[4].AddParagraph("Status");

            // A null list leaves the table with its header only.
            if (criteria == null) return;
            foreach (var c in criteria)
            {
                var row = t.AddRow();
                if (c.Pass == true) row.Shading.Color = new Color(214, 245, 214);
                else if (c.Pass == false) row.Shading.Color = new Color(250, 214, 214);

                row.Cells[0].AddParagraph(c.Section ?? "");
                row.Cells[1].AddParagraph(c.Name ?? "");
                row.Cells[2].AddParagraph(RequiredText(c));
                row.Cells[3].AddParagraph(ValueText(c));
                // A null Pass prints "-", matching the unshaded row.
                row.Cells[4].AddParagraph(c.Pass == true ? "Pass" : c.Pass == false ? "Fail" : "-");
            }
        }

        private static string RequiredText(CriterionResult c)
        {
            // With no required value the cell is empty. Otherwise comparison, number and unit are
            // joined, for example ">=", 0.055 and "m·rad" give ">= 0.055 m·rad". Trim removes the
            // spaces left when the comparison or the unit is empty.
            if (!c.Required.HasValue) return "";
            return (c.Comparison + " " + Fmt(c.Required.Value) + " " + c.Unit).Trim();
        }

        private static string ValueText(CriterionResult c)
        {
            // When there is no actual value, the note is shown instead, or "-" when the note is
            // empty too.
            if (!c.Actual.HasValue)
                return !string.IsNullOrEmpty(c.Note) ? c.Note : "-";
            return (Fmt(c.Actual.Value) + " " + c.Unit).Trim();
        }

        /// <summary>Formats an optional double for the booklet tables (empty when unknown).</summary>
        internal static string FormatOptional(double? v, string f = "0.000")
        {
            // A null value gives an empty string, so unknown cells stay blank rather than showing
            // zero.
            return v.HasValue ? Fmt(v.Value, f) : "";
        }
    }
}
