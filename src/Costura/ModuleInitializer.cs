namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// netstandard2.0 lacks this attribute; the compiler only needs one of this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Costura
{
    static class ModuleInitializer
    {
        /// <summary>
        /// Attaches the loader once, before any type of this library is used.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
        }
    }
}
