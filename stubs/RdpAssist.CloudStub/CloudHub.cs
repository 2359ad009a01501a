// 云端替身：产品云端服务器的简化替代品（不是真正的云端），仅供本地调试与测试。
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using RdpAssist.Shared;

namespace RdpAssist.CloudStub;

/// <summary>ServerLink 调用的集线器方法；推送在锁外发出。</summary>
public sealed class CloudHub(CloudState state) : Hub
{
    private const string Version = "stub";

    public RegisterResult Register(RegisterRequest req)
    {
        lock (state.Lock)
        {
            string code;
            do code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            while (state.ByCode.ContainsKey(code));
            var device = new Device(Guid.NewGuid(), code, req.PublicKey, req.MachineName);
            state.Devices[device.Id] = device;
            state.ByCode[code] = device;
            return new RegisterResult(true, "", device.Id, code);
        }
    }

    public HelloResult Hello(HelloRequest req)
    {
        lock (state.Lock)
        {
            if (!state.Devices.TryGetValue(req.DeviceId, out var device))
                return new HelloResult(false, "unregistered", "", Version);
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - req.Timestamp) > 300)
                return new HelloResult(false, "时间戳偏差过大，请校准本机时间", "", Version);
            if (!DeviceSignature.Verify(device.PublicKey, DeviceSignature.HelloPayload(req.DeviceId, req.Timestamp), req.Signature))
                return new HelloResult(false, "设备签名无效", "", Version);

            var id = Context.ConnectionId;
            // 新连接顶替旧连接；本连接先前绑定的其他设备解绑
            if (device.ConnectionId is { } old && old != id) state.ByConnection.Remove(old);
            if (state.ByConnection.TryGetValue(id, out var prev) && prev != device) prev.ConnectionId = null;
            state.ByConnection[id] = device;
            device.ConnectionId = id;
            device.MachineName = req.MachineName;
            device.LanAddresses = req.LanAddresses ?? [];
            device.VerifyCodeHash = req.VerifyCodeHash;
            device.Host = req.Host;
            return new HelloResult(true, "", device.Code, Version);
        }
    }

    public bool UpdateVerifyCode(string? hash)
    {
        lock (state.Lock)
        {
            if (Caller() is not { } device) return false;
            device.VerifyCodeHash = hash;
            return true;
        }
    }

    public bool UpdateHostSettings(HostSettingsInfo info)
    {
        lock (state.Lock)
        {
            if (Caller() is not { } device) return false;
            device.Host = info;
            return true;
        }
    }

    public async Task<ConnectResult> Connect(ConnectRequest req)
    {
        string targetConnection;
        IncomingRequest msg;
        lock (state.Lock)
        {
            if (Caller() is not { } me) return Fail("本机尚未连上云端");
            if (!state.ByCode.TryGetValue(req.DeviceCode, out var target)) return Fail("设备不存在");
            if (target.ConnectionId is null) return Fail("对方不在线");
            if (target.VerifyCodeHash is null) return Fail("对方未开启远程协助");
            var byCode = VerifyCode.Matches(target.Code, req.Secret, target.VerifyCodeHash);
            if (!byCode && !PasswordHash.Verify(req.Secret, target.Host?.LongPasswordHash)) return Fail("验证码或密码错误");
            var max = target.Host?.MaxControllers ?? 1;
            if (state.Sessions.Values.Count(s => s.Live && s.Target == target) >= max) return Fail("对方协助人数已满");

            var session = new Session(Guid.NewGuid(), me, target);
            state.Sessions[session.Id] = session;
            var address = me.LanAddresses.FirstOrDefault()
                ?? Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "";
            msg = new IncomingRequest(session.Id, me.MachineName, address, req.ControllerPublicKey, !byCode);
            targetConnection = target.ConnectionId;
        }
        await Clients.Client(targetConnection).SendAsync("IncomingRequest", msg);
        return new ConnectResult(true, "", msg.SessionId);

        static ConnectResult Fail(string error) => new(false, error, Guid.Empty);
    }

    public async Task<bool> SubmitCredential(Guid sessionId, CredentialEnvelope envelope)
    {
        string? to;
        lock (state.Lock)
        {
            if (Find(sessionId) is not { } s || Caller() != s.Target) return false;
            s.State = SessionState.Accepted;
            to = s.Controller.ConnectionId;
        }
        await Push(to, "CredentialReady", new CredentialReadyMessage(sessionId, envelope));
        return true;
    }

    public Task Reject(Guid sessionId, EndReason reason, string detail) => EndSession(sessionId, reason, detail);

    public async Task EndSession(Guid sessionId, EndReason reason, string? detail)
    {
        string? to;
        lock (state.Lock)
        {
            if (Find(sessionId) is not { } s || Caller() is not { } me || s.Other(me) is not { } other) return;
            s.State = SessionState.Ended;
            to = other.ConnectionId;
        }
        await Push(to, "SessionUpdate", new SessionUpdateMessage(sessionId, SessionState.Ended, reason, detail));
    }

    public async Task ReportConnected(Guid sessionId)
    {
        string? to;
        lock (state.Lock)
        {
            if (Find(sessionId) is not { } s || Caller() != s.Controller) return;
            s.State = SessionState.Connected;
            to = s.Target.ConnectionId;
        }
        await Push(to, "SessionUpdate", new SessionUpdateMessage(sessionId, SessionState.Connected, default, null));
    }

    public async Task<bool> SendPeerCommand(Guid sessionId, string command, string arg)
    {
        string? to;
        lock (state.Lock)
        {
            if (Find(sessionId) is not { } s || Caller() is not { } me || s.Other(me) is not { } other) return false;
            to = other.ConnectionId;
        }
        await Push(to, "PeerCommand", new PeerCommandMessage(sessionId, command, arg));
        return true;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var pushes = new List<(string? To, SessionUpdateMessage Msg)>();
        lock (state.Lock)
        {
            if (state.ByConnection.Remove(Context.ConnectionId, out var device))
            {
                device.ConnectionId = null;
                foreach (var s in state.Sessions.Values.Where(s => s.Live && s.Other(device) is not null))
                {
                    s.State = SessionState.Ended;
                    pushes.Add((s.Other(device)!.ConnectionId,
                        new SessionUpdateMessage(s.Id, SessionState.Ended, EndReason.PeerOffline, null)));
                }
            }
        }
        foreach (var (to, msg) in pushes) await Push(to, "SessionUpdate", msg);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>本连接绑定的在线设备（须先持有锁）。</summary>
    private Device? Caller() => state.ByConnection.GetValueOrDefault(Context.ConnectionId);

    /// <summary>未结束的会话（须先持有锁）。</summary>
    private Session? Find(Guid id) => state.Sessions.TryGetValue(id, out var s) && s.Live ? s : null;

    private Task Push(string? connectionId, string method, object msg) =>
        connectionId is null ? Task.CompletedTask : Clients.Client(connectionId).SendAsync(method, msg);
}
