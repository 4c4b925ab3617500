/*
 * Carries one lane-open situation: its start, an optional end, the arc asset, whether it covers
 * both directions, the number of operational lanes and its identifier.
 */
using System;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class LaneOpenSituationInfo
    {
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public Asset Arc { get; set; }
        public bool OnBothDir { get; set; }
        public int NumberOfOperationalLanes { get; set; }
        public string SituationId { get; set; }
    }
}
