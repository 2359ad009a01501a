/*
 * Groups session id, expiry, machine name, addresses, shadow session number, user name, password,
 * view-only flag and file share; record equality compares Addresses by array reference.
 */
using System;

namespace RdpAssist.Shared;

public sealed record CredentialPackage(Guid SessionId, long ExpiresAt, string MachineName,
    string[] Addresses, int ShadowSessionId, string UserName, string Password, bool ViewOnly, string FileShare);
