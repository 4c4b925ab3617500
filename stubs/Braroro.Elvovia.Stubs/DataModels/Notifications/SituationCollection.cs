// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SituationCollection
    {
        public SituationCollection(IEnumerable<SituationMessage> situations)
        {
            this.Situations = new List<SituationMessage>(situations);
        }

        public List<SituationMessage> Situations { get; }
    }
}
