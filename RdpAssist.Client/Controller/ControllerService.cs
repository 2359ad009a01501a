/*
 * Runs the requesting side of a remote assistance session. ConnectAsync sends a request carrying
 * an ephemeral public key and waits up to 60 seconds for the peer's credential envelope, which the
 * ServerLink CredentialReady event delivers. It then decrypts the envelope, finds a reachable
 * address, logs in and stores credentials before handing the session to RunAsync, which launches
 * and watches mstsc. Server end notices and peer commands arrive as ServerLink events and act on
 * the shared _pending, _waiting and _active state. Hosts are recorded in a file before credentials
 * are written, so Recover can clean them up after an unexpected exit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Client.Net;
using RdpAssist.Shared;

namespace RdpAssist.Client.Controller;

/// <summary>
/// 发起方（控制端）的全部协助逻辑：发起请求 → 拿凭据 → 打开远程窗口 → 适时清理。
/// 不依赖界面；界面通过几个事件接线。
/// </summary>
public sealed class ControllerService
{
    private readonly ServerLink _link;
    /// <summary>
    /// Maps a session id to the source that the CredentialReady handler completes. An entry exists
    /// only while ConnectAsync waits, and its removal tells ConnectAsync that the session ended
    /// after credentials arrived.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<CredentialEnvelope>> _waiting = new();
    private Guid _pending;                 // 已发出请求、尚未开始的会话（取消用）
    /// <summary>
    /// The session whose mstsc window RunAsync owns, or null. ConnectAsync sets it and RunAsync's
    /// finally clears it.
    /// </summary>
    private Active? _active;

    /// <summary>进行中的协助状态（界面的悬浮窗用；null = 没有）。</summary>
    public event Action<ControllerSessionView?>? StateChanged;

    /// <summary>
    /// 连接过程里需要告诉用户的事（对方拒绝、没响应……），
    /// 可选附带一个文件路径，界面据此显示成可点击打开的链接。
    /// </summary>
    public event Action<string, string?>? Notice;

    public ControllerService(ServerLink link)
    {
        _link = link;
        _link.CredentialReady += m =>
        {
            // A credential for a session nobody waits on is dropped, and TrySetResult ignores a
            // second delivery.
            if (_waiting.TryGetValue(m.SessionId, out var tcs)) tcs.TrySetResult(m.Envelope);
        };
        _link.SessionUpdate += OnSessionUpdate;
        // Fire-and-forget is used here because OnPeerCommandAsync catches its own exceptions and
        // reports them through Notice.
        _link.PeerCommand += m => _ = OnPeerCommandAsync(m);
    }

    /// <summary>
    /// True from the moment a session id is returned until RunAsync finishes, so a second
    /// ConnectAsync is refused.
    /// </summary>
    public bool Busy => _pending != Guid.Empty || _active != null;

    /// <param name="deviceCode">对方的设备码</param>
    /// <param name="secret">对方给出的口令</param>
    /// <param name="progress">实时进度文字</param>
    public async Task ConnectAsync(string deviceCode, string secret, Action<string> progress)
    {
        if (Busy) throw new InvalidOperationException("已有一个协助在进行中");
        // CredentialCrypto.Open needs this key, and it is disposed when ConnectAsync returns,
        // whether or not the call succeeds.
        using var ephemeral = new EphemeralKey();

        progress("正在发送请求…");
        var result = await _link.ConnectAsync(new ConnectRequest(VerifyCode.NormalizeDeviceCode(deviceCode), secret.Trim(), ephemeral.PublicKey));
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "连接失败");
        var sessionId = result.SessionId;
        _pending = sessionId;

        // RunContinuationsAsynchronously keeps ConnectAsync from resuming inline on the event
        // handler that completes the waiter.
        var waiter = new TaskCompletionSource<CredentialEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered only after a session id comes back, and a credential arriving
        // before that finds no entry and is dropped.
        _waiting[sessionId] = waiter;

        try
        {
            progress("等待对方同意…");

            // 最多等 60 秒；不只靠服务器的推送，到时自己结束会话。
            var decisionWait = Task.Delay(TimeSpan.FromSeconds(60));
            // If the delay wins, the waiter's entry is still removed in finally, so a late
            // credential is ignored.
            if (await Task.WhenAny(waiter.Task, decisionWait) == decisionWait)
            {
                await SafeEnd(sessionId, EndReason.NoResponse);
                throw new InvalidOperationException("对方没有响应");
            }
            // The task has already finished, and awaiting it rethrows the DescribeEnd message if
            // OnSessionUpdate ended the session.
            var envelope = await waiter.Task;
            var package = CredentialCrypto.Open(ephemeral, sessionId, envelope, DateTimeOffset.UtcNow);

            progress("对方已同意，正在连接…");
            // Null means no address accepted a connection on port 445 within the probe time.
            var host = await PickReachableAsync(package.Addresses) ?? throw new InvalidOperationException($"无法访问对方电脑（{string.Join("、", package.Addresses)}）：请确认两台电脑在同一局域网");
            Log.Info($"会话 {sessionId}：使用地址 {host}，影子会话号 {package.ShadowSessionId}，{(package.ViewOnly ? "只能看" : "可以操作")}");

            // 登录对方电脑。
            var user = host + @"\" + package.UserName;
            RememberCleanup(host);           // 先记下来：就算下面出问题、当作崩溃，重启后也能清掉这台电脑的连接和凭据
            // Any existing connection to the host is dropped first, so the temporary account's
            // login is the one in use.
            Native.CancelIpcConnection(host);
            var rc = Native.AddIpcConnection(host, user, package.Password);
            // A nonzero Win32 code becomes a readable message, and the finally then reports
            // ConnectFailed.
            if (rc != 0) throw new InvalidOperationException(DescribeNetError(rc));
            // The login is stored twice, once under the host and once under TERMSRV/host, and
            // Cleanup deletes the same two targets.
            Native.WriteCredential(Native.CredTypeDomainPassword, host, user, package.Password);
            Native.WriteCredential(Native.CredTypeGeneric, "TERMSRV/" + host, user, package.Password);

            var active = new Active(sessionId, host, package);
            _active = active;
            // Busy stays true from here on through _active instead of _pending.
            _pending = Guid.Empty;
            // Ended while the host was probed or logged into: the waiter is gone, so no window opens.
            if (!_waiting.ContainsKey(sessionId))
            {
                _active = null;
                Cleanup(host);
                throw new InvalidOperationException("会话已结束");
            }
            // RunAsync runs detached and from now on owns cleanup and the final end report.
            _ = RunAsync(active);

            progress(package.ViewOnly ? "已连接（对方设置为只能看）" : "已连接，关闭远程窗口即结束协助");
        }
        finally
        {
            _waiting.TryRemove(sessionId, out _);
            // This is skipped only when RunAsync took over the session. Every other exit, such as
            // timeout, decline, an unreachable host or a failed login, reports ConnectFailed, and
            // on timeout this follows the NoResponse report.
            if (_active is null || _active.Id != sessionId)
            {
                _pending = Guid.Empty;
                await SafeEnd(sessionId, EndReason.ConnectFailed);
            }
        }
    }

    /// <summary>
    /// 启动并盯住远程窗口（mstsc）进程。
    /// 窗口关了（或点“结束协助”）就清理；
    /// 对方改了模式，就按新模式再打开一次。
    /// </summary>
    private async Task RunAsync(Active a)
    {
        var reported = false;    // 确认连上了就告诉后台一次，让会话由“等对方接入”变成“已进入”
        try
        {
            // Ending is set by Stop or by a server end, in both cases before mstsc is killed.
            while (!a.Ending)
            {
                // Relaunch is reset on each launch, so a kill that is not a mode change ends the
                // loop.
                a.Relaunch = false;
                var arg = $"/v:{a.Host} /shadow:{a.Package.ShadowSessionId}{(a.ViewOnly ? "" : " /control")} /noConsentPrompt";
                var psi = new ProcessStartInfo("mstsc.exe", arg) { UseShellExecute = false };
                var p = Process.Start(psi) ?? throw new InvalidOperationException("无法启动远程桌面程序 mstsc");
                a.Mstsc = p;
                RaiseState();
                Log.Info($"会话 {a.Id}：mstsc 已启动 (pid {p.Id}) {arg}");

                if (!reported)
                {
                    // 撑了几秒还在就算连上了。
                    await Task.WhenAny(p.WaitForExitAsync(), Task.Delay(4000));
                    // If mstsc exits within 4 seconds, nothing is reported, and after a relaunch
                    // the check runs again until it succeeds once.
                    if (!p.HasExited)
                    {
                        reported = true;
                        // A failed report is ignored so the window keeps running.
                        try { await _link.ReportConnectedAsync(a.Id); } catch { }
                    }
                }

                await p.WaitForExitAsync();
                Log.Info($"会话 {a.Id}：mstsc 已退出（代码 {p.ExitCode}）{(a.Relaunch ? "，按新模式重新打开" : "")}");
                p.Dispose();
                a.Mstsc = null;
                // Any exit without Relaunch ends the session, whether the user closed the window
                // or Stop or a server end killed it.
                if (!a.Relaunch) break;
                await Task.Delay(800);      // 稍等再重新打开
            }
        }
        catch (Exception ex)
        {
            Log.Error($"会话 {a.Id} 远程窗口出错", ex);
            // ??= keeps an end text that OnSessionUpdate already set.
            a.EndText ??= "远程窗口出错：" + ex.Message;
        }
        finally
        {
            // This runs on every exit, including a failed Process.Start. _active is cleared before
            // SafeEnd and the null StateChanged, so Busy is false when the UI hears the session is
            // over.
            Cleanup(a.Host);
            _active = null;
            await SafeEnd(a.Id, EndReason.ControllerLeft);
            StateChanged?.Invoke(null);
            Notice?.Invoke(a.EndText ?? "协助已结束", null);
        }
    }

    /// <summary>
    /// Marks the session as ending and kills mstsc, and RunAsync then cleans up. It does nothing
    /// while a request is still pending in ConnectAsync.
    /// </summary>
    public void Stop()
    {
        var a = _active;
        if (a is null) return;
        a.Ending = true;
        try { a.Mstsc?.Kill(); } catch { }
    }

    /// <summary>
    /// 发文件给对方：复制到对方电脑的共享目录，对方在“下载\RdpAssist”文件夹里看得到。
    /// </summary>
    public async Task SendFileAsync(string path)
    {
        var a = _active;
        if (a is null || a.Package.FileShare is null) throw new InvalidOperationException("本次协助不能传文件");

        // The destination is a UNC path on the peer's share, and UniquePath chooses a name there.
        var dest = TransferShare.UniquePath(a.ShareRoot, path);
        await Task.Run(() => File.Copy(path, dest));
        var name = Path.GetFileName(dest);
        await _link.SendPeerCommandAsync(a.Id, "file-offer", name);   // 复制完成后再告诉对方
        Log.Info("已发送文件 " + name);
        Notice?.Invoke("已发送：" + name + "（在对方的“下载\\RdpAssist”文件夹）", null);
    }

    private void OnSessionUpdate(SessionUpdateMessage m)
    {
        // Only Ended updates are handled, and all other states are ignored.
        if (m.State != SessionState.Ended) return;
        // A session still waiting for credentials fails its waiter, so ConnectAsync reports why it
        // ended. Once credentials arrived the waiter is only removed, and ConnectAsync checks for
        // that before it opens the window.
        if (_waiting.TryRemove(m.SessionId, out var tcs)
            && tcs.TrySetException(new InvalidOperationException(DescribeEnd(m))))
            return;
        if (_active is { } a && a.Id == m.SessionId)
        {
            Log.Info($"会话 {m.SessionId} 已被结束（{m.Reason}），关闭 mstsc");
            a.EndText = DescribeEnd(m);
            a.Ending = true;
            try { a.Mstsc?.Kill(); } catch { }
        }
    }

    /// <summary>处理对方发来的指令：切换只能看 / 可以操作、发来文件、确认收到文件。</summary>
    private async Task OnPeerCommandAsync(PeerCommandMessage m)
    {
        // Commands for another session, or ones that arrive while no window is open, are dropped.
        if (_active is not { } a || a.Id != m.SessionId) return;
        try
        {
            switch (m.Command)
            {
                case "view-only":
                {
                    // Any argument other than "1" means control is allowed.
                    var viewOnly = m.Arg == "1";
                    if (viewOnly == a.ViewOnly) break;       // 模式没变，忽略
                    a.ViewOnly = viewOnly;
                    Notice?.Invoke(viewOnly ? "对方已设置为只能看，正在重新打开远程窗口…" : "对方已允许操作，正在重新打开远程窗口…", null);
                    // Relaunch must be set before the kill so RunAsync reopens the window instead
                    // of ending.
                    a.Relaunch = true;
                    try { a.Mstsc?.Kill(); } catch { }       // 重新打开一次窗口，新模式自动生效
                    break;
                }
                case "file-offer" when m.Arg is not null && a.Package.FileShare is not null:
                {
                    // 对方发来文件：从共享目录的“发给对方”里取，放到下载\RdpAssist
                    var name = Path.GetFileName(m.Arg);
                    // Only the name part of the peer's argument is used, joined under the share's
                    // outgoing folder.
                    var source = Path.Combine(a.ShareRoot, TransferShare.OutgoingFolder, name);
                    Directory.CreateDirectory(ReceiveFolder);
                    var dest = TransferShare.UniquePath(ReceiveFolder, name);
                    Notice?.Invoke("正在接收：" + name + "…", null);
                    await Task.Run(() => File.Copy(source, dest));
                    Log.Info("已接收文件 " + name);
                    // Passing dest makes the notice a link to the received file.
                    Notice?.Invoke("已收到：" + Path.GetFileName(dest), dest);
                    // The peer receives the original name as a file-received command.
                    await _link.SendPeerCommandAsync(a.Id, "file-received", name);
                    break;
                }
                case "file-received" when m.Arg is not null:
                    Notice?.Invoke("对方已收到：" + Path.GetFileName(m.Arg), null);       // 我们传的文件，对方确认了
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("处理对方指令 " + m.Command + " 失败：" + ex.Message);
            Notice?.Invoke("操作失败：" + ex.Message, null);
        }
    }

    private void RaiseState()
    {
        // The view is raised only while a session is active, and RunAsync's finally sends the null
        // view.
        if (_active is { } a) StateChanged?.Invoke(new ControllerSessionView(a.Package.MachineName, a.ViewOnly, a.Package.FileShare is not null));
    }

    /// <summary>从对方收到的文件放在本机 用户目录\Downloads\RdpAssist，第一次接收时才创建。</summary>
    public static string ReceiveFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RdpAssist");

    /// <summary>
    /// Holds the open session's state, which RunAsync, Stop, OnSessionUpdate and OnPeerCommandAsync
    /// share.
    /// </summary>
    private sealed class Active(Guid id, string host, CredentialPackage pkg)
    {
        public Guid Id { get; } = id;
        public string Host { get; } = host;
        public CredentialPackage Package { get; } = pkg;
        public string ShareRoot => @"\\" + Host + @"\" + Package.FileShare;
        public bool ViewOnly { get; set; } = pkg.ViewOnly;   // 可变：对方先后改模式会让我们的窗口跟着切换
        public Process? Mstsc { get; set; }
        /// <summary>
        /// Set by a mode change so that the next mstsc exit reopens the window once.
        /// </summary>
        public bool Relaunch { get; set; }
        public bool Ending { get; set; }
        public string? EndText { get; set; }
    }

    /// <summary>
    /// Unlisted reasons fall back to the server's detail text, or else to the raw reason name.
    /// </summary>
    public static string DescribeEnd(SessionUpdateMessage m) => m.Reason switch
    {
        EndReason.PeerDeclined => "对方拒绝了协助请求",
        EndReason.PeerBusy => m.Detail ?? "对方电脑当前不能被协助",
        EndReason.NoResponse => "对方没有响应",
        EndReason.Expired => "连接超时",
        EndReason.PeerOffline => "对方已离线",
        EndReason.PeerEnded => "对方结束了协助",
        EndReason.Admin => "管理员结束了本次协助",
        _ => m.Detail ?? $"会话已结束（{m.Reason}）",
    };

    /// <summary>
    /// Maps Win32 codes returned by AddIpcConnection, and unlisted codes show the number.
    /// </summary>
    private static string DescribeNetError(int rc) => rc switch
    {
        5 => "对方电脑拒绝访问（5）",
        53 => "找不到对方电脑（53）：请检查网络和对方防火墙",
        67 => "对方电脑的文件共享服务不可用（67）",
        1219 => "本机已用其他账号连接了对方电脑（1219），请注销后重试",
        1326 => "临时账号认证失败（1326）",
        1909 => "对方的临时账号被锁定（1909）",
        _ => $"连接对方电脑失败（错误 {rc}）",
    };

    /// <summary>
    /// 同时试连对方的各个地址，返回按给出顺序第一个能连上的；都不通时返回 null。
    /// </summary>
    private static async Task<string?> PickReachableAsync(string[] addresses) =>
        (await Task.WhenAll(addresses.Select(async a =>
        {
            // 连文件共享端口 445，1.5 秒连不上就算不通。
            try
            {
                // All addresses are probed at once, so the check takes about 1.5 seconds at most.
                // FirstOrDefault keeps the given order, so if both [A, B] answer, A wins even when
                // B answered first.
                using var probe = new TcpClient();
                using var cts = new CancellationTokenSource(1500);
                await probe.ConnectAsync(a, 445, cts.Token);
                return a;
            }
            catch { return null; }
        }))).FirstOrDefault(r => r is not null);

    /// <summary>断开与对方电脑的连接，并删掉过程中写进本机的凭据。</summary>
    private static void Cleanup(string host)
    {
        // Recover also calls this for hosts left over from an earlier run.
        Native.CancelIpcConnection(host);
        Native.DeleteCredential(Native.CredTypeDomainPassword, host);
        Native.DeleteCredential(Native.CredTypeGeneric, "TERMSRV/" + host);
        ForgetCleanup(host);
        Log.Info("已清理 " + host + " 的连接和凭据");
    }

    // 还没清理的电脑记在文件里；程序意外退出后，下次启动由 Recover 清掉。

    private static void RememberCleanup(string host)
    {
        // Duplicates are skipped, and the whole list is rewritten each time.
        var list = LoadCleanup();
        if (!list.Contains(host)) list.Add(host);
        File.WriteAllText(AppPaths.ControllerCleanupFile, JsonSerializer.Serialize(list));
    }

    private static void ForgetCleanup(string host)
    {
        var list = LoadCleanup();
        // The file is rewritten only when the host was listed.
        if (list.Remove(host)) File.WriteAllText(AppPaths.ControllerCleanupFile, JsonSerializer.Serialize(list));
    }

    private static List<string> LoadCleanup()
    {
        // A missing, unreadable or malformed file gives an empty list.
        try { return File.Exists(AppPaths.ControllerCleanupFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AppPaths.ControllerCleanupFile)) ?? [] : []; }
        catch { return []; }
    }

    public static void Recover()
    {
        // Each Cleanup removes its host from the file, so a full pass leaves the list empty.
        foreach (var host in LoadCleanup())
        {
            Log.Warn("清理上次遗留的连接 " + host);
            Cleanup(host);
        }
    }

    /// <summary>告诉后台会话结束；失败只记日志，不往外抛。</summary>
    private async Task SafeEnd(Guid id, EndReason reason)
    {
        try { await _link.EndSessionAsync(id, reason); }
        catch (Exception ex) { Log.Warn("上报结束失败：" + ex.Message); }
    }
}
