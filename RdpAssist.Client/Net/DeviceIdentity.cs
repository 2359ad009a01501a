using System.Security.Cryptography;
using System.Text.Json;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Shared;

namespace RdpAssist.Client.Net;

/// <summary>本机设备身份（ProgramData\RdpAssist\device.json）：P-256 设备密钥 + 云端分配的设备 ID 与识别码。</summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly ECDsa _key;

    public Guid DeviceId { get; private set; }
    public string? DeviceCode { get; private set; }
    public bool IsRegistered => DeviceId != Guid.Empty && DeviceCode is not null;
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    private DeviceIdentity(ECDsa key) => _key = key;

    public static DeviceIdentity Load(string serverUrl)
    {
        try
        {
            if (File.Exists(AppPaths.DeviceFile)
                && JsonSerializer.Deserialize<Stored>(File.ReadAllText(AppPaths.DeviceFile)) is { } s)
            {
                var key = ECDsa.Create();
                key.ImportPkcs8PrivateKey(Convert.FromBase64String(s.PrivateKey), out _);
                var identity = new DeviceIdentity(key);
                // 换了云端地址：旧注册作废，密钥照用
                if (s.ServerUrl.TrimEnd('/') == serverUrl.TrimEnd('/'))
                {
                    identity.DeviceId = s.DeviceId;
                    identity.DeviceCode = s.DeviceCode;
                }
                return identity;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("设备身份文件无法读取，重新生成：" + ex.Message);
        }
        return new DeviceIdentity(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    }

    public void SaveRegistration(string serverUrl, Guid deviceId, string deviceCode)
    {
        DeviceId = deviceId;
        DeviceCode = deviceCode;
        var stored = new Stored(serverUrl, deviceId, deviceCode, Convert.ToBase64String(_key.ExportPkcs8PrivateKey()));
        File.WriteAllText(AppPaths.DeviceFile, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Forget()
    {
        DeviceId = Guid.Empty;
        DeviceCode = null;
    }

    public (long Timestamp, string Signature) SignHello()
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sig = _key.SignData(DeviceSignature.HelloPayload(DeviceId, ts), HashAlgorithmName.SHA256);
        return (ts, Convert.ToBase64String(sig));
    }

    public void Dispose() => _key.Dispose();

    private sealed record Stored(string ServerUrl, Guid DeviceId, string? DeviceCode, string PrivateKey);
}
