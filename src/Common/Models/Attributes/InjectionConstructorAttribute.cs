using System;

namespace Thermo.Xcalibur.Common.Models.Attributes
{
    /// <summary>
    /// Marks the constructor that the container uses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class InjectionConstructorAttribute : Attribute
    {
    }
}
