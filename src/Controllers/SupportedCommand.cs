/*
 * Describes the commands a panel accepts as a tree: a command type holds parameters, and each
 * parameter names its type and lists allowed values with an optional detail. Both lists start out
 * empty, so callers can Add to them without checking for null.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Controllers
{
    public class SupportedCommand
    {

        public string CommandType { get; set; }
        public List<SupportedCommandParameter> SupportedCommandParameters { get; set; } = new List<SupportedCommandParameter>();
    }

    public class SupportedCommandParameter
    {
        public string Parameter { get; set; }
        public string ParameterType { get; set; }
        public List<SupportedValue> SupportedValues { get; set; } = new List<SupportedValue>();
    }

    public class SupportedValue
    {
        public string Value { get; set; }
        public string Detail { get; set; }
    }
}
