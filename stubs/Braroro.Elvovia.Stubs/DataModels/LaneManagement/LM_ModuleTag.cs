// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels.LaneManagement
{
    public class LM_ModuleTag
    {
        public int PanelId { get; set; }
        public int ModuleId { get; set; }
        public string ImgTag { get; set; }
    }
}
