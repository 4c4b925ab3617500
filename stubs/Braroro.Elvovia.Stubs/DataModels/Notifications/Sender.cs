// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class Sender
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public SenderType Type { get; set; }
    }
}
