/*
 * Declares a class whose only member is a parameterless, empty constructor.
 */
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using Newtonsoft.Json.Linq;

namespace Braroro.Calvavia.TC.LCSEngine.Utils
{
    public class DiagnosticGatewayCalls
    {
        public DiagnosticGatewayCalls()
        {
        }


    }
}
