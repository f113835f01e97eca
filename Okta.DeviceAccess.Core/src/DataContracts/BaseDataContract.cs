using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Okta.DeviceAccess.Core.DataContracts
{
    /// <summary>
    /// Base of every message sent over the pipes. Responses are serialized as this type, so its
    /// known types are every data contract derived from it in the loaded assemblies, including
    /// those of assemblies that build on this one.
    /// </summary>
    [DataContract]
    [KnownType(nameof(GetKnownTypes))]
    public class BaseDataContract
    {
        private static IEnumerable<Type> GetKnownTypes()
        {
            var coreAssembly = typeof(BaseDataContract).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly == coreAssembly
                    || assembly.GetReferencedAssemblies().Any(name => name.Name == coreAssembly.GetName().Name))
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseDataContract).IsAssignableFrom(type)
                    && !type.IsAbstract
                    && !type.ContainsGenericParameters
                    && type.IsDefined(typeof(DataContractAttribute), false))
                .ToList();
        }
    }
}
