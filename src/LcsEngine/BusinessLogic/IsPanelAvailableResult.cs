/*
 * Carries a panel's availability flag along with a diagnostic status.
 */
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class IsPanelAvailableResult
    {
        public bool IsPanelAvailable { get; set; }
        public DiagnosticStatus DiagnosticStatus { get; set; }
    }
}
