/*
 * Encodings used with this computer's device key: the base64url form (no padding) in which a
 * signed payload travels next to its signature.
 */
using System;

namespace GalsaTra.App.Services.DeviceIdentity;

public static class DeviceKey
{
    /// <summary>Base64url without padding: '+' and '/' become '-' and '_'.</summary>
    public static string B64u(byte[] bytes) =>
        Convert.ToBase64String(bytes ?? Array.Empty<byte>()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
