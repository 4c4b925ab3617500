// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels.LaneManagement
{
    /// <summary>
    /// A module that diverges into (or converges from) a target module.
    /// </summary>
    public class LM_MODULE_DIVCONV
    {
        public int ModuleId { get; set; }
        public int TargetModuleId { get; set; }
    }
}
