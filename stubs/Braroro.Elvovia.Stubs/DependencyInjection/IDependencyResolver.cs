// Stand-in for the maker's Braroro.Elvovia.Libs.DependencyInjection library.
namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyResolver
    {
        T Resolve<T>(string name);
    }
}
