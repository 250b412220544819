using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriTra
{
    //One damage scenario of a project: a name plus the rooms that hold sea in it.
    public class DamageCase
    {
        public int ID { get; set; }
        public int YachtID { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public DateTime? LastEdit { get; set; }

        //Flooded compartment IDs; EMPTY = nothing flooded = the intact boat.
        public List<int> FloodedRoomIds { get; set; } = new List<int>();

        //When this case was last run.
        public DateTime? LastRunAt { get; set; }
        //Fingerprint of that run.
        public string LastRunStamp { get; set; }
        //Assumptions that run considered beyond the case itself.
        public string LastRunAssumptions { get; set; }

        /// <summary>
        /// A null list counts the same as an empty one: the intact boat.
        /// </summary>
        public bool IsIntact
        {
            get { return FloodedRoomIds == null || FloodedRoomIds.Count == 0; }
        }

        /// <summary>
        /// Safe to call on a null list, which returns false.
        /// </summary>
        public bool Floods(int roomId)
        {
            return FloodedRoomIds != null && FloodedRoomIds.Contains(roomId);
        }

        /// <summary>
        /// Adding a room is idempotent, so the list never holds duplicates; removing deletes every
        /// copy.
        /// </summary>
        public void SetFlooded(int roomId, bool flooded)
        {
            if (FloodedRoomIds == null)
            {
                FloodedRoomIds = new List<int>();
            }
            if (flooded)
            {
                if (!FloodedRoomIds.Contains(roomId)) { FloodedRoomIds.Add(roomId); }
            }
            else
            {
                FloodedRoomIds.RemoveAll(x => x == roomId);
            }
        }

        /// <summary>
        /// Deep-copies the room list so that edits to the clone do not change this case; a null
        /// list becomes an empty one.
        /// </summary>
        public DamageCase Clone()
        {
            return new DamageCase
            {
                ID = ID, YachtID = YachtID, Name = Name, Notes = Notes, LastEdit = LastEdit,
                LastRunAt = LastRunAt, LastRunStamp = LastRunStamp, LastRunAssumptions = LastRunAssumptions,
                FloodedRoomIds = FloodedRoomIds == null ? new List<int>() : FloodedRoomIds.ToList()
            };
        }
    }
}
