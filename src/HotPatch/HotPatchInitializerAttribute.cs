using System;
using UnityEngine.Scripting;

namespace HotPatch
{
    /// <summary>
    /// Preserve stops code stripping from removing it, since the attribute may be found only by
    /// reflection.
    /// </summary>
    [Preserve, AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class HotPatchInitializerAttribute : Attribute
    {
        /// <summary>
        /// Sets the order in which marked initializers are called.
        /// </summary>
        public int Order { get; }

        /// <summary>Marks a public static method without parameters to call after asset initialization.</summary>
        public HotPatchInitializerAttribute(int order = 0) => Order = order;
    }
}
