// Stand-in for the maker's Braroro.Elvovia.Libs.Serialization library.
namespace Braroro.Elvovia.Libs.Serialization
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
    }
}
