/*
 * Carries one timed command for the engine: its identity and source, the action and command type,
 * a priority, a start and stop time, and named parameters; a container wraps a list of them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Controllers
{
    public class CommandActivation
    {
        public CommandActivation()
        {
            // Priority starts at -1 and the parameter list starts empty, so a new activation can
            // take parameters without a null check.
            this.Priority = -1;
            this.CommandParameters = new List<CommandParameter>();
        }

        #region Properties

        public string GUID { get; set; }

        public string Source { get; set; }

        public string Action { get; set; }

        public string CommandType { get; set; }

        public int Priority { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime StopTime { get; set; }

        public List<CommandParameter> CommandParameters { get; set; }

        #endregion Properties
    }

    public class CommandActivationsContainer
    {
        public List<CommandActivation> CommandActivations { get; set; }
    }
}
