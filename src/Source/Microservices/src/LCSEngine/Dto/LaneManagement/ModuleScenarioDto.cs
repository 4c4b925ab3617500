/*
 * Gives the image tag for one module, keyed by a string module id.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class ModuleScenarioDto
    {
        public string ModuleId { get; set; }
        public string ImgTag { get; set; }
    }
}
