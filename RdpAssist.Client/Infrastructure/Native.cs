/*
 * Wraps Win32 calls for three jobs: reading a session's lock state, opening and dropping an IPC$
 * connection to a remote host, and writing or deleting a credential for the current user. Each
 * public method builds the native structure, makes one call and returns or converts its result.
 * Native memory taken here is released in finally blocks, so an early return or a throw does not
 * leak it.
 */
using System.Runtime.InteropServices;

namespace RdpAssist.Client.Infrastructure;

/// <summary>会话状态、IPC$ 连接和凭据相关的 P/Invoke。</summary>
internal static class Native
{
    #region WTS（会话状态）

    private const int WTSSessionInfoEx = 25;

    /// <summary>查会话是否锁屏；未知返回 null。</summary>
    public static bool? IsSessionLocked(int sessionId)
    {
        // IntPtr.Zero selects the local server; a failed call or a null buffer both mean the state
        // is unknown.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSSessionInfoEx,
                out var buf, out var bytes) || buf == IntPtr.Zero)
            return null;
        try
        {
            // The flags are read as a 32-bit value at byte offset 16, so a buffer shorter than 20
            // bytes cannot hold them and the state is reported as unknown.
            if (bytes < 20)
                return null;
            var flags = Marshal.ReadInt32(buf, 16);
            return flags switch
            {
                0 => true,  // WTS_SESSIONSTATE_LOCK
                1 => false, // WTS_SESSIONSTATE_UNLOCK
                _ => null
            };
        }
        finally
        {
            // The buffer belongs to the API and goes back through WTSFreeMemory; this runs even on
            // the early return above.
            WTSFreeMemory(buf);
        }
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, int sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint memory);

    #endregion

    #region IPC$ 连接

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public uint dwScope;
        public uint dwType;
        public uint dwDisplayType;
        public uint dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    // 用 W 版：ANSI 版会按当前代码页转换密码，中文/特殊字符密码登录失败。
    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NETRESOURCE resource, string? password, string? userName, uint flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, uint flags, bool force);

    public static int AddIpcConnection(string host, string user, string password)
    {
        // RESOURCETYPE_ANY with no local name makes a deviceless connection to the host's IPC$
        // share, authenticating the user without mapping a drive.
        var nr = new NETRESOURCE { dwType = 0 /*RESOURCETYPE_ANY*/, lpRemoteName = $@"\\{host}\IPC$" };
        // The raw Win32 status is returned and nothing is thrown; zero means success, so callers
        // must check the value.
        return WNetAddConnection2(ref nr, password, user, 0x00000004 /*CONNECT_REDIRECT*/);
    }

    /// <summary>
    /// Flags 0 leaves the user profile unchanged, and force true drops the connection even if files
    /// are still open on it.
    /// </summary>
    public static int CancelIpcConnection(string host) =>
        WNetCancelConnection2($@"\\{host}\IPC$", 0, true);

    #endregion

    #region 当前用户凭据

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    public const uint CredTypeGeneric = 1u;
    public const uint CredTypeDomainPassword = 2u;

    // 与上面的 WNetAddConnection2 同样原因：用 W 版。
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    public static void WriteCredential(uint type, string target, string user, string password)
    {
        // The password is copied to unmanaged UTF-16 memory because the blob is a raw pointer; the
        // finally block zeroes that copy before freeing it, even when CredWrite fails.
        var blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            var cred = new CREDENTIAL
            {
                Type = type,
                TargetName = target,
                UserName = user,
                CredentialBlob = blob,
                CredentialBlobSize = (uint)(password.Length * 2),
                Persist = 1 // SESSION：只在当前登录期间
            };
            // The error code is read right after the call, which SetLastError on the import makes
            // possible, and goes into the exception text.
            if (!CredWrite(ref cred, 0))
                throw new InvalidOperationException($"写入凭据失败（{Marshal.GetLastWin32Error()}）");
        }
        finally
        {
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    /// <summary>
    /// The result of CredDelete is discarded, so deleting a credential that does not exist passes
    /// silently.
    /// </summary>
    public static void DeleteCredential(uint type, string target) => CredDelete(target, type, 0);

    #endregion
}
