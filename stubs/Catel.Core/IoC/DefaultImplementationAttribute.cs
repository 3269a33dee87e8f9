// Stand-in for Catel.Core (not served by any registry): names the implementation that the locator
// creates for a service that is resolved without being registered.

using System;

namespace Catel.IoC
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class DefaultImplementationAttribute : Attribute
    {
        public DefaultImplementationAttribute(Type implementationType)
        {
            ImplementationType = implementationType;
        }

        public Type ImplementationType { get; }
    }
}
