/*
 * Groups the modules of one combination under optional combo and group ids.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class Combination
    {
        public int? ComboId { get; set; }
        public int? GroupId { get; set; }
        public List<Module> Modules { get; set; }
    }
}
