// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Hosting
{
    /// <summary>
    /// An application part that holds one controller type.
    /// </summary>
    public class HostControllerPart : ApplicationPart, IApplicationPartTypeProvider
    {
        private readonly Type controllerType;

        public HostControllerPart(Type controllerType)
        {
            this.controllerType = controllerType;
        }

        public override string Name => this.controllerType.FullName;

        public IEnumerable<TypeInfo> Types => new[] { this.controllerType.GetTypeInfo() };
    }
}
