// Stand-in for the maker's Braroro.Elvovia.Libs.Serialization library: the service injects it and calls none of its members.
namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
    }
}
