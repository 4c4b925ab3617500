/*
 * Holds one panel's street and toggle ids, an offset, a snapshot, the active scenario and the last
 * diagnostic status. A panel carries its DMS or LCS details.
 */
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Panel
    {
        public int? StreetId { get; set; }

        public int? ToggleId { get; set; }

        public int Offset { get; set; }

        public string Snapshot { get; set; }

        public int? Scenario { get; set; }

        public DiagnosticStatus LastStatus { get; set; }

        public Dms Dms { get; set; }
        public Lcs Lcs { get; set; }
    }
}
