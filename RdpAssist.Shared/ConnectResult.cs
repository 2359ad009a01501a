/*
 * Immutable record reporting success, an error string and a session id.
 */
using System;

namespace RdpAssist.Shared;

public sealed record ConnectResult(bool Ok, string Error, Guid SessionId);
