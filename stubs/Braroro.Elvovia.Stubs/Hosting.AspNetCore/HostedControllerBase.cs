// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Hosting.AspNetCore library.
using Microsoft.AspNetCore.Mvc;

namespace Braroro.Elvovia.TC.Libs.Hosting.AspNetCore
{
    public abstract class HostedControllerBase : Controller
    {
    }
}
