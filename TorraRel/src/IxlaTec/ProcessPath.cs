using System.Reflection;

namespace IxlaTec;

internal static class ProcessPathPolyfill
{
    extension(Environment)
    {
        /// <summary>This program's own .exe: the file of the entry assembly.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
