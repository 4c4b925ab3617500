/*
 * Holds one named command parameter as a pair of strings, such as "SPEED" with the value "80",
 * filled by either constructor.
 */
using Newtonsoft.Json;

namespace Braroro.Calvavia.TC.LCSEngine.Controllers
{
    public class CommandParameter
    {
        #region Ctor

        public CommandParameter()
        {
        }

        public CommandParameter(string parameter, string value)
        {
            this.Parameter = parameter;
            this.Value = value;
        }

        #endregion

        #region Properties

        public string Parameter { get; set; }

        public string Value { get; set; }

        #endregion
    }
}
