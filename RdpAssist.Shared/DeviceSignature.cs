/*
 * Checks that a Hello payload binding a device id and a timestamp was signed by the ECDSA key
 * whose base64 SubjectPublicKeyInfo the device presents.
 */
using System.Security.Cryptography;
using System.Text;

namespace RdpAssist.Shared;

/// <summary>设备公钥签名，用于向服务端证明设备身份（抗设备 ID 冒用）。</summary>
public static class DeviceSignature
{
    /// <summary>同时绑定协议版本，避免与其他版本的 Hello 报文交叉重放。</summary>
    public static byte[] HelloPayload(Guid deviceId, long timestamp) =>
        Encoding.ASCII.GetBytes($"rdpassist-hello|2|{deviceId:N}|{timestamp}");

    public static bool Verify(string publicKey, byte[] payload, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // Malformed base64, a bad key or a bad signature gives false instead of throwing, and
            // the signature is read in the default fixed-size r||s form.
            return ecdsa.VerifyData(payload, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }
}
