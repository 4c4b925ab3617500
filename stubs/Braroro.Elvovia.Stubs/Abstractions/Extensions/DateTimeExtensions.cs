// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class DateTimeExtensions
    {
        public static DateTime SubtractSeconds(this DateTime dateTime, double seconds)
        {
            return dateTime.AddSeconds(-seconds);
        }
    }
}
