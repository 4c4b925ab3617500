// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    /// <summary>
    /// Names the settings section that a config class is bound from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }
}
