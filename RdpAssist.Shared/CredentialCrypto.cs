/*
 * Seals a credential package so that only the holder of the private key behind controllerPublicKey
 * can open it. Seal pairs a fresh P-256 key with that public key, and HKDF turns the shared secret
 * into an AES-256-GCM key. Open repeats the agreement using the sender key carried in the
 * envelope. Both sides must supply the same session id and expiry, or decryption fails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RdpAssist.Shared;

/// <summary>
/// 会话级凭据信封：非对称（P-256 临时密钥 + ECDH + HKDF）派生密钥，AES-GCM 密封。
/// </summary>
public static class CredentialCrypto
{
    /// <summary>版本绑定进 AAD，防密文格式降级攻击。</summary>
    private const int Version = 2;

    private static readonly byte[] Info = Encoding.ASCII.GetBytes("RdpAssist credential v1");

    /// <summary>生成一次性密钥对并把凭据包密封，返回信封。</summary>
    public static CredentialEnvelope Seal(CredentialPackage package, string controllerPublicKey)
    {
        using var ephemeral = new EphemeralKey();
        // The ephemeral public key is placed in the envelope so the receiver can rebuild the same
        // secret, and DeriveKey zeroes the raw secret once the key is made.
        var key = DeriveKey(ephemeral.DeriveSecret(controllerPublicKey), package.SessionId);
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(package);
            // The nonce is 12 random bytes, and the key is also new for every seal, so no key and
            // nonce pair repeats.
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var cipher = new byte[plain.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            using var gcm = new AesGcm(key, tag.Length);
            gcm.Encrypt(nonce, plain, cipher, tag, Aad(package.SessionId, package.ExpiresAt));
            CryptographicOperations.ZeroMemory(plain);
            return new CredentialEnvelope(
                ephemeral.PublicKey,
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(cipher),
                Convert.ToBase64String(tag),
                package.ExpiresAt);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>被控端用自身一次性密钥对打开信封；失败抛 CryptographicException。</summary>
    public static CredentialPackage Open(EphemeralKey mine, Guid sessionId, CredentialEnvelope envelope, DateTimeOffset now)
    {
        // Expiry is checked in whole Unix seconds before any key work: an ExpiresAt of 1000 still
        // opens at 1000 and fails at 1001.
        if (now.ToUnixTimeSeconds() > envelope.ExpiresAt)
            throw new CryptographicException("凭据已过期");

        var key = DeriveKey(mine.DeriveSecret(envelope.SenderPublicKey), sessionId);
        try
        {
            var cipher = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(key, tag.Length);
            // A wrong key, session id or expiry, or any altered byte, makes the tag check throw a
            // CryptographicException here.
            gcm.Decrypt(
                Convert.FromBase64String(envelope.Nonce),
                cipher,
                tag,
                plain,
                Aad(sessionId, envelope.ExpiresAt));
            var package = JsonSerializer.Deserialize<CredentialPackage>(plain)
                ?? throw new CryptographicException("凭据包为空");
            CryptographicOperations.ZeroMemory(plain);
            // The inner fields are compared as well, because the AAD binds only the values the
            // caller passes, not those inside the JSON.
            if (package.SessionId != sessionId || package.ExpiresAt != envelope.ExpiresAt)
                throw new CryptographicException("凭据包与会话不符");
            return package;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] DeriveKey(byte[] secret, Guid sessionId)
    {
        try
        {
            // The salt is the session Guid's 16 bytes, so one secret yields a different key for
            // each session, and 32 bytes selects AES-256.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, sessionId.ToByteArray(), Info);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>sessionId 与 expiresAt 进 AAD，阻止把有效密文挪到别的会话或续期。</summary>
    private static byte[] Aad(Guid sessionId, long expiresAt) =>
        Encoding.ASCII.GetBytes($"{sessionId:N}|{expiresAt}|{Version}");
}
