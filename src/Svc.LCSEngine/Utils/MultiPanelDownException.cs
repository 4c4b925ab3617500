/*
 * Exception that can carry the current scenario plus optional scenario and street ids alongside
 * its message.
 */
using System;
using System.Collections.Generic;
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;

namespace Braroro.Calvavia.TC.LCSEngine.Utils
{
    public class MultiPanelDownException : Exception
    {
        public List<(string name, Panel panel, List<Module> modules)> CurrentScenario { get; set; }
        public int? ScenarioId { get; set; }
        public int? StreetId { get; set; }
        private readonly string _customMessage;

        /// <summary>
        /// A null or omitted constructor message falls back to the built-in text; the base
        /// Exception message is never used.
        /// </summary>
        public override string Message => _customMessage ?? "Unable to generate the scenario. Two or more devices are currently not available";

        public MultiPanelDownException(string message = null)
        {
            _customMessage = message;
        }
    }
}
