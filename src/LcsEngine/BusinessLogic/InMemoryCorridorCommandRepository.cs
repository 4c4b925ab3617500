/*
 * Keeps corridor commands in a plain list. Removal matches by the commands' equality and silently
 * ignores commands that are not present. GetByCorridorId and GetAll return copies, so callers can
 * remove while iterating them. RemoveByCorridorId takes such a copy first, which lets it remove
 * from the store inside its own loop.
 */
using System.Collections.Generic;
using System.Linq;
using Braroro.Calvavia.TC.LCSEngine.Controllers;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class InMemoryCorridorCommandRepository : ICorridorCommandRepository
    {
        private readonly List<CorridorCommand> store;

        public InMemoryCorridorCommandRepository()
        {
            this.store = new List<CorridorCommand>();
        }

        public void Add(CorridorCommand cmd)
        {
            this.store.Add(cmd);
        }

        public void Remove(CorridorCommand cmd)
        {
            this.store.Remove(cmd);
        }

        public void RemoveByCorridorId(long corridorId)
        {
            Remove(GetByCorridorId(corridorId));
        }

        public IReadOnlyList<CorridorCommand> GetByCorridorId(long corridorId)
        {
            return store.Where(cc => cc.CorridorId == corridorId).ToList();
        }

        public IReadOnlyList<CorridorCommand> GetAll()
        {
            return this.store.ToList();
        }

        public void Remove(IEnumerable<CorridorCommand> cmds)
        {
            foreach (var cmd in cmds)
            {
                Remove(cmd);
            }
        }
    }
}
