/*
 * Carries the start time, arc, maximum speed and identifier of one speed-reduction situation to be
 * published.
 */
using System;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class SpeedReductionSituationInfo
    {
        public DateTime StartTime { get; set; }
        public Asset Arc { get; set; }
        public int MaxSpeed { get; set; }
        public string SituationId { get; set; }
    }
}
