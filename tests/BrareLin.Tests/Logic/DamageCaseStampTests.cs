/*
 * Checks DamageCaseStamp, which turns a damage case's flooded room ids and the current room list
 * into a stamp string. Changes compares an old stamp with a new one and names the rooms whose
 * limits moved, the rooms added and the rooms removed, but not rooms that were only renamed.
 * DescribeRooms gives each room's box in metres. DamageAssumptions carries those room lines
 * together with the run settings into its one-line and multi-line summaries.
 */
using System.Collections.Generic;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Handlers.Assumptions;
using TorriTra;
using Xunit;

namespace BrareLin.Tests.Logic
{
    /// <summary>
    /// The fingerprint of a damage case's flooded rooms and the changes read back from it.
    /// </summary>
    public class DamageCaseStampTests
    {
        /// <summary>
        /// A new list on each call, so a test that edits a room's limits (rooms[0].Fore) leaves the
        /// other tests untouched; limits are in millimetres.
        /// </summary>
        private static List<Compartment> Rooms()
        {
            return new List<Compartment>
            {
                new Compartment { ID = 1, Name = "Engine room, aft", Type = "Compartment", DamagedPermability = 85,
                                  Aft = 8000, Fore = 12000, Port = -3000, Starboard = 3000, Bottom = 0, Top = 3000 },
                new Compartment { ID = 2, Name = "FO 1", Type = "Tank", DamagedPermability = 95,
                                  Aft = 12000, Fore = 14000, Port = 0, Starboard = 3000, Bottom = 0, Top = 1500 }
            };
        }

        [Fact]
        public void Changes_NamesARoomWhoseLimitsMoved()
        {
            List<Compartment> rooms = Rooms();
            // The flooded ids are listed out of order, { 2, 1 }.
            var dc = new DamageCase { ID = 7, Name = "Case 1", FloodedRoomIds = new List<int> { 2, 1 } };
            string stamp = DamageCaseStamp.For(dc, rooms);
            // The stamp from the case and the stamp from the sorted id list are equal, so the
            // order of the ids does not change the stamp.
            Assert.Equal(stamp, DamageCaseStamp.For(new List<int> { 1, 2 }, rooms));
            // The same ids over unchanged rooms give the same stamp, so Changes has nothing to
            // report.
            Assert.Empty(DamageCaseStamp.Changes(stamp, DamageCaseStamp.For(dc, rooms), rooms));

            // Moving room 1's fore limit by 500 mm changes the new stamp; the single change line
            // is labelled with the room name and gives old -> new in mm.
            rooms[0].Fore = 12500;
            List<string> changed = DamageCaseStamp.Changes(stamp, DamageCaseStamp.For(dc, rooms), rooms);
            string line = Assert.Single(changed);
            Assert.StartsWith("Engine room, aft:", line);
            Assert.Contains("fore 12000 -> 12500 mm", line);

            // A rename alone does not date the result.
            rooms[0].Fore = 12000;
            rooms[1].Name = "FO 1 renamed";
            Assert.Empty(DamageCaseStamp.Changes(stamp, DamageCaseStamp.For(dc, rooms), rooms));
        }

        [Fact]
        public void Changes_NamesRoomsAddedAndRemoved()
        {
            List<Compartment> rooms = Rooms();
            string stamp = DamageCaseStamp.For(new List<int> { 1 }, rooms);

            List<string> added = DamageCaseStamp.Changes(stamp, DamageCaseStamp.For(new List<int> { 1, 2 }, rooms), rooms);
            Assert.Equal(new[] { "FO 1: now flooded in this case" }, added);

            // The room list no longer holds room 1, yet the expected line names it, so the name is
            // read back from the old stamp.
            List<Compartment> without = new List<Compartment> { rooms[1] };
            List<string> removed = DamageCaseStamp.Changes(stamp, DamageCaseStamp.For(new List<int> { 1 }, without), without);
            Assert.Equal(new[] { "Engine room, aft: removed" }, removed);

            // With no old stamp there is nothing to compare, and the result is empty rather than
            // an error.
            Assert.Empty(DamageCaseStamp.Changes(null, stamp, rooms));
        }

        [Fact]
        public void DescribeRooms_GivesBoxInMetresAndPermeability()
        {
            // Id 9 is not in Rooms(): it gets its own line instead of throwing. Lines follow the
            // order of the ids, and 12000 mm becomes "12 m", 1500 mm "1.5 m".
            List<string> lines = DamageCaseStamp.DescribeRooms(new List<int> { 2, 9 }, Rooms());
            Assert.Equal(new[]
            {
                "FO 1 (Tank): x 12 to 14 m, y 0 to 3 m, z 0 to 1.5 m, damaged permeability 95 %",
                "Room #9: no longer exists"
            }, lines);
        }

        [Fact]
        public void Assumptions_CarryTheRunSettings()
        {
            // Only two arguments are checked below: 18.5 shows up as "Lpp 18.5 m" and FreeToTrim
            // as "free to trim".
            DamageAssumptions a = DamageAssumptions.FromSettings(1025.0, 18.5, 0.0, 60.0, 5.0, GZTrimMode.FreeToTrim);
            a.RuleSet = "11.3 Damage Stability";
            a.RoomLines = DamageCaseStamp.DescribeRooms(new List<int> { 1 }, Rooms());
            Assert.Contains("Lpp 18.5 m", a.OneLine);
            Assert.Contains("free to trim", a.OneLine);
            Assert.Contains("rule set 11.3 Damage Stability", a.OneLine);
            // ToLines gives each RoomLines entry with the prefix "Room as defined - ".
            Assert.Contains("Room as defined - Engine room, aft (Compartment): x 8 to 12 m, y -3 to 3 m, z 0 to 3 m, damaged permeability 85 %",
                            a.ToLines());
        }
    }
}
