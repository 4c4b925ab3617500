// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement
{
    /// <summary>
    /// An arc named by an event, with a bit mask of its lanes ('1' = closed), left lane first.
    /// </summary>
    public class LM_EventArcDto
    {
        public int arcId { get; set; }
        public string lanesBitMask { get; set; }
    }
}
