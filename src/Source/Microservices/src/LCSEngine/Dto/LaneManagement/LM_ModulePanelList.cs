/*
 * Pairs a panel id and a module id with an image tag.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class LM_ModulePanelList
    {
        public int PanelId { get; set; }
        public int ModuleId { get; set; }
        public string ImgTag { get; set; }
    }
}
