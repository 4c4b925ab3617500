/*
 * Describes a speed command for one panel, with its start and stop window, and turns it into a
 * generic speed-control activation. The Command getter maps the speed into a single "SPEED"
 * parameter. Panel and corridor ids are not copied into that activation.
 */
using Newtonsoft.Json;
using Braroro.Elvovia.TC.Libs.Abstractions;
using System;
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Controllers
{
    public class CorridorCommand
    {
        public CorridorCommand()
        {
        }

        public CorridorCommand(long panelId, Guid panelGuid, int speed)
        {
            this.Speed = speed;
            this.PanelId = panelId;
            this.PanelGuid = panelGuid;
            // The receive time and both ends of the window are taken from Clock.Now, so a new
            // command's window is either empty or very short.
            this.ReceiveTimestampUTC = Clock.Now;
            this.StartTime = Clock.Now;
            this.StopTime = Clock.Now;
        }

        public int Speed { get; set; }

        public long PanelId { get; set; }

        public Guid PanelGuid { get; set; }

        public long CorridorId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime StopTime { get; set; }

        public DateTime ReceiveTimestampUTC { get; set; }

        /// <summary>
        /// Equal start and stop times mark the command as a delete rather than an activation.
        /// </summary>
        public bool IsDeleteCommand
        {
            get { return StartTime == StopTime; }
        }

        public CommandActivation Command
        {
            // Each read builds a new activation with the "SPEED_CONTROL" type. Priority stays at
            // the default of -1, and GUID, Source and Action stay null. For example, Speed 80
            // becomes the parameter ("SPEED", "80").
            get
            {
                return new CommandActivation
                {
                    StartTime = this.StartTime,
                    StopTime = this.StopTime,
                    CommandType = "SPEED_CONTROL",
                    CommandParameters = new List<CommandParameter>(1)
                    {
                        new CommandParameter("SPEED", this.Speed.ToString())
                    }
                };
            }
        }
    }
}
