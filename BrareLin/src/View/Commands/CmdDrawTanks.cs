/*
 * Checks that a project and a hull are set, loads the project's compartment records and keeps the
 * floodable ones. Each kept room goes to TankVolumeCentroidHandler.PersistTankObject, and the
 * command counts how many report as persisted. A missing project or hull cancels the command, an
 * empty list yields Nothing, and the count decides between Success and Failure.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using BrareLin.Logic.Handlers;
using BrareLin.View.UserControls;
using TorriTra.DataAccessLayer;
using BrareLin.Logic.Events;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Draws every floodable compartment of the active project to the Tanks / Compartments layers.
    /// </summary>
    public class CmdDrawTanks : Rhino.Commands.Command
    {
        public CmdDrawTanks()
        {
            Instance = this;
        }

        public static CmdDrawTanks Instance { get; private set; }

        public override string EnglishName => "nhsDrawTanks";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Here -1 marks that no project is selected; any other value, including zero, passes
            // on to the hull check.
            if (csAppConfig.yachtId == -1)
            {
                RhinoApp.WriteLine("[HydroStab] Please select a project first.");
                return Rhino.Commands.Result.Cancel;
            }

            if (csHullProvider.GetCombinedHull(doc) == null)
            {
                RhinoApp.WriteLine("[HydroStab] Please select a hull first.");
                return Rhino.Commands.Result.Cancel;
            }

            var rooms = csRoomTypes.FloodableRooms(repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId));
            if (rooms.Count == 0)
            {
                RhinoApp.WriteLine("[HydroStab] No tanks or compartments found for the active project.");
                return Rhino.Commands.Result.Nothing;
            }

            int drawn = 0;
            foreach (var room in rooms)
                if (TankVolumeCentroidHandler.PersistTankObject(room))
                    drawn++;

            RhinoApp.WriteLine("[HydroStab] {0}/{1} room(s) drawn to the Tanks / Compartments layers.", drawn, rooms.Count);
            // Rooms is non-empty by this point, so Failure means no room was persisted; with 3
            // rooms of which 2 succeed, the line reads 2/3 and the result is Success.
            return drawn > 0 ? Rhino.Commands.Result.Success : Rhino.Commands.Result.Failure;
        }
    }
}
