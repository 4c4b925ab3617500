/*
 * Declares one operation mapping a sequence of corridor commands to a read-only list.
 */
using System.Collections.Generic;
using Braroro.Calvavia.TC.LCSEngine.Controllers;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public interface ICorridorCommandsSmoother
    {
        IReadOnlyList<CorridorCommand> Smooth(IEnumerable<CorridorCommand> commands);
    }
}
