using RdpAssist.Client.Infrastructure;
using RdpAssist.Client.Net;
using RdpAssist.Shared;

namespace RdpAssist.Client.Host;

/// <summary>协助浮窗里的一行：谁在协助、从哪里、是否只能看。</summary>
public sealed record HostSessionView(Guid Id, string ControllerName, string ControllerAddress, bool ViewOnly);

/// <summary>
/// 被控方（被协助的一方）的全部逻辑：收请求 → 征求同意 → 准备临时账号和共享 → 发凭据 → 会话结束后还原。
/// 不依赖界面；界面通过几个回调接线。
/// </summary>
public sealed class HostService
{
    private readonly ServerLink _link;
    private readonly Func<HostSettings> _settings;
    private readonly Lock _gate = new();
    private readonly List<HostSessionView> _sessions = [];
    private readonly HashSet<Guid> _sharing = [];                                   // 可以传文件的会话
    private readonly Dictionary<Guid, CancellationTokenSource> _pending = [];       // 正在答复的请求
    // Readying and restoring the account run one at a time, so an accept never races a teardown.
    private readonly SemaphoreSlim _setup = new(1, 1);
    private SystemConfigurator.State? _state;   // 本轮协助已启用的临时账号；null = 没有
    private string? _password;                  // 本轮的密码，后来的会话沿用
    private bool _shareOpen;

    public Func<IncomingRequest, bool, CancellationToken, Task<ConsentChoice>>? AskConsent { get; init; }
    public Action<IReadOnlyList<HostSessionView>>? SessionsChanged { get; init; }
    /// <summary>没有会话也没有待答复的请求了（每次请求或协助之后）。</summary>
    public Action? AllFinished { get; init; }
    /// <summary>要告诉用户的事，可带一个可打开的文件路径。</summary>
    public Action<string, string?>? Notice { get; init; }

    public HostService(ServerLink link, Func<HostSettings> settings)
    {
        _link = link;
        _settings = settings;
        _link.IncomingRequest += r => _ = OnRequestAsync(r);
        _link.SessionUpdate += OnSessionUpdate;
        _link.PeerCommand += m => _ = OnPeerCommandAsync(m);
    }

    public static bool Enabled => SystemConfigurator.Load() is not null;

    public bool Busy { get { lock (_gate) return _sessions.Count > 0 || _pending.Count > 0; } }

    private async Task OnRequestAsync(IncomingRequest req)
    {
        var id = req.SessionId;
        var s = _settings();
        if (!s.StayOnlineWhenLocked && SessionProbe.IsLocked() == true)
        {
            Log.Info($"会话 {id}：本机已锁屏，拒绝 {req.ControllerName} 的请求");
            await SafeReject(id, EndReason.PeerBusy, "对方电脑已锁屏，暂时不能被协助");
            RaiseIfIdle();
            return;
        }
        using var cts = new CancellationTokenSource();
        lock (_gate) _pending[id] = cts;
        var held = false;
        try
        {
            var choice = req.ByLongPassword && s.LongPasswordNoConsent
                ? (s.DefaultViewOnly ? ConsentChoice.ViewOnly : ConsentChoice.Control)
                : AskConsent is { } ask ? await ask(req, s.DefaultViewOnly, cts.Token) : ConsentChoice.Reject;
            if (choice == ConsentChoice.Reject)
            {
                Log.Info($"会话 {id}：拒绝了 {req.ControllerName} 的请求");
                await SafeReject(id, EndReason.PeerDeclined, "对方拒绝了协助请求");
                return;
            }
            await _setup.WaitAsync();
            held = true;
            await AcceptAsync(req, choice == ConsentChoice.ViewOnly, s.AllowFileTransfer, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Error($"会话 {id}：开始协助失败", ex);
            await SafeReject(id, EndReason.PeerBusy, "对方电脑无法开始协助：" + ex.Message);
            if (held) await TearDownIfIdleAsync();
        }
        finally
        {
            if (held) _setup.Release();
            lock (_gate) _pending.Remove(id);
            RaiseIfIdle();
        }
    }

    /// <summary>准备账号（本轮第一次）和共享，把凭据密封后交给云端，再把会话列出来。调用方持有 _setup。</summary>
    private async Task AcceptAsync(IncomingRequest req, bool viewOnly, bool allowFiles, CancellationToken ct)
    {
        var id = req.SessionId;
        // The state is kept before the account is touched, so a half-done ready is still undone.
        var state = _state ??= SystemConfigurator.Load() ?? throw new InvalidOperationException("本机未开启远程协助");
        _password ??= await Task.Run(() => SystemConfigurator.ReadyAccount(state));
        if (allowFiles && !_shareOpen)
        {
            _shareOpen = true;
            await Task.Run(() => TransferShare.Open(state.AccountName));
        }
        var package = new CredentialPackage(id, DateTimeOffset.UtcNow.AddSeconds(120).ToUnixTimeSeconds(),
            Environment.MachineName, SessionProbe.LanAddresses(), SessionProbe.CurrentSessionId,
            state.AccountName, _password, viewOnly, allowFiles ? TransferShare.ShareName : null!);
        if (!await _link.SubmitCredentialAsync(id, CredentialCrypto.Seal(package, req.ControllerPublicKey)))
            throw new InvalidOperationException("云端没有接受凭据");
        // Checked under the same lock that OnSessionUpdate uses, so an end arriving now is never lost.
        lock (_gate)
        {
            ct.ThrowIfCancellationRequested();
            _sessions.Add(new HostSessionView(id, req.ControllerName, req.ControllerAddress, viewOnly));
            if (allowFiles) _sharing.Add(id);
        }
        Log.Info($"会话 {id}：{req.ControllerName}（{req.ControllerAddress}）开始协助，{(viewOnly ? "只能看" : "可以操作")}");
        RaiseSessions();
        Notice?.Invoke($"{req.ControllerName} 正在协助你的电脑", null);
    }

    private void OnSessionUpdate(SessionUpdateMessage m)
    {
        if (m.State != SessionState.Ended) return;
        bool listed;
        lock (_gate)
        {
            // A request still being answered closes its consent window.
            if (_pending.TryGetValue(m.SessionId, out var cts)) cts.Cancel();
            listed = _sessions.Any(s => s.Id == m.SessionId);
        }
        if (listed) _ = EndAsync(m.SessionId, report: false);
    }

    /// <summary>断开一个会话，或 null 断开全部。</summary>
    public Task DisconnectAsync(Guid? id = null) => EndAsync(id, report: true);

    private async Task EndAsync(Guid? id, bool report)
    {
        try
        {
            List<HostSessionView> gone;
            lock (_gate)
            {
                gone = _sessions.Where(s => id is null || s.Id == id).ToList();
                _sessions.RemoveAll(gone.Contains);
                _sharing.ExceptWith(gone.Select(s => s.Id));
            }
            if (gone.Count == 0) return;
            foreach (var s in gone)
            {
                Log.Info($"会话 {s.Id}：{s.ControllerName} 的协助已结束{(report ? "（本机断开）" : "")}");
                if (report)
                {
                    try { await _link.EndSessionAsync(s.Id, EndReason.PeerEnded); }
                    catch (Exception ex) { Log.Warn("上报结束失败：" + ex.Message); }
                }
                Notice?.Invoke(report ? $"已断开 {s.ControllerName}" : $"{s.ControllerName} 结束了协助", null);
            }
            RaiseSessions();
            await _setup.WaitAsync();
            try { await TearDownIfIdleAsync(); }
            finally { _setup.Release(); }
            RaiseIfIdle();
        }
        catch (Exception ex) { Log.Error("结束协助失败", ex); }
    }

    /// <summary>没有会话了：结束影子会话，关共享，停用账号。调用方持有 _setup。</summary>
    private async Task TearDownIfIdleAsync()
    {
        lock (_gate) if (_sessions.Count > 0) return;
        if (_state is not { } state) return;
        var share = _shareOpen;
        _state = null;
        _password = null;
        _shareOpen = false;
        await Task.Run(() => Restore(state, share));
    }

    private static void Restore(SystemConfigurator.State state, bool share)
    {
        try { SessionProbe.KillShadowAgents(); }
        catch (Exception ex) { Log.Warn("结束影子会话失败：" + ex.Message); }
        if (share) TransferShare.Close(state.AccountName);
        try { SystemConfigurator.DisableAccount(state); }
        catch (Exception ex) { Log.Error("停用临时账号失败", ex); }
    }

    /// <summary>把上次异常退出留下的影子会话、共享和启用的账号还原；什么都没留下时不做事。</summary>
    public static void Recover()
    {
        if (SystemConfigurator.Load() is { } state) Restore(state, share: true);
    }

    public async Task SetViewOnlyAsync(Guid? id, bool viewOnly)
    {
        HostSessionView[] targets;
        lock (_gate) targets = _sessions.Where(s => id is null || s.Id == id).ToArray();
        foreach (var t in targets)
        {
            try { await _link.SendPeerCommandAsync(t.Id, "view-only", viewOnly ? "1" : "0"); }
            catch (Exception ex)
            {
                Log.Warn("切换模式失败：" + ex.Message);
                Notice?.Invoke("切换失败：" + ex.Message, null);
                continue;
            }
            lock (_gate)
            {
                var i = _sessions.FindIndex(s => s.Id == t.Id);
                if (i >= 0) _sessions[i] = _sessions[i] with { ViewOnly = viewOnly };
            }
        }
        RaiseSessions();
    }

    /// <summary>发文件给对方：放进共享的「发给对方」文件夹，再告诉每个能传文件的控制方。</summary>
    public async Task SendFileAsync(string path)
    {
        Guid[] targets;
        lock (_gate) targets = [.. _sharing];
        if (targets.Length == 0) throw new InvalidOperationException("当前协助不能传文件");
        var dest = await Task.Run(() =>
        {
            Directory.CreateDirectory(TransferShare.OutgoingPath);
            var d = TransferShare.UniquePath(TransferShare.OutgoingPath, path);
            File.Copy(path, d);
            return d;
        });
        var name = Path.GetFileName(dest);
        foreach (var id in targets) await _link.SendPeerCommandAsync(id, "file-offer", name);
        Log.Info("已发送文件 " + name);
        Notice?.Invoke("已发送：" + name, null);
    }

    /// <summary>控制方发来的文件通知：文件已在共享根目录（下载\RdpAssist），或它确认收到了我们的文件。</summary>
    private async Task OnPeerCommandAsync(PeerCommandMessage m)
    {
        lock (_gate) if (!_sessions.Any(s => s.Id == m.SessionId)) return;
        if (m.Arg is null) return;
        var name = Path.GetFileName(m.Arg);
        try
        {
            switch (m.Command)
            {
                case "file-offer":
                    Log.Info("已收到文件 " + name);
                    Notice?.Invoke("已收到：" + name, Path.Combine(TransferShare.Folder, name));
                    await _link.SendPeerCommandAsync(m.SessionId, "file-received", name);
                    break;
                case "file-received":
                    Notice?.Invoke("对方已收到：" + name, null);
                    break;
            }
        }
        catch (Exception ex) { Log.Warn("处理对方指令 " + m.Command + " 失败：" + ex.Message); }
    }

    private void RaiseSessions()
    {
        HostSessionView[] snapshot;
        lock (_gate) snapshot = [.. _sessions];
        SessionsChanged?.Invoke(snapshot);
    }

    private void RaiseIfIdle()
    {
        if (!Busy) AllFinished?.Invoke();
    }

    /// <summary>拒绝请求；云端出错只记日志。</summary>
    private async Task SafeReject(Guid id, EndReason reason, string detail)
    {
        try { await _link.RejectAsync(id, reason, detail); }
        catch (Exception ex) { Log.Warn("上报拒绝失败：" + ex.Message); }
    }
}
