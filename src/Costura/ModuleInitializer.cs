using System.Runtime.CompilerServices;

namespace Costura
{
    /// <summary>
    /// Attaches the assembly loader when this module loads, before any code needs an embedded
    /// dependency.
    /// </summary>
    static class ModuleInitializer
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler looks this attribute up by name; net48 does not ship it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
