/*
 * Holds a panel's current status string and snapshot, keyed by panel id.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class LM_CurrentDataDto
    {
        public int PanelId { get; set; }
        public string Status { get; set; }
        public string Snapshot { get; set; }
    }
}
