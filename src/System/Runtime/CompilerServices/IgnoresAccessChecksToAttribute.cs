[assembly: System.Runtime.CompilerServices.IgnoresAccessChecksTo("assembly_valheim")]

namespace System.Runtime.CompilerServices
{
    // Lets this assembly access non-public members of the game assemblies it names.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The runtime reads only the attribute and its name argument, so the constructor needs no
        /// body.
        /// </summary>
        internal IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
