/*
 * Carries sender public key, nonce, ciphertext and tag as strings, plus a numeric expiry.
 */
namespace RdpAssist.Shared;

public sealed record CredentialEnvelope(string SenderPublicKey, string Nonce, string Ciphertext, string Tag, long ExpiresAt);
