// 云端替身：产品云端服务器的简化替代品（不是真正的云端），仅供本地调试与测试。
using RdpAssist.Shared;

namespace RdpAssist.CloudStub;

/// <summary>全部内存状态，只在持有 Lock 时读写。</summary>
public sealed class CloudState
{
    public readonly Lock Lock = new();
    public readonly Dictionary<Guid, Device> Devices = [];
    public readonly Dictionary<string, Device> ByCode = [];
    public readonly Dictionary<string, Device> ByConnection = [];
    public readonly Dictionary<Guid, Session> Sessions = [];
}

public sealed class Device(Guid id, string code, string publicKey, string machineName)
{
    public Guid Id { get; } = id;
    public string Code { get; } = code;
    public string PublicKey { get; } = publicKey;
    public string MachineName { get; set; } = machineName;
    public string[] LanAddresses { get; set; } = [];
    public string? VerifyCodeHash { get; set; }
    public HostSettingsInfo? Host { get; set; }
    public string? ConnectionId { get; set; }
}

public sealed class Session(Guid id, Device controller, Device target)
{
    public Guid Id { get; } = id;
    public Device Controller { get; } = controller;
    public Device Target { get; } = target;
    public SessionState State { get; set; } = SessionState.Pending;
    public bool Live => State != SessionState.Ended;
    public Device? Other(Device d) => d == Controller ? Target : d == Target ? Controller : null;
}
