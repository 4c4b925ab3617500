/*
 * Ties a street, a toggle and a panel to the combinations that are available for them.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class StreetData
    {
        public int StreetId { get; set; }
        public int ToggleId { get; set; }
        public int PanelId { get; set; }
        public List<Combination> Combinations { get; set; }
    }
}
