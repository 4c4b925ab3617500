// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SenderType
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
