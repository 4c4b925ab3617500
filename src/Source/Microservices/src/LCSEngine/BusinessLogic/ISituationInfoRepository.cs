/*
 * Supplies the current lane-open and speed-reduction situation records, which the publication
 * builder turns into DATEX situations.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public interface ISituationInfoRepository
    {
        IReadOnlyList<LaneOpenSituationInfo> GetLaneOpenSituationInfos();

        IReadOnlyList<SpeedReductionSituationInfo> GetSpeedReductionSituationInfos();
    }
}
