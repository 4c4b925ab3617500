// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class Parameter
    {
        public Parameter(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
