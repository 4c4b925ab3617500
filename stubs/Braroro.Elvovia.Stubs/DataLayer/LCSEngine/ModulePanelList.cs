// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine
{
    public class ModulePanelList
    {
        public int PanelId { get; set; }
        public int ModuleId { get; set; }
        public string ImgTag { get; set; }
    }
}
