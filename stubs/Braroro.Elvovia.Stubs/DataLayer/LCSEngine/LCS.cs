// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine
{
    /// <summary>
    /// A lane control system device (a panel).
    /// </summary>
    public class LCS
    {
        public int Id { get; set; }
        public string GUID { get; set; }
        public string Name { get; set; }
        public int CorridorId { get; set; }
    }
}
