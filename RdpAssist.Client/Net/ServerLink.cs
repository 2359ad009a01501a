/*
 * Keeps one SignalR connection from this device to the server's /hub endpoint. It registers the
 * device when needed, announces it with a signed hello, and raises server pushes as events.
 * Startup retries with a doubling delay capped at 30 seconds. Once connected, automatic reconnect
 * retries forever and repeats the hello each time, and if the connection closes outright the
 * startup loop runs again until disposal cancels it. Status flows through SetStatus into Online
 * and StatusChanged, and the remaining public methods invoke hub methods directly.
 */
using Microsoft.AspNetCore.SignalR.Client;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Shared;

namespace RdpAssist.Client.Net;

/// <summary>客户端长期连云端：注册（首次）→ hello 上线 → 收请求 → 汇报会话。断线重连，重连后重新上线。</summary>
public sealed class ServerLink : IAsyncDisposable
{
    private readonly string _serverUrl;
    private readonly DeviceIdentity _identity;
    private readonly HubConnection _hub;
    private readonly CancellationTokenSource _cts = new();
    private readonly Func<string?> _verifyCodeHash;
    private readonly Func<HostSettingsInfo> _hostSettings;

    public event Action<bool, string>? StatusChanged;
    public event Action<IncomingRequest>? IncomingRequest;
    public event Action<CredentialReadyMessage>? CredentialReady;
    public event Action<SessionUpdateMessage>? SessionUpdate;
    public event Action<PeerCommandMessage>? PeerCommand;
    public bool Online { get; private set; }
    public string? DeviceCode => _identity.DeviceCode;

    public ServerLink(string serverUrl, DeviceIdentity identity, Func<string?> verifyCodeHash,
        Func<HostSettingsInfo> hostSettings)
    {
        // Trailing slashes are trimmed so "/hub" joins cleanly; the trimmed URL is also what gets
        // saved with the registration.
        _serverUrl = serverUrl.TrimEnd('/');
        _identity = identity;
        _verifyCodeHash = verifyCodeHash;
        _hostSettings = hostSettings;
        _hub = new HubConnectionBuilder()
            .WithUrl(_serverUrl + "/hub")
            .WithAutomaticReconnect(new ForeverRetry())
            .Build();
        // The client closes the link if the server sends nothing for 45 s, and it pings the server
        // every 15 s.
        _hub.ServerTimeout = TimeSpan.FromSeconds(45);
        _hub.KeepAliveInterval = TimeSpan.FromSeconds(15);

        // Events are raised straight from the SignalR handlers and are not marshalled to any UI
        // thread.
        _hub.On<IncomingRequest>("IncomingRequest", m => IncomingRequest?.Invoke(m));
        _hub.On<CredentialReadyMessage>("CredentialReady", m => CredentialReady?.Invoke(m));
        _hub.On<SessionUpdateMessage>("SessionUpdate", m => SessionUpdate?.Invoke(m));
        _hub.On<PeerCommandMessage>("PeerCommand", m => PeerCommand?.Invoke(m));

        _hub.Reconnecting += _ =>
        {
            SetStatus(false, "正在重新连接云端…");
            return Task.CompletedTask;
        };
        // Each reconnect repeats the hello; HelloAsync catches its own errors, so this handler
        // does not throw.
        _hub.Reconnected += async _ => await HelloAsync();
        // Unless disposal has already cancelled the token, the full startup loop runs again with
        // its delay reset to 2 s.
        _hub.Closed += async _ =>
        {
            SetStatus(false, "与云端断开，正在重试…");
            if (!_cts.IsCancellationRequested) await StartLoopAsync();
        };
    }

    public Task StartAsync() => StartLoopAsync();

    private async Task StartLoopAsync()
    {
        // The delay doubles after each failure (2, 4, 8, 16 s) and is then held at 30 s.
        var delay = TimeSpan.FromSeconds(2);
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                SetStatus(false, "正在连接云端…");
                // Once the hub starts, the loop ends after one hello attempt; HelloAsync reports
                // its own failures, so a refused hello is not retried here.
                await _hub.StartAsync(_cts.Token);
                await HelloAsync();
                return;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warn("连接云端失败：" + ex.Message);
                SetStatus(false, $"无法连接云端（{ex.Message}），{delay.TotalSeconds:0} 秒后重试");
                // ContinueWith absorbs the cancellation thrown by the delay, so disposal during
                // the wait is seen by the while condition instead of surfacing as an exception.
                await Task.Delay(delay, _cts.Token).ContinueWith(_ => { });
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    /// <summary>注册（首次或身份被重置）+ 上线。</summary>
    private async Task HelloAsync()
    {
        try
        {
            // With no stored registration the device registers first, because the hello carries
            // its DeviceId.
            if (!_identity.IsRegistered)
                await RegisterAsync();
            var res = await SendHelloAsync();
            // Only the "unregistered" error triggers one forget-and-register; any other refusal,
            // or a second failure, shows as status until the next connect.
            if (!res.Ok && res.Error == "unregistered")
            {
                // 服务端忘了我们：重新注册一次
                Log.Warn("云端不认识本设备，重新注册");
                _identity.Forget();
                await RegisterAsync();
                res = await SendHelloAsync();
            }
            if (!res.Ok)
            {
                SetStatus(false, res.Error ?? "上线失败");
                return;
            }
            SetStatus(true, "已连接云端");
        }
        catch (Exception ex)
        {
            Log.Error("上线失败", ex);
            SetStatus(false, "上线失败：" + ex.Message);
        }
    }

    private async Task RegisterAsync()
    {
        var res = await _hub.InvokeAsync<RegisterResult>("Register",
            new RegisterRequest(2, _identity.PublicKey, Environment.MachineName,
                Environment.OSVersion.VersionString));
        // A reply without a device code also counts as failure; the exception is caught and shown
        // by HelloAsync.
        if (!res.Ok || res.DeviceCode is null)
            throw new InvalidOperationException(res.Error ?? "注册失败");
        // The registration is saved together with the server URL it was made against.
        _identity.SaveRegistration(_serverUrl, res.DeviceId, res.DeviceCode);
        Log.Info("设备已注册，识别码 " + res.DeviceCode);
    }

    private Task<HelloResult> SendHelloAsync()
    {
        var (ts, sig) = _identity.SignHello();
        var ver = typeof(ServerLink).Assembly.GetName().Version?.ToString(3) ?? "";
        return _hub.InvokeAsync<HelloResult>("Hello", new HelloRequest(
            2, _identity.DeviceId, ts, sig,
            Environment.MachineName, Environment.OSVersion.VersionString, ver,
            SessionProbe.LanAddresses(), _verifyCodeHash(), _hostSettings()));
    }

    /// <summary>
    /// These wrappers do no retries or status handling; any invocation error reaches the caller.
    /// </summary>
    public Task UpdateVerifyCodeAsync(string? hash) =>
        _hub.InvokeAsync<bool>("UpdateVerifyCode", hash);

    public Task<bool> UpdateHostSettingsAsync(HostSettingsInfo info) =>
        _hub.InvokeAsync<bool>("UpdateHostSettings", info);

    public Task<bool> SendPeerCommandAsync(Guid sessionId, string command, string arg) =>
        _hub.InvokeAsync<bool>("SendPeerCommand", sessionId, command, arg);

    public Task<ConnectResult> ConnectAsync(ConnectRequest req) => _hub.InvokeAsync<ConnectResult>("Connect", req);
    public Task<bool> SubmitCredentialAsync(Guid sessionId, CredentialEnvelope env) =>
        _hub.InvokeAsync<bool>("SubmitCredential", sessionId, env);
    public Task RejectAsync(Guid sessionId, EndReason reason, string detail) =>
        _hub.InvokeAsync("Reject", sessionId, reason, detail);
    public Task ReportConnectedAsync(Guid sessionId) => _hub.InvokeAsync("ReportConnected", sessionId);
    public Task EndSessionAsync(Guid sessionId, EndReason reason, string? detail = null) =>
        _hub.InvokeAsync("EndSession", sessionId, reason, detail);

    /// <summary>
    /// Online is set before the event so that handlers reading it see the new value.
    /// </summary>
    private void SetStatus(bool online, string text)
    {
        Online = online;
        StatusChanged?.Invoke(online, text);
    }

    /// <summary>
    /// Cancelling first stops the startup loop and stops the Closed handler from restarting it when
    /// the hub is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        await _hub.DisposeAsync();
    }

    /// <summary>
    /// Reconnect delays grow by 3 s from 2 s (2, 5, 8 … 29 s) and reach 30 s once
    /// PreviousRetryCount is 10. The policy never returns null, so reconnecting never stops.
    /// </summary>
    private sealed class ForeverRetry : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext ctx) =>
            TimeSpan.FromSeconds(Math.Min(30, 2 + ctx.PreviousRetryCount * 3));
    }
}
