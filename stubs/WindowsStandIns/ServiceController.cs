// Stand-in for System.ServiceProcess.ServiceController off Windows: the services are the rows of
// services.txt in the stand-ins' state folder (name, display name, state, start type), which
// stubs/seed writes for the default machine.
using WindowsStandIns;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public enum ServiceStartMode
{
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
}

public class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message) { }
}

public class ServiceController : IDisposable
{
    internal const string File = "services.txt";

    private readonly string _name;

    public ServiceController(string name) => _name = name;

    public string DisplayName => Row()[1];

    public ServiceControllerStatus Status => (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Row()[2]);

    public ServiceStartMode StartType => (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), Row()[3]);

    public void Start()
    {
        var rows = StandInState.Read(File);
        var row = Find(rows);
        if (row[3] == nameof(ServiceStartMode.Disabled))
            throw new InvalidOperationException($"Cannot start service {_name} on computer '.'.",
                new ComponentModel.Win32Exception(1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it."));
        // Starting a service that is already running succeeds here; Windows throws
        // InvalidOperationException for it.
        row[2] = nameof(ServiceControllerStatus.Running);
        StandInState.Write(File, rows);
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Threading.Thread.Sleep(100);
        }
    }

    public void Dispose() { }

    private string[] Row() => Find(StandInState.Read(File));

    private string[] Find(List<string[]> rows) =>
        rows.FirstOrDefault(r => r.Length >= 4 && r[0].Equals(_name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"Service {_name} was not found on computer '.'.",
            new ComponentModel.Win32Exception(1060, "The specified service does not exist as an installed service."));
}
