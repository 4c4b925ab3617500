// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
using System;

namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine
{
    public class CorridorPanel
    {
        public long CorridorId { get; set; }
        public int PanelId { get; set; }
        public Guid PanelGuid { get; set; }
        public int Offset { get; set; }
        public int PanelCorridorIndex { get; set; }
    }
}
