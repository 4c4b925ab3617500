/*
 * Points to a preceding group by panel id and group id.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Prev
    {
        public int PanelId { get; set; }
        public int GroupId { get; set; }
    }
}
