using System.Reflection;

namespace IxlaTec;

internal static class ProcessPathPolyfill
{
    extension(Environment)
    {
        /// <summary>This program's own .exe, as Environment.ProcessPath gives it on Windows (also under Mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
