/*
 * Pairs a string panel id with that panel's modules.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class PanelDto
    {
        public string PanelId { get; set; }
        public List<Module> Modules { get; set; }
    }
}
