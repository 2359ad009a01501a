using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using RdpAssist.Client.Infrastructure;

namespace RdpAssist.Client.Host;

/// <summary>
/// 开启/关闭「被协助」：远程桌面和影子会话的注册表设置、防火墙规则、服务和隐藏的临时管理员账号。
/// 改动前的原值记在 system-state.json，关闭时按它还原。
/// </summary>
public static class SystemConfigurator
{
    public sealed class State
    {
        public string AccountName { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public List<SavedValue> Values { get; set; } = [];
        public List<string> EnabledRules { get; set; } = [];
        /// <summary>开启前是「禁用」启动类型、被改成可启动的服务。</summary>
        public List<string> DisabledServices { get; set; } = [];
    }

    /// <summary>A value under HKLM before Enable changed it; null means it was absent.</summary>
    public sealed record SavedValue(string Key, string Name, int? Original);

    /// <summary>Enable 写入的值；自检按 Label 列出被改动的项。</summary>
    internal static readonly (string Key, string Name, int Value, string Label)[] Settings =
    [
        (@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 0, "允许远程桌面"),
        (@"SYSTEM\CurrentControlSet\Control\Terminal Server", "AllowRemoteRPC", 1, "AllowRemoteRPC"),
        (@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "Shadow", 2, "影子会话策略"),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "LocalAccountTokenFilterPolicy", 1, "LocalAccountTokenFilterPolicy"),
    ];

    private const string UserListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const int Timeout = 60000;

    public static string? Unsupported()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return (k?.GetValue("EditionID") as string)?.StartsWith("Core", StringComparison.OrdinalIgnoreCase) == true
            ? "这台电脑是家庭版 Windows，不能被协助（只能协助别人）。"
            : null;
    }

    public static State? Load()
    {
        try
        {
            return File.Exists(AppPaths.SystemStateFile)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(AppPaths.SystemStateFile))
                : null;
        }
        catch (Exception ex)
        {
            Log.Warn("远程协助状态文件无法读取：" + ex.Message);
            return null;
        }
    }

    private static void Save(State s) => File.WriteAllText(AppPaths.SystemStateFile,
        JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));

    public static void Enable()
    {
        if (Load() != null) return;
        using (var ctx = new PrincipalContext(ContextType.Machine))
        {
            var state = new State { CreatedAt = DateTime.UtcNow };
            // A name already taken on this machine is never used, so Disable only ever deletes our own account.
            do state.AccountName = "RdpAssist" + RandomNumberGenerator.GetInt32(1000, 10000);
            while (Exists(ctx, state.AccountName));
            // The state is saved before each change it records, so a failure part-way can be undone
            // by Disable below.
            try
            {
                state.Values = Settings.Select(s => new SavedValue(s.Key, s.Name, ReadDword(s.Key, s.Name))).ToList();
                Save(state);
                foreach (var s in Settings) WriteDword(s.Key, s.Name, s.Value);

                state.EnabledRules = Lines(PowerShell.Run(
                    """
                    @(Get-NetFirewallRule | Where-Object { ($_.Name -like 'RemoteDesktop-Shadow-In-*' -or $_.Name -like 'FPS-SMB-In-*' -or $_.Name -like 'RemoteDesktop-UserMode-In-*') -and $_.Enabled -ne 'True' }) |
                      ForEach-Object { $_ | Enable-NetFirewallRule; $_.Name }
                    """, Timeout));
                Save(state);

                state.DisabledServices = Lines(PowerShell.Run(
                    """
                    foreach ($n in 'TermService','LanmanServer') {
                      $s = Get-Service $n
                      if ($s.StartType -eq 'Disabled') { Set-Service $n -StartupType $(if ($n -eq 'TermService') { 'Manual' } else { 'Automatic' }); $n }
                      if ($s.Status -ne 'Running') { Start-Service $n }
                    }
                    """, Timeout));
                Save(state);

                CreateAccount(ctx, state.AccountName, RandomPassword(), false);
                Log.Info($"远程协助已开启：临时账号 {state.AccountName}，启用了 {state.EnabledRules.Count} 条防火墙规则");
            }
            catch (Exception ex)
            {
                Log.Warn("开启远程协助中途失败，还原已做的改动：" + ex.Message);
                try { Disable(); } catch (Exception e2) { Log.Error("还原失败", e2); }
                throw;
            }
        }
    }

    public static void Disable()
    {
        var state = Load();
        if (state == null) return;
        using (var ctx = new PrincipalContext(ContextType.Machine))
        using (var u = Find(ctx, state.AccountName))
            u?.Delete();
        using (var k = Registry.LocalMachine.OpenSubKey(UserListKey, true))
            k?.DeleteValue(state.AccountName, false);
        foreach (var v in state.Values) WriteDword(v.Key, v.Name, v.Original);
        if (state.EnabledRules.Count > 0)
            PowerShell.Run("Disable-NetFirewallRule -Name " + string.Join(",", state.EnabledRules.Select(TransferShare.Q))
                           + " -ErrorAction SilentlyContinue", Timeout);
        foreach (var n in state.DisabledServices)
            PowerShell.Run($"Stop-Service {TransferShare.Q(n)} -Force -ErrorAction SilentlyContinue; Set-Service {TransferShare.Q(n)} -StartupType Disabled", Timeout);
        File.Delete(AppPaths.SystemStateFile);
        Log.Info($"远程协助已关闭：删除临时账号 {state.AccountName}，系统设置已还原");
    }

    public static string ReadyAccount(State state)
    {
        var password = RandomPassword();
        using var ctx = new PrincipalContext(ContextType.Machine);
        var u = Find(ctx, state.AccountName);
        if (u == null)
        {
            Log.Warn($"临时账号 {state.AccountName} 不存在，重新创建");
            CreateAccount(ctx, state.AccountName, password, true);
            return password;
        }
        using (u)
        {
            if (u.IsAccountLockedOut()) u.UnlockAccount();
            u.SetPassword(password);
            u.Enabled = true;
            u.Save();
        }
        return password;
    }

    public static void DisableAccount(State state)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        using var u = Find(ctx, state.AccountName);
        if (u == null) return;
        u.Enabled = false;
        u.Save();
    }

    /// <summary>
    /// 开机启动。程序要求管理员权限，Run 键启动不了它，所以用「最高权限」的登录计划任务。
    /// </summary>
    public static void SetAutoStart(bool enabled)
    {
        // Register-ScheduledTask rather than schtasks: its settings lift the default 72-hour run
        // limit and the battery rules, which would otherwise stop or skip a program that stays open.
        PowerShell.Run(enabled
            ? "$u = [Security.Principal.WindowsIdentity]::GetCurrent().Name\n"
              + $"Register-ScheduledTask -TaskName 'RdpAssist' -Force -Action (New-ScheduledTaskAction -Execute {TransferShare.Q(Environment.ProcessPath!)}) "
              + "-Trigger (New-ScheduledTaskTrigger -AtLogOn -User $u) "
              + "-Principal (New-ScheduledTaskPrincipal -UserId $u -LogonType Interactive -RunLevel Highest) "
              + "-Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit ([TimeSpan]::Zero)) | Out-Null"
            : "if (Get-ScheduledTask -TaskName 'RdpAssist' -ErrorAction SilentlyContinue) { Unregister-ScheduledTask -TaskName 'RdpAssist' -Confirm:$false }",
            Timeout);
        Log.Info(enabled ? "已设置开机启动" : "已取消开机启动");
    }

    private static void CreateAccount(PrincipalContext ctx, string name, string password, bool enabled)
    {
        using (var u = new UserPrincipal(ctx, name, password, enabled)
               {
                   PasswordNeverExpires = true,
                   Description = "RDP 协助的临时账号，关闭远程协助时自动删除",
               })
        {
            u.Save();
            using var admins = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, AdministratorsSid)
                               ?? throw new InvalidOperationException("找不到本机管理员组");
            admins.Members.Add(u);
            admins.Save();
        }
        // 0 hides the account from the logon screen.
        using var k = Registry.LocalMachine.CreateSubKey(UserListKey);
        k.SetValue(name, 0, RegistryValueKind.DWord);
    }

    private static UserPrincipal? Find(PrincipalContext ctx, string name) =>
        UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name);

    private static bool Exists(PrincipalContext ctx, string name)
    {
        using var u = Find(ctx, name);
        return u != null;
    }

    /// <summary>24 random characters holding upper and lower case, digits and symbols.</summary>
    private static string RandomPassword()
    {
        const string symbols = "!#%+-=?@_";
        while (true)
        {
            var p = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789" + symbols, 24);
            if (p.Any(char.IsUpper) && p.Any(char.IsLower) && p.Any(char.IsDigit) && p.IndexOfAny(symbols.ToCharArray()) >= 0)
                return p;
        }
    }

    internal static int? ReadDword(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        return k?.GetValue(name) is int v ? v : null;
    }

    /// <summary>Writes a DWORD under HKLM, creating the key; null deletes the value.</summary>
    internal static void WriteDword(string key, string name, int? value)
    {
        if (value is int v)
        {
            using var k = Registry.LocalMachine.CreateSubKey(key);
            k.SetValue(name, v, RegistryValueKind.DWord);
        }
        else
        {
            using var k = Registry.LocalMachine.OpenSubKey(key, true);
            k?.DeleteValue(name, false);
        }
    }

    private static List<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
