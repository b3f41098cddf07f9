/*
 * Declared locally so the assembly can name assemblies whose non-public members it reaches.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    internal IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
