namespace IxlaTec.Tests;

/// <summary>
/// Runs a test body in an application domain whose program is TorraRel.exe, as when the Server
/// Console was started from it: Environment.ProcessPath then names that .exe, as on Windows.
/// </summary>
internal static class AsServer
{
    /// <param name="body">A static method; what it throws fails the test.</param>
    public static void Run(Action body)
    {
        var domain = AppDomain.CreateDomain("TorraRel", null, new AppDomainSetup { ApplicationBase = Machine.Bin });
        try
        {
            // Running the program makes it the domain's entry program; --migrate with nothing to move only returns.
            domain.ExecuteAssembly(Path.Combine(Machine.Bin, "TorraRel.exe"), new[] { "--migrate" });
            domain.SetData("body", body);
            domain.DoCallBack(RunBody);
            if (domain.GetData("error") is string error) throw new Exception(error);
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    private static void RunBody()
    {
        try { ((Action)AppDomain.CurrentDomain.GetData("body")!)(); }
        catch (Exception e) { AppDomain.CurrentDomain.SetData("error", e.ToString()); }
    }
}
