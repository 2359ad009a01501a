/*
 * Builds a list of local environment check results (level, title, detail) and turns it into
 * copyable text. Run reads the OS edition from the registry, records the cloud status the caller
 * passes in and probes the session lock state. It then loads the stored configurator state, which
 * both CheckServices and CheckConfigurator use: when it is null, several items drop to Info or are
 * skipped. CheckServices parses tagged, pipe-separated lines from one PowerShell script.
 * CheckConfigurator compares registry values, looks up the temporary account and probes TCP 445 on
 * the addresses from SessionProbe.
 */
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using RdpAssist.Client.Infrastructure;

namespace RdpAssist.Client.Host;

/// <summary>
/// 本机环境自检：系统版本、云端连接、会话状态、服务、防火墙规则、网络类型和远程协助配置。
/// </summary>
public static class SelfCheck
{
    /// <summary>
    /// Format gives Ok, Warn and Fail their own tags, and Info or any other value gets the info
    /// tag.
    /// </summary>
    public enum Level { Ok, Warn, Fail, Info }

    public sealed record Item(Level Level, string Title, string Detail);

    /// <summary>
    /// Items are appended in a fixed order: system version, cloud, session,
    /// services/firewall/network, then configurator items. Exceptions in the service and account
    /// checks become Warn items, so those parts do not abort the run.
    /// </summary>
    public static List<Item> Run(bool cloudOnline, string cloudText)
    {
        var r = new List<Item>();

        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // A missing key or value gives "?" or empty text, not an exception.
            var edition = key?.GetValue("EditionID") as string ?? "?";
            var product = key?.GetValue("ProductName") as string ?? "";
            var build = key?.GetValue("CurrentBuild") as string ?? "";
            // Any non-null result marks Fail and adds the home-edition note to the detail.
            var unsupported = SystemConfigurator.Unsupported();
            Add(r, unsupported == null ? Level.Ok : Level.Fail, "系统版本",
                $"{product}（{edition}，内部版本 {build}）{(unsupported == null ? "" : "：家庭版不能被协助，只能协助别人")}");
        }

        Add(r, cloudOnline ? Level.Ok : Level.Fail, "云端连接", cloudText);

        var locked = SessionProbe.IsLocked();
        // locked is nullable. Only true gives Warn, and null (unknown) stays Ok with an "unknown"
        // note.
        Add(r, locked == true ? Level.Warn : Level.Ok, "当前会话",
            $"会话号 {SessionProbe.CurrentSessionId}，{(locked == null ? "锁屏状态未知" : locked == true ? "已锁屏（锁屏时不能被协助）" : "未锁屏")}");

        // Null means assistance is not enabled on this machine; both following checks branch on
        // it.
        var stored = SystemConfigurator.Load();
        CheckServices(r, stored);
        CheckConfigurator(r, stored);

        return r;
    }

    private static void CheckConfigurator(List<Item> r, SystemConfigurator.State? stored)
    {
        // The early return means the account and port 445 checks run only when state exists.
        if (stored == null) { Add(r, Level.Info, "远程协助", "本机未开启（只协助别人时不需要开启）"); return; }
        // A setting counts as wrong when its current DWORD differs from the expected value. For
        // example, two differing settings list both labels and give Fail.
        var wrong = SystemConfigurator.Settings
            .Where(e => SystemConfigurator.ReadDword(e.Key, e.Name) != e.Value)
            .Select(e => e.Label).ToList();
        Add(r, wrong.Count == 0 ? Level.Ok : Level.Fail, "远程协助配置",
            wrong.Count == 0 ? $"已开启（{stored.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}）"
                : "以下设置被改动（可能是组策略覆盖）：" + string.Join("、", wrong) + "。可以关闭后重新开启");

        // Any exception from the account lookup becomes one Warn item, and the port check still
        // runs.
        try
        {
            using var ctx = new PrincipalContext(ContextType.Machine);
            using var u = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, stored.AccountName);
            if (u == null) Add(r, Level.Warn, "临时账号", $"{stored.AccountName} 不存在（下次协助时会自动重建）");
            else
            {
                var lockedOut = u.IsAccountLockedOut();
                Add(r, lockedOut ? Level.Warn : Level.Ok, "临时账号",
                    $"{stored.AccountName}，{(u.Enabled == true ? "启用中" : "已禁用（正常，协助时才启用）")}"
                    + (lockedOut ? "，已被锁定（协助时会自动解锁）" : ""));
            }
        }
        catch (Exception e) { Add(r, Level.Warn, "临时账号", "无法检查：" + e.Message); }

        var addrs = SessionProbe.LanAddresses();
        // Addresses are tried one after another, each waiting up to 1500 ms, so three dead
        // addresses take about 4.5 s. Exceptions count as unreachable.
        var reachable = addrs.Where(a => {
            try { using var c = new TcpClient(); return c.ConnectAsync(a, 445).Wait(1500) && c.Connected; }
            catch { return false; }
        }).ToList();
        // The result is Fail when nothing is reachable, including when no addresses were found.
        Add(r, reachable.Count > 0 ? Level.Ok : Level.Fail, "文件共享端口 445",
            addrs.Length == 0 ? "没有找到局域网地址"
            : reachable.Count > 0 ? "可访问：" + string.Join("、", reachable)
            : "本机地址 " + string.Join("、", addrs) + " 的 445 端口不通");
    }

    private static void CheckServices(List<Item> r, SystemConfigurator.State? stored)
    {
        try
        {
            // One script emits svc|name|status|starttype, fw|name|enabled|profile and
            // net|alias|category lines. Each line is split on '|', and the length guards below
            // skip short rows.
            var rows = PowerShell.Run(
                """
                foreach ($s in 'TermService','LanmanServer') {
                  $svc = Get-Service $s -ErrorAction SilentlyContinue
                  'svc|{0}|{1}|{2}' -f $s, $(if ($svc) { $svc.Status } else { 'Missing' }), $(if ($svc) { $svc.StartType } else { '' })
                }
                Get-NetFirewallRule | Where-Object { $_.Name -like 'RemoteDesktop-Shadow-In-*' -or $_.Name -like 'FPS-SMB-In-*' -or $_.Name -like 'RemoteDesktop-UserMode-In-*' } |
                  ForEach-Object { 'fw|{0}|{1}|{2}' -f $_.Name, $_.Enabled, $_.Profile }
                Get-NetConnectionProfile | ForEach-Object { 'net|{0}|{1}' -f $_.InterfaceAlias, $_.NetworkCategory }
                """, 60000).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => l.Split('|')).ToList();

            // A missing service reports status Missing with an empty start type.
            foreach (var x in rows.Where(l => l[0] == "svc" && l.Length >= 4))
            {
                var label = x[1] == "TermService" ? "远程桌面服务（TermService）" : "文件共享服务（LanmanServer，影子会话需要）";
                // TermService stopped with no stored state gives Info. LanmanServer not running is
                // always Fail.
                var lvl = x[2] == "Running" ? Level.Ok
                    : stored == null && x[1] == "TermService" ? Level.Info   // 只协助别人时远程桌面服务通常是关的
                    : Level.Fail;
                Add(r, lvl, label, x[2] + "，启动类型 " + x[3]);
            }

            var fw = rows.Where(l => l[0] == "fw" && l.Length >= 4).ToList();
            // Enabled is compared case-insensitively to "True", and any other value counts as
            // disabled.
            var disabled = fw.Where(l => !l[2].Equals("True", StringComparison.OrdinalIgnoreCase)).Select(l => l[1]).ToList();
            // Without stored state only counts are reported. For example, 5 rules with 2 disabled
            // reads 5 total, 3 enabled.
            if (stored == null)
                Add(r, Level.Info, "防火墙规则", $"未开启远程协助，不检查（共 {fw.Count} 条相关规则，{fw.Count - disabled.Count} 条已启用）");
            else
                Add(r, disabled.Count == 0 ? Level.Ok : Level.Warn, "防火墙规则",
                    disabled.Count == 0 ? $"相关的 {fw.Count} 条规则都已启用" : "未启用：" + string.Join("、", disabled));

            foreach (var net in rows.Where(l => l[0] == "net" && l.Length >= 3))
            {
                // A public network warns only when assistance is enabled; otherwise it is Info.
                var pub = net[2] == "Public";
                Add(r, pub && stored != null ? Level.Warn : Level.Info, "网络类型：" + net[1],
                    pub ? "公用网络（Public）。如果对方连不上，请在 Windows 设置里把这个网络改为“专用网络”" : net[2]);
            }
        }
        catch (Exception e)
        {
            // Items added before the exception stay, and everything after it is replaced by this
            // single Warn.
            Add(r, Level.Warn, "服务和防火墙", "无法检查：" + e.Message);
        }
    }

    private static void Add(List<Item> r, Level l, string t, string d) => r.Add(new Item(l, t, d));

    /// <summary>把自检结果格式化为可复制的文本。</summary>
    public static string Format(IEnumerable<Item> items)
    {
        var sb = new StringBuilder();
        // The header holds a timestamp, the machine name and a three-part assembly version; a null
        // version leaves "v" empty.
        sb.AppendLine($"RDP 协助 自检  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Environment.MachineName}  v{typeof(SelfCheck).Assembly.GetName().Version?.ToString(3)}");
        sb.AppendLine();
        foreach (var i in items)
        {
            string tag = i.Level switch { Level.Ok => "[通过]", Level.Warn => "[注意]", Level.Fail => "[失败]", _ => "[信息]" };
            sb.AppendLine($"{tag} {i.Title}：{i.Detail}");
        }
        return sb.ToString();
    }
}

/// <summary>当前会话的状态探测。</summary>
public static class SessionProbe
{
    /// <summary>当前会话中的影子会话进程（rdpsa*）。</summary>
    public static IReadOnlyList<Process> ShadowAgents() =>
        Process.GetProcesses().Where(p =>
        {
            // Any exception while reading a process (for example, one that has exited) excludes
            // it.
            try { return p.SessionId == CurrentSessionId && p.ProcessName.StartsWith("rdpsa", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }).ToList();

    /// <summary>
    /// Each process is disposed after its kill attempt. Failures are logged and the loop continues.
    /// </summary>
    public static void KillShadowAgents()
    {
        foreach (var p in ShadowAgents())
        {
            using (p)
            {
                try { Log.Info($"结束影子会话进程 {p.ProcessName} ({p.Id})"); p.Kill(); }
                catch (Exception e) { Log.Warn($"结束 {p.ProcessName} 失败：{e.Message}"); }
            }
        }
    }

    /// <summary>
    /// This is the session of the running process, which ShadowAgents filters on.
    /// </summary>
    public static int CurrentSessionId => Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Null passes through when the lock state cannot be determined.
    /// </summary>
    public static bool? IsLocked() => Native.IsSessionLocked(CurrentSessionId);

    public static bool ShadowActive()
    {
        var agents = ShadowAgents();
        // Only the count is needed, so the handles are released at once.
        foreach (var p in agents) p.Dispose();
        return agents.Count > 0;
    }

    /// <summary>本机的 IPv4 地址（排除回环和链路本地，有 IPv4 网关的网卡排在前面）。</summary>
    public static string[] LanAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.GetIPProperties())
        .OrderByDescending(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
        .SelectMany(p => p.UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .Where(a => !a.StartsWith("127.") && !a.StartsWith("169.254."))
        .Distinct().ToArray();
}
