/*
 * Wraps a single P-256 ECDH key pair whose public half is shared as base64 SubjectPublicKeyInfo.
 */
using System.Security.Cryptography;

namespace RdpAssist.Shared;

/// <summary>一次请求内使用的临时 P-256 密钥对；调用方必须 Dispose 以清除私钥。</summary>
public sealed class EphemeralKey : IDisposable
{
    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public string PublicKey => Convert.ToBase64String(_ecdh.ExportSubjectPublicKeyInfo());

    internal byte[] DeriveSecret(string peerPublicKey)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKey), out _);
        // Returns the unhashed agreement, and the caller owns the array and must zero it, as
        // DeriveKey does.
        return _ecdh.DeriveRawSecretAgreement(peer.PublicKey);
    }

    public void Dispose() => _ecdh.Dispose();
}
