/*
 * Holds rows made of a type string, a panel and that panel's modules.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class Matrix
    {
        public List<(string type, Panel panel, List<Module> modules)> _Matrix { get; set; }
    }
}
