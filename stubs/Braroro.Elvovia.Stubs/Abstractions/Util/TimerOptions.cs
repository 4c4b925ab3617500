// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        /// <summary>
        /// Delay before the first tick.
        /// </summary>
        public TimeSpan DueTime { get; set; }

        /// <summary>
        /// Time between two ticks.
        /// </summary>
        public TimeSpan Period { get; set; }
    }
}
