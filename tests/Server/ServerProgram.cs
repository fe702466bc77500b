extern alias server;
using System.Reflection;
using IxlaTec.Core.Licensing;
using IxlaTec.Core.Server;

namespace IxlaTec.Tests.Server;

/// <summary>The server program as its switch tests reach it: its Main, its launcher log and its trial.</summary>
internal static class ServerProgram
{
    private static readonly string LogFile = Path.Combine(new server::IxlaTec.LauncherLog().Directory, Environment.UserName + ".log");

    /// <summary>What the launcher wrote for this user since <see cref="ClearLog"/>.</summary>
    public static string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

    public static void ClearLog()
    {
        if (File.Exists(LogFile)) File.Delete(LogFile);
    }

    /// <summary>Runs TorraRel.exe's Main in this process.</summary>
    public static int Main(params string[] args) =>
        (int)typeof(server::IxlaTec.Server.ServerConsoleForm).Assembly.GetType("IxlaTec.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args })!;

    public static void StartTrial() =>
        new LicenseStore(new LocalMachineRegistryStore()).EnsureTrialStarted(DateOnly.FromDateTime(DateTime.Today));
}
