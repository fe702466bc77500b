using System.Collections.Generic;

namespace IxlaTec.Core.Server;

/// <summary>
/// Abstraction over Windows Terminal Services session management.
/// </summary>
public interface ISessionManager
{
    /// <summary>Every terminal-services session on the machine, active or not.</summary>
    IReadOnlyList<UserSession> List();

    /// <summary>Sign the session off.</summary>
    void LogOff(int sessionId);

    /// <summary>Disconnect the session, leaving it signed in.</summary>
    void Disconnect(int sessionId);

    /// <summary>Show a message box on the session's desktop.</summary>
    void SendMessage(int sessionId, string title, string text);
}

/// <summary>Terminal-services session connection state.</summary>
public enum SessionState
{
    /// <summary>
    /// Explicit values 0 to 9 keep each state's number fixed even if members move. Check any code
    /// converting raw state numbers before changing one.
    /// </summary>
    Active = 0,
    Connected = 1,
    ConnectQuery = 2,
    Shadow = 3,
    /// <summary>
    /// A disconnected session stays signed in, as Disconnect leaves it.
    /// </summary>
    Disconnected = 4,
    Idle = 5,
    Listen = 6,
    Reset = 7,
    Down = 8,
    Init = 9
}
