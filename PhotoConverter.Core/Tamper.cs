/*
 * Wraps a string as base64 of the payload, a dot, and a base64 HMAC-SHA256 tag whose key comes
 * from a fixed text plus, by default, the machine and user names. Verify recomputes the tag over
 * the decoded payload and returns the payload only on a match, so a value signed on another
 * machine or account fails.
 */
using System.Security.Cryptography;
using System.Text;

namespace PhotoConverter.Core;

/// <summary>Payload with a tag bound to this machine and user. Anti-casual-editing, not DRM.</summary>
internal static class Tamper
{
    private static byte[] Key(bool machineBound)
        => SHA256.HashData(Encoding.UTF8.GetBytes("TAMPER_SALT_PLACEHOLDER|" + (machineBound ? Environment.MachineName + "|" + Environment.UserName : "any") + "|v1"));

    public static string Sign(string payload, bool machineBound = true)
    {
        using var h = new HMACSHA256(Key(machineBound));
        var tag = Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + tag;
    }

    /// <returns>The payload when the tag matches, otherwise null.</returns>
    public static string? Verify(string signed, bool machineBound = true)
    {
        try
        {
            var parts = signed.Trim().Split('.');
            // Standard base64 never contains a dot, so a well-formed value splits into exactly two
            // parts.
            if (parts.Length != 2) return null;
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
            using var h = new HMACSHA256(Key(machineBound));
            var expect = h.ComputeHash(Encoding.UTF8.GetBytes(payload));
            var tag = Convert.FromBase64String(parts[1]);
            // FixedTimeEquals takes the same time wherever the bytes differ; bad base64 throws and
            // is caught, also giving null.
            return CryptographicOperations.FixedTimeEquals(expect, tag) ? payload : null;
        }
        catch { return null; }
    }
}
