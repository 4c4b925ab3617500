// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class Asset
    {
        /// <summary>
        /// Guid of the asset.
        /// </summary>
        public string Id { get; set; }

        public string ExternalId { get; set; }

        public string Name { get; set; }
    }
}
