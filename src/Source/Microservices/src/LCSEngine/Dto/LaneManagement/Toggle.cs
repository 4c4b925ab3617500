/*
 * Describes one toggle on a street by id, description and type, and lists its panels.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Toggle
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string ToggleType { get; set; }
        public List<Panel> Panels { get; set; }
    }
}
