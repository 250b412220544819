/*
 * Entity for one opening on a yacht: its position, opening area in square centimetres, recess
 * volume in cubic metres, a quick-draining flag, an optional angle, side and last edit time.
 */
using System;

namespace TorriTra
{
    public class DownfloodingPoint
    {
        public int ID { get; set; }
        public int YachtID { get; set; }
        public string Name { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public double OpeningArea_cm2 { get; set; }
        public double RecessVolume_m3 { get; set; }
        public bool QuickDrainingRecess { get; set; }
        public double? DownfloodingAngle { get; set; }
        public string Side { get; set; }
        public DateTime? LastEdit { get; set; }
    }
}
