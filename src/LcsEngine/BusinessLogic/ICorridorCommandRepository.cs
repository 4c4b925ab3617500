/*
 * Declares a collection of corridor commands that callers add to, read whole, and remove from by
 * item or corridor id.
 */
using System.Collections.Generic;
using Braroro.Calvavia.TC.LCSEngine.Controllers;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public interface ICorridorCommandRepository
    {
        void Add(CorridorCommand cmd);

        void RemoveByCorridorId(long corridorId);

        IReadOnlyList<CorridorCommand> GetAll();

        void Remove(IEnumerable<CorridorCommand> cmds);
    }
}
