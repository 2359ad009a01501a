/*
 * Opens a temporary SMB share over a folder in the user's Downloads directory so a session account
 * can exchange files, and closes it again afterwards. Open creates the outgoing subfolder, grants
 * the local account modify rights, and replaces any share with the same name. Close removes the
 * share and the grant, and only logs a warning if that fails. Open and Close must be given the
 * same account name.
 */
using System;
using System.IO;
using RdpAssist.Client.Infrastructure;

namespace RdpAssist.Client.Host;

/// <summary>共享文件传输：开会话时起一个临时 SMB 共享文件夹，给会话账户修改权限，
/// 会话结束撤掉共享和权限。</summary>
public static class TransferShare
{
    public const string ShareName = "RdpAssist$";

    /// <summary>存放发给对方的文件的子文件夹</summary>
    public const string OutgoingFolder = "发给对方";

    public static string OutgoingPath => Path.Combine(Folder, OutgoingFolder);

    /// <summary>
    /// Builds a PowerShell single-quoted literal by doubling embedded quotes, so O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    internal static string Q(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>开共享：文件夹放在用户「下载」目录，注意权限走本机账户全名。</summary>
    public static void Open(string account)
    {
        Directory.CreateDirectory(OutgoingPath);
        // An existing share with this name is removed first, so that New-SmbShare does not fail on
        // the duplicate name.
        PowerShell.Run(
            $"$acct = $env:COMPUTERNAME + '\\' + {Q(account)}\n" +
            $"icacls {Q(Folder)} /grant ($acct + ':(OI)(CI)M') | Out-Null\n" +
            $"if (Get-SmbShare -Name {Q(ShareName)} -ErrorAction SilentlyContinue) {{ Remove-SmbShare -Name {Q(ShareName)} -Force }}\n" +
            $"New-SmbShare -Name {Q(ShareName)} -Path {Q(Folder)} -FullAccess $acct -Temporary | Out-Null", 60000);
        Log.Info($"文件传输共享已开启：{Folder}");
    }

    public static void Close(string account)
    {
        try
        {
            PowerShell.Run(
                $"if (Get-SmbShare -Name {Q(ShareName)} -ErrorAction SilentlyContinue) {{ Remove-SmbShare -Name {Q(ShareName)} -Force }}\n" +
                $"if (Test-Path {Q(Folder)}) {{ icacls {Q(Folder)} /remove ($env:COMPUTERNAME + '\\' + {Q(account)}) | Out-Null }}", 60000);
            Log.Info("文件传输共享已关闭");
        }
        catch (Exception ex) { Log.Warn($"关闭文件传输共享失败：{ex.Message}"); }
    }

    /// <summary>目标文件夹里已有同名文件 → 「(1)」、「(2)」续上</summary>
    public static string UniquePath(string folder, string fileName)
    {
        string name = Path.GetFileName(fileName);
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        string path = Path.Combine(folder, name);
        // If a.txt exists, this tries "a (1).txt", then "a (2).txt", and so on.
        for (int i = 1; File.Exists(path); i++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RdpAssist");
}
