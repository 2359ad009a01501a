/*
 * Immutable records and enums for the device–cloud protocol: registration, a signed Hello check-in
 * carrying host settings, and the session state changes and peer commands pushed to each side.
 */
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

/// <summary>
/// Members are numbered 0 to 3 in declaration order, so inserting one in the middle shifts any
/// numeric values already stored or sent.
/// </summary>
public enum SessionState { Pending, Accepted, Connected, Ended }

/// <summary>
/// NoResponse is value 0, so a SessionUpdateMessage whose Reason was never set reads as NoResponse;
/// this is why Reason only means something when State is Ended.
/// </summary>
public enum EndReason { NoResponse, ConnectFailed, ControllerLeft, PeerDeclined, PeerBusy, Expired, PeerOffline, PeerEnded, Admin }

/// <summary>云端推送的会话状态变化；Detail 只在结束时可能带说明。</summary>
public sealed record SessionUpdateMessage(Guid SessionId, SessionState State, EndReason Reason, string? Detail);

/// <summary>会话双方之间转发的指令（view-only、file-offer、file-received）。</summary>
public sealed record PeerCommandMessage(Guid SessionId, string Command, string? Arg);
