// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public interface IHostedService : Microsoft.Extensions.Hosting.IHostedService
    {
    }
}
