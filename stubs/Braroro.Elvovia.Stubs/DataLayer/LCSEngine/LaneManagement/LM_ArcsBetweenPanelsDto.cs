// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
using System;

namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement
{
    public class LM_ArcsBetweenPanelsDto
    {
        public int id_arc { get; set; }
        public Guid guid_arc { get; set; }
    }
}
