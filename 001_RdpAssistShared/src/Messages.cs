using System.Text.Json.Serialization;

namespace RdpAssist.Shared;

/// <summary>随 Hello 上报的主机设置，密码以哈希形式携带。</summary>
public sealed record HostSettingsInfo(int MaxControllers, string LongPasswordHash);

public sealed record RegisterRequest(int ProtocolVersion, string PublicKey, string MachineName, string OsVersion);
public sealed record RegisterResult(bool Ok, string Error, Guid DeviceId, string DeviceCode);

/// <summary>
/// DeviceId and Timestamp are the values HelloPayload formats into the bytes that a device signs.
/// </summary>
public sealed record HelloRequest(
    int ProtocolVersion,
    Guid DeviceId,
    long Timestamp,
    string Signature,
    string MachineName,
    string OsVersion,
    string AppVersion,
    string[] LanAddresses,
    string VerifyCodeHash,
    HostSettingsInfo Host);

public sealed record HelloResult(bool Ok, string Error, string DeviceCode, string ServerVersion);
