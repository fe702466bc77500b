/*
 * Reads and acts on the local computer's terminal-services sessions. List enumerates the session
 * rows once, fills each UserSession through Query, and frees the enumeration buffer only after all
 * rows are copied. A failed enumeration or a failed action throws Win32Exception with the last
 * Windows error. A failed per-session query only gives a fallback, so a session whose details
 * cannot be read still appears, with empty names and no times.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using IxlaTec.Core.Server;

namespace IxlaTec;

/// <summary>The sessions on this computer, through the Windows Terminal Services API (wtsapi32.dll).</summary>
internal sealed class WtsSessionManager : ISessionManager
{
    private static readonly IntPtr ThisServer = IntPtr.Zero;
    /// <summary>
    /// Stands for the session this process runs in; List compares each row's id with it to set
    /// IsCurrent.
    /// </summary>
    private const int CurrentSession = -1;
    private const int WtsSessionId = 4;
    private const int WtsUserName = 5;
    private const int WtsClientName = 10;
    private const int WtsClientProtocolType = 16;
    private const int WtsSessionInfo = 24;
    private const int MbOk = 0;

    /// <summary>
    /// Must match WTS_SESSION_INFOW in field order and size, because List steps through the native
    /// array by this struct's marshalled size; a changed layout would misread every row after the
    /// first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfoRow
    {
        public int SessionId;
        public string? WinStationName;
        public int State;
    }

    /// <summary>WTSINFOW: only the times are read from it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsInfo
    {
        public int State;
        public int SessionId;
        public int IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames, IncomingCompressedBytes, OutgoingCompressedBytes;
        /// <summary>
        /// These sizes fix where the times start, so changing any field above them shifts LogonTime
        /// and LastInputTime onto other bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr server, int sessionId, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(IntPtr server, int sessionId, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSSendMessageW(IntPtr server, int sessionId, string title, int titleBytes, string message,
        int messageBytes, int style, int timeout, out int response, bool wait);

    public IReadOnlyList<UserSession> List()
    {
        // When the call fails there is no buffer yet, so this throw stays ahead of the try that
        // frees it.
        if (!WTSEnumerateSessionsW(ThisServer, 0, 1, out var rows, out var count))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // If this query fails, -1 matches no row, so no session is marked current.
        var current = Query(CurrentSession, WtsSessionId, Marshal.ReadInt32, -1);
        var sessions = new List<UserSession>();
        try
        {
            // Row i starts i strides past the start of the array; e.g. with a 24-byte row on
            // 64-bit, row 2 starts 48 bytes in.
            var stride = Marshal.SizeOf<WtsSessionInfoRow>();
            for (var i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<WtsSessionInfoRow>(rows + i * stride);
                // The nullable cast lets a failed query give null, which Time turns into null
                // logon and input times.
                var info = Query(row.SessionId, WtsSessionInfo, p => (WtsInfo?)Marshal.PtrToStructure<WtsInfo>(p), null);
                sessions.Add(new UserSession
                {
                    Id = row.SessionId,
                    Account = Query(row.SessionId, WtsUserName, p => Marshal.PtrToStringUni(p) ?? "", ""),
                    State = (SessionState)row.State,
                    ClientName = Query(row.SessionId, WtsClientName, p => Marshal.PtrToStringUni(p) ?? "", ""),
                    LogonTime = Time(info?.LogonTime),
                    LastInputTime = Time(info?.LastInputTime),
                    // Protocol 0 is the console, 2 is RDP.
                    IsRemote = Query(row.SessionId, WtsClientProtocolType, p => Marshal.ReadInt16(p), (short)0) != 0,
                    IsCurrent = row.SessionId == current,
                });
            }
        }
        finally
        {
            // PtrToStructure has already copied each row into managed memory, strings included, so
            // freeing the buffer after the loop loses nothing.
            WTSFreeMemory(rows);
        }
        return sessions;
    }

    public void LogOff(int sessionId)
    {
        if (!WTSLogoffSession(ThisServer, sessionId, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Disconnect(int sessionId)
    {
        if (!WTSDisconnectSession(ThisServer, sessionId, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// The lengths count UTF-16 bytes, e.g. a 5-character title passes 10.
    /// </summary>
    public void SendMessage(int sessionId, string title, string text)
    {
        // The lengths are in bytes; the box is shown without waiting for the user to close it.
        if (!WTSSendMessageW(ThisServer, sessionId, title, title.Length * 2, text, text.Length * 2, MbOk, 0, out _, false))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// The buffer is freed even if read throws, so read must copy out everything it needs; a failed
    /// query returns the fallback without calling read.
    /// </summary>
    private static T Query<T>(int sessionId, int infoClass, Func<IntPtr, T> read, T fallback)
    {
        if (!WTSQuerySessionInformationW(ThisServer, sessionId, infoClass, out var buffer, out _)) return fallback;
        try { return read(buffer); }
        finally { WTSFreeMemory(buffer); }
    }

    /// <summary>
    /// Zero, negative or missing values give null; any other value becomes a local time.
    /// </summary>
    private static DateTime? Time(long? fileTime) => fileTime is > 0 ? DateTime.FromFileTime(fileTime.Value) : null;
}
