/// <summary>
/// Declares a lookup returning a plain object for an integer corridor id.
/// </summary>
public interface ICorridorLocksRepository
{
    object GetCorridorLock(int corridorId);
}
