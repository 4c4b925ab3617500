// Stand-in for the maker's Braroro.Elvovia.TC.Libs.StatusMap library.
namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMapTable<T>
    {
        /// <summary>
        /// The entry of the device with that guid, or null.
        /// </summary>
        T Get(string guid);
    }
}
