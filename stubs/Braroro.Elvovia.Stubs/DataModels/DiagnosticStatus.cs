// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
using System;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class DiagnosticStatus
    {
        /// <summary>
        /// Guid of the device.
        /// </summary>
        public string AssociatedAsset { get; set; }

        public int? Status { get; set; }

        public string Description { get; set; }

        public DateTime StatusTime { get; set; }
    }
}
