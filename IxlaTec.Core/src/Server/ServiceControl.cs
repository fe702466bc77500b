using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace IxlaTec.Core.Server;

/// <summary>
/// Controls a Windows service on the local machine.
/// <para>
/// The interface exists so menu code can be tested without changing the
/// services on the test host. The real implementation sets the
/// start type through sc.exe, because ServiceController cannot change it.
/// </para>
/// </summary>
public sealed class WindowsServiceControl : IServiceControl
{
    public void SetStartType(string serviceName, string startType)
    {
        // Output is redirected so sc.exe's error text can go into the exception message.
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add("config");
        psi.ArgumentList.Add(serviceName);
        psi.ArgumentList.Add("start=");
        psi.ArgumentList.Add(startType);
        using var process = Process.Start(psi)!;
        // The output is read to the end before waiting, so a full pipe buffer cannot block the
        // process from exiting.
        var output = process.StandardOutput.ReadToEnd();

        // Waits at most 10 seconds; ExitCode is read afterward whether or not the process has
        // finished.
        process.WaitForExit(10000);
        if (process.ExitCode != 0) throw new System.InvalidOperationException($"Could not change {serviceName}: {output.Trim()}");
    }

    public void Start(string serviceName)
    {
        using var svc = new ServiceController(serviceName);
        // An already running service is left as it is.
        if (svc.Status == ServiceControllerStatus.Running) return;
        svc.Start();
        // Throws a timeout exception if the service is not running within 20 seconds.
        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
    }
}
