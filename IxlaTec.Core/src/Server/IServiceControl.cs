namespace IxlaTec.Core.Server;

/// <summary>Configures and starts Windows services.</summary>
public interface IServiceControl
{
    /// <summary>Set a service's start type (<c>auto</c>, <c>demand</c>, <c>disabled</c>, …).</summary>
    void SetStartType(string serviceName, string startType);

    /// <summary>Start a service.</summary>
    void Start(string serviceName);
}
