/*
 * Edits the shared conduit's line thickness and U and V colours in a prompt loop, redrawing after
 * each change so the effect shows while the prompt is open, then applies the final thickness and
 * prints the settings.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using BrareLin;

namespace BrareLin.Fairing
{
    public class HullFairingSettingsCommand : Command
    {
        public override string EnglishName => "nhsHullFairingSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var conduit = BrareLinPlugin.Instance.Conduit;

            var go = new GetOption();
            go.SetCommandPrompt("Fairing display settings");
            var optThickness = new OptionInteger(conduit.LineThickness, 1, 10);
            go.AddOptionInteger("Thickness", ref optThickness);
            int optU = go.AddOption("UColor");
            int optV = go.AddOption("VColor");

            // Any result other than an option, including cancel, leaves the loop and still writes
            // the thickness. Colours already chosen stay.
            while (go.Get() == GetResult.Option)
            {
                int idx = go.Option().Index;
                if (idx == optU)
                {
                    var c = conduit.UColor;
                    // A cancelled colour dialog leaves the colour unchanged.
                    if (Rhino.UI.Dialogs.ShowColorDialog(ref c)) conduit.UColor = c;
                }
                else if (idx == optV)
                {
                    var c = conduit.VColor;
                    if (Rhino.UI.Dialogs.ShowColorDialog(ref c)) conduit.VColor = c;
                }
                else
                {
                    // The thickness option has no stored index, so any pick that is not a colour
                    // lands here.
                    conduit.LineThickness = optThickness.CurrentValue;
                }
                doc.Views.Redraw();
            }

            conduit.LineThickness = optThickness.CurrentValue;
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Settings updated — U: {conduit.UColor.Name}, V: {conduit.VColor.Name}, Thickness: {conduit.LineThickness}");
            return Result.Success;
        }
    }
}
