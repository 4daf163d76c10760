/*
 * License file contents as read from JSON; Signature covers Product and ExpiresAtUtc.
 */
namespace Dramedor.Licensing;

public sealed record LicenseDocument(
    string Product,
    DateTimeOffset ExpiresAtUtc,
    string Signature);
