/*
 * Declares two attribute types in compiler namespaces, internal to this assembly; the second is
 * allowed once per module and keeps the integer its constructor receives.
 */
#pragma warning disable RS0016, RS0041

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
