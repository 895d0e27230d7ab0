using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;

namespace Thermo.Xcalibur.Common.Models.Extensions
{
    /// <summary>
    /// Binds the type names of the capability JSON to the capability types, and the generic collections of them, only.
    /// </summary>
    internal sealed class CapabilityTypesBinder : DefaultSerializationBinder
    {
        /// <summary>
        /// The namespace that the capability types and their data stand in.
        /// </summary>
        private static readonly string CapabilityNamespace = typeof(BaseCapabilityInfo).Namespace + ".";

        /// <inheritdoc />
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The base binder resolves the $type name first and throws on its own when the type
            // cannot be found.
            var type = base.BindToType(assemblyName, typeName);
            // Rejecting every other type keeps a $type in the JSON from creating anything but
            // capability types. For example, System.String is refused: it is not generic and not
            // in the capability namespace. The appended "." stops a sibling namespace that merely
            // starts with the same text from matching.
            return IsCapabilityType(type) ? type : throw new JsonSerializationException($"The type {typeName}, {assemblyName} is not a capability type.");
        }

        /// <summary>
        /// Tells whether a type is a capability type, or a generic collection of capability types.
        /// </summary>
        private static bool IsCapabilityType(Type type) => type.IsGenericType
            ? type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(IsCapabilityType)
            : type.Assembly == typeof(BaseCapabilityInfo).Assembly && (type.Namespace + ".").StartsWith(CapabilityNamespace, StringComparison.Ordinal);
    }
}
