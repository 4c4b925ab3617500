/*
 * Builds an order-independent fingerprint of a set of diagnostic statuses, for example `A_5,B_9`:
 * each status becomes asset plus status-time ticks, sorted by asset and comma-joined.
 */
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public static class DiagnosticEnumerableExtensions
    {
        public static string GetDiagnosticsHash(this IEnumerable<DiagnosticStatus> statuses)
        {
            return string.Join(",", statuses.OrderBy(s => s.AssociatedAsset).Select(s => $"{s.AssociatedAsset}_{s.StatusTime.Ticks}"));
        }
    }
}
