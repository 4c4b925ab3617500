// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine
{
    public class SystemParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
