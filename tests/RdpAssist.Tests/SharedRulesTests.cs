/*
 * Checks the shared security helpers. The helpers covered are: credential packages sealed to a
 * controller's ephemeral public key and opened only with that key, the same session id and an
 * unexpired time; ECDSA P-256 signatures over device hello payloads; hashed verify codes bound to
 * a device code; device-code normalisation and display; and salted password hashes. Malformed
 * inputs are expected to give false or a CryptographicException, not other failures.
 */
using System.Security.Cryptography;
using System.Text;
using RdpAssist.Shared;
using Xunit;

namespace RdpAssist.Tests;

public sealed class SharedRulesTests
{
    /// <summary>
    /// Seals a package with fixed contents and the given expiry to a new key; the caller owns that
    /// key and disposes it.
    /// </summary>
    private static (EphemeralKey Controller, CredentialPackage Package, CredentialEnvelope Envelope) Sealed(long expiresAt)
    {
        var controller = new EphemeralKey();
        var package = new CredentialPackage(Guid.NewGuid(), expiresAt, "PC-1", ["192.168.1.20"], 2, "RdpAssist_1234", "p@ss", true, "RdpAssist$");
        return (controller, package, CredentialCrypto.Seal(package, controller.PublicKey));
    }

    [Fact]
    public void The_envelope_sealed_by_the_host_opens_for_the_controller()
    {
        var now = DateTimeOffset.UtcNow;
        var (key, package, envelope) = Sealed(now.AddMinutes(2).ToUnixTimeSeconds());
        using (key)
        {
            var opened = CredentialCrypto.Open(key, package.SessionId, envelope, now);
            // Record equality compares the Addresses arrays by reference, so Addresses is copied
            // from the opened package before comparing, and the arrays are then compared by
            // content.
            Assert.Equal(package with { Addresses = opened.Addresses }, opened);
            Assert.Equal(package.Addresses, opened.Addresses);
        }
    }

    [Fact]
    public void The_envelope_refuses_expiry_another_session_another_key_and_tampering()
    {
        var now = DateTimeOffset.UtcNow;
        // Expiry is set to the current second so the boundary can be tested.
        var (key, package, envelope) = Sealed(now.ToUnixTimeSeconds());
        using var other = new EphemeralKey();
        using (key)
        {
            CredentialCrypto.Open(key, package.SessionId, envelope, now); // 到期那一秒仍可用
            // One second past ExpiresAt the envelope is refused with its own message.
            var ex = Assert.Throws<CryptographicException>(() => CredentialCrypto.Open(key, package.SessionId, envelope, now.AddSeconds(1)));
            Assert.Equal("凭据已过期", ex.Message);
            // The session id takes part in opening, so a different id fails.
            Assert.ThrowsAny<CryptographicException>(() => CredentialCrypto.Open(key, Guid.NewGuid(), envelope, now));
            Assert.ThrowsAny<CryptographicException>(() => CredentialCrypto.Open(other, package.SessionId, envelope, now));
            var cipher = Convert.FromBase64String(envelope.Ciphertext);
            // Flipping the lowest bit of the first ciphertext byte must be detected.
            cipher[0] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() =>
                CredentialCrypto.Open(key, package.SessionId, envelope with { Ciphertext = Convert.ToBase64String(cipher) }, now));
            // Moving ExpiresAt 60 seconds later would pass the time check, yet opening still
            // fails, so the envelope's expiry cannot be extended.
            Assert.ThrowsAny<CryptographicException>(() =>
                CredentialCrypto.Open(key, package.SessionId, envelope with { ExpiresAt = envelope.ExpiresAt + 60 }, now));
        }
    }

    [Fact]
    public void A_device_signature_verifies_only_its_own_payload_and_key()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Verify takes the key as base64 SubjectPublicKeyInfo, the format exported here.
        var publicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        var id = Guid.NewGuid();
        var signature = Convert.ToBase64String(ecdsa.SignData(DeviceSignature.HelloPayload(id, 1000), HashAlgorithmName.SHA256));

        Assert.True(DeviceSignature.Verify(publicKey, DeviceSignature.HelloPayload(id, 1000), signature));
        // Changing either the numeric argument or the device id changes the payload, so the same
        // signature no longer verifies.
        Assert.False(DeviceSignature.Verify(publicKey, DeviceSignature.HelloPayload(id, 1001), signature));
        Assert.False(DeviceSignature.Verify(publicKey, DeviceSignature.HelloPayload(Guid.NewGuid(), 1000), signature));
        // Neither a non-base64 string nor base64 that is not a key throws; both just give false.
        Assert.False(DeviceSignature.Verify("not base64!", DeviceSignature.HelloPayload(id, 1000), signature));
        Assert.False(DeviceSignature.Verify(Convert.ToBase64String(Encoding.ASCII.GetBytes("junk")), DeviceSignature.HelloPayload(id, 1000), signature));
    }

    [Fact]
    public void Verify_codes_match_trimmed_input_for_the_same_device_only()
    {
        var code = VerifyCode.Generate();
        // Generated verify codes are six digits.
        Assert.Matches("^[0-9]{6}$", code);
        var hash = VerifyCode.Hash("123456789", code);

        // Surrounding spaces and a tab are trimmed before matching.
        Assert.True(VerifyCode.Matches("123456789", $" {code}\t", hash));
        Assert.False(VerifyCode.Matches("987654321", code, hash));
        // Picks a six-digit code certain to differ from the generated one.
        Assert.False(VerifyCode.Matches("123456789", code == "000000" ? "000001" : "000000", hash));
        // An empty, malformed or truncated stored hash gives false rather than an exception.
        Assert.False(VerifyCode.Matches("123456789", code, ""));
        Assert.False(VerifyCode.Matches("123456789", code, "zz"));
        Assert.False(VerifyCode.Matches("123456789", code, hash[..32]));
    }

    [Fact]
    public void Device_codes_are_normalised_to_digits_and_shown_in_groups()
    {
        // Spaces, a hyphen and a full-width space are all removed.
        Assert.Equal("123456789", VerifyCode.NormalizeDeviceCode(" 123 456-789　"));
        Assert.Equal("123 456 789", VerifyCode.FormatDeviceCode("123456789"));
        // Only a nine-digit code is grouped in threes; eight digits come back unchanged.
        Assert.Equal("12345678", VerifyCode.FormatDeviceCode("12345678"));
    }

    [Fact]
    public void A_password_hash_is_salted_and_accepts_only_its_password()
    {
        var hash = PasswordHash.Create("correct horse");
        // A random salt makes two hashes of the same password differ.
        Assert.NotEqual(hash, PasswordHash.Create("correct horse"));
        Assert.True(PasswordHash.Verify("correct horse", hash));
        Assert.False(PasswordHash.Verify("correct horsE", hash));
        Assert.False(PasswordHash.Verify("correct horse", null));
        Assert.False(PasswordHash.Verify("correct horse", "pbkdf2$1$%%$%%"));
        // A verify-code hash is not accepted as a password hash.
        Assert.False(PasswordHash.Verify("correct horse", VerifyCode.Hash("123456789", "correct horse")));
    }
}
