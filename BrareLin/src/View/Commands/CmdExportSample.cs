/*
 * Reads every record set of the selected project from the repositories and groups load case items
 * by load case ID. It then builds and serializes a bundle through csSampleProject and writes the
 * JSON and the raw hull bytes into a folder the user picks. All reads and serialization happen
 * before the folder dialog, so cancelling there discards that work and returns Cancel. Any
 * exception along the way, whether from reading, serializing or writing, is shown in a message box
 * and turns into Failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using BrareLin.Logic.Handlers;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Dev tool: exports the currently selected project (compartments, load cases, weights,
    /// load conditions + its hull geometry) into sample.json and sample_hull.bin.
    /// </summary>
    /// <remarks>
    /// HOW TO USE:
    ///  1. Open/select the project you want to ship in NHS.
    ///  2. Type <c>nhsExportSample</c> in the Rhino command line.
    ///  3. Copy the files from the output folder into
    ///     <c>EmbeddedResources\SampleProject\</c>.
    ///  4. Rebuild the plugin.
    /// </remarks>
    public class CmdExportSample : Rhino.Commands.Command
    {
        public CmdExportSample()
        {
            Instance = this;
        }

        public static CmdExportSample Instance { get; private set; }

        public override string EnglishName => "nhsExportSample";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            int yachtId = csAppConfig.yachtId;
            // Zero and negative IDs are both rejected, so only a positive project ID reaches the
            // repositories.
            if (yachtId <= 0)
            {
                MessageBox.Show("Please select the project you want to export as the sample first.",
                    "Export Sample", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Rhino.Commands.Result.Cancel;
            }

            try
            {
                var compartments = repoYacht.getCompartmentByYachtId(yachtId);
                var loadCases = repoYacht.getLoadCasesByYachtId(yachtId);
                var weights = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
                var loadConditions = repoLoadCondition.GetByYachtId(yachtId);
                byte[] hullBytes = repoYacht.getObjectData(yachtId);

                // Holds one entry per load case, keyed by its ID; a repeated ID would overwrite
                // the earlier entry, since the indexer assigns rather than adds.
                var loadCaseItems = new Dictionary<int, List<TorriTra.LoadCaseItem>>();
                foreach (var lc in loadCases)
                    loadCaseItems[lc.ID] = repoLoadCase.GetLoadCaseItemsByLoadCaseId(lc.ID);

                var bundle = csSampleProject.BuildBundle(compartments, loadCases, loadCaseItems, weights, loadConditions);
                string json = csSampleProject.SerializeBundle(bundle);

                string folder = PickOutputFolder();
                if (folder == null) return Rhino.Commands.Result.Cancel;

                string jsonPath = Path.Combine(folder, "sample.json");
                string binPath = Path.Combine(folder, "sample_hull.bin");

                // WriteAllText replaces any existing sample.json; if the hull write below then
                // throws, this JSON stays on disk while the command reports Failure.
                File.WriteAllText(jsonPath, json);

                string binMessage;
                // Null or empty hull data skips the binary file entirely, so a sample_hull.bin
                // already in the folder is left untouched.
                if (hullBytes != null && hullBytes.Length > 0)
                {
                    File.WriteAllBytes(binPath, hullBytes);
                    // N0 adds group separators and no decimals, so 12345 bytes shows as 12,345
                    // under an English culture.
                    binMessage = string.Format("sample_hull.bin ({0:N0} bytes)", hullBytes.Length);
                }
                else
                {
                    binMessage = "no hull data found (sample_hull.bin not written)";
                }

                RhinoApp.WriteLine("[NHS] Sample exported to: " + folder);
                MessageBox.Show(
                    "Sample exported:\n\n" +
                    "  sample.json\n" +
                    "  " + binMessage + "\n\n" +
                    "Copy these into EmbeddedResources\\SampleProject\\ and rebuild the plugin.",
                    "Export Sample", MessageBoxButtons.OK, MessageBoxIcon.Information);

                return Rhino.Commands.Result.Success;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed:\n\n" + ex.Message, "Export Sample",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return Rhino.Commands.Result.Failure;
            }
        }

        private static string PickOutputFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose a folder to write sample.json and sample_hull.bin";
                dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Only an OK result yields a path; closing or cancelling returns null, which
                // RunCommand treats as Cancel. The dialog starts at the desktop and is parented to
                // the Rhino window.
                return dialog.ShowDialog(csRhinoUi.RhinoOwner) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
