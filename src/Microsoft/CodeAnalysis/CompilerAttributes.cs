/*
 * Declares two internal attribute types under framework namespaces, so code in this assembly that
 * refers to those names resolves them here.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Limits the attribute to one use per target and keeps it from being inherited.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class ExtensionMarkerAttribute(string name) : Attribute
    {
        /// <summary>
        /// Stores the primary constructor's name argument.
        /// </summary>
        public string Name { get; } = name;
    }
}
