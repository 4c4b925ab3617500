// Stand-in for the company's status feed: reads each device's diagnostic status and each arc's asset
// from the working file of the stand-in database on every call.
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public class JsonStatusMap : IStatusMap
    {
        public JsonStatusMap(MisticDatabase database)
        {
            this.DiagnosticStatus = new JsonStatusMapTable<DiagnosticStatus>(database, "DiagnosticStatuses", "AssociatedAsset");
            this.Asset = new JsonStatusMapTable<Asset>(database, "Assets", "Id");
        }

        public IStatusMapTable<DiagnosticStatus> DiagnosticStatus { get; }

        public IStatusMapTable<Asset> Asset { get; }
    }
}
