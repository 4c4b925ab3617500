/*
 * Holds one corridor's scenario: its module-panel pairs, panel ids, corridor id, scenario id and
 * expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class CorridorScenario
    {
        public IEnumerable<ModulePanelList> ModulePanels { get; set; }

        public IEnumerable<int> PanelIds { get; set; }

        public long CorridorId { get; set; }

        public long ScenarioId { get; set; }

        public DateTime ExpirationTime { get; set; }



        /// <summary>
        /// Equal means the same corridor with the same module-panel pairs and panel ids, in any
        /// order. ScenarioId and ExpirationTime are ignored. Pairs are sorted by the text key
        /// "PanelId_ModuleId" on both sides, then compared element by element.
        /// </summary>
        public override bool Equals(object obj)
        {
            var b = obj as CorridorScenario;

            if (b != null)
            {
                if (ModulePanels.OrderBy(mp => mp.PanelId.ToString() + "_"+ mp.ModuleId.ToString()).SequenceEqual(b.ModulePanels.OrderBy(mp => mp.PanelId.ToString() + "_" + mp.ModuleId.ToString()))
                    && PanelIds.OrderBy(id => id).SequenceEqual(b.PanelIds.OrderBy(id => id)))
                {
                    return CorridorId.Equals(b.CorridorId);
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Hashes only CorridorId, which equal instances always share.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(CorridorId);
        }
    }
}
