/*
 * Describes one LCS panel by numeric id, guid string and name. It lists its groups of modules and
 * may refer to an arc through an optional id and guid.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Lcs
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public int? ArcId { get; set; }
        public Guid? ArcGuid { get; set; }
        public string Name { get; set; }
        public List<Group> Groups { get; set; }
    }
}
