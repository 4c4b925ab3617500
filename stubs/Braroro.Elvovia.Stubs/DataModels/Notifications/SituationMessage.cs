// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SituationMessage
    {
        public Sender Sender { get; set; }
        public string DeduplicationKey { get; set; }
        public DateTime SituationTime { get; set; }
        public int TypeCode { get; set; }
        public int SubTypeCode { get; set; }
        public List<Parameter> Parameters { get; set; }
        public List<int> UsersId { get; set; }
    }
}
