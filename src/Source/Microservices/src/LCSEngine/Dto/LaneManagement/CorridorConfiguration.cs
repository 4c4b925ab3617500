/*
 * Names a street by name and id and lists the toggles that belong to it.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class CorridorConfiguration
    {
        public string StreetName { get; set; }
        public int StreetId { get; set; }
        public List<Toggle> Toggles { get; set; }
    }
}
