/*
 * Immutable record carrying a device code, a secret and a controller public key.
 */
namespace RdpAssist.Shared;

public sealed record ConnectRequest(string DeviceCode, string Secret, string ControllerPublicKey);
