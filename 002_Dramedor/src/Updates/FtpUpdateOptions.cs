/*
 * Settings for the updater; the empty URL defaults leave it unconfigured, and an empty Username
 * means anonymous FTP.
 */
namespace Dramedor.Updates;

public sealed class FtpUpdateOptions
{
    public string VersionUrl { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public bool EnableSsl { get; init; }
}
