/*
 * Pairs a session id with a credential envelope in one immutable record.
 */
using System;

namespace RdpAssist.Shared;

public sealed record CredentialReadyMessage(Guid SessionId, CredentialEnvelope Envelope);
