/*
 * Decides whether a panel can be driven from its diagnostic status in the status map, looked up by
 * the lower-cased guid. A missing entry or status, or a status of 0, 2 or 100, counts as
 * unavailable; the entry is returned with the flag.
 */
using Braroro.Elvovia.TC.Libs.StatusMap;
using System;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class PanelAvailabilityProvider : IPanelAvailabilityProvider
    {
        private readonly IStatusMap statusMap;
        public PanelAvailabilityProvider(IStatusMap statusMap)
        {
            this.statusMap = statusMap;
        }
        public IsPanelAvailableResult PanelAvailableStatus(string panelGuid)
        {
            var diagnosticStatus = statusMap.DiagnosticStatus.Get(panelGuid.ToLower());
            var dStatus = diagnosticStatus?.Status;

            var isPanelAvailable = dStatus != null && dStatus != 2 && dStatus != 0 && dStatus != 100;

            return new IsPanelAvailableResult
            {
                IsPanelAvailable = isPanelAvailable,
                DiagnosticStatus = diagnosticStatus
            };
        }

    }
}
