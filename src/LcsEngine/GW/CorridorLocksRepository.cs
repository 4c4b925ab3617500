/*
 * Hands out one lock object per corridor id, created on first request, then reused.
 */
using System.Collections.Concurrent;

public class CorridorLocksRepository : ICorridorLocksRepository
{
    ConcurrentDictionary<int, object> locks = new ConcurrentDictionary<int, object>();

    public object GetCorridorLock(int corridorId) {

        return locks.GetOrAdd(corridorId, i => new object());
    }
}
