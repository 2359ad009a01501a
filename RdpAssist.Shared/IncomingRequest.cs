/*
 * Describes a request by session id and controller name, address and public key, plus a
 * long-password flag.
 */
using System;

namespace RdpAssist.Shared;

public sealed record IncomingRequest(Guid SessionId, string ControllerName, string ControllerAddress,
    string ControllerPublicKey, bool ByLongPassword);
