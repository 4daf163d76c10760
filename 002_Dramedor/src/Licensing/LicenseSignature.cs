/*
 * Builds the exact bytes a license signature covers: product name and expiry.
 */
using System.Text;

namespace Dramedor.Licensing;

public static class LicenseSignature
{
    /// <summary>
    /// UtcTicks makes equal instants with different offsets produce identical payloads.
    /// </summary>
    public static byte[] CreatePayload(string product, DateTimeOffset expiresAtUtc) =>
        Encoding.UTF8.GetBytes($"{product}|{expiresAtUtc.UtcTicks}");
}
