/*
 * Identifies one DMS panel by numeric id, guid string and name, and ties it to a module id.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    [System.Serializable]
    public class Dms
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public int ModuleId { get; set; }
        public string Name { get; set; }
    }
}
