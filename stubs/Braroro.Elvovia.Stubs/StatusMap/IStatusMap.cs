// Stand-in for the maker's Braroro.Elvovia.TC.Libs.StatusMap library.
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        IStatusMapTable<DiagnosticStatus> DiagnosticStatus { get; }

        IStatusMapTable<Asset> Asset { get; }
    }
}
