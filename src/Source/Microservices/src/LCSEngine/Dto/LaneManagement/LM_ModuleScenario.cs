/*
 * Gives the image tag for one module within a scenario.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class LM_ModuleScenario
    {
        public int ModuleId { get; set; }
        public string ImgTag { get; set; }
    }
}
