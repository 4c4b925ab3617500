/*
 * Holds an immutable pair of integer indexes, a start and an end, fixed by the constructor.
 * Nothing checks that the start comes before the end or that either is non-negative.
 */
using Microsoft.AspNetCore.Mvc;
using Braroro.Calvavia.TC.LCSEngine.Controllers;
using Braroro.Calvavia.TC.LCSEngine.Utils;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using System.Text.Json;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class CommandSequence
    {
        public CommandSequence(int startIndex, int endIndex)
        {
            this.StartIndex = startIndex;
            this.EndIndex = endIndex;
        }

        public int StartIndex { get; }

        public int EndIndex { get; }

    }
}
