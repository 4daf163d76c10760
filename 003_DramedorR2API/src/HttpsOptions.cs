/*
 * Settings for the optional HTTPS listener, bound from "Dramedor:Https": disabled by default, port
 * 7264, and a certificate looked up in LocalMachine\My, whose empty default Subject makes the
 * loader throw if HTTPS is enabled.
 */
namespace Dramedor.R2API;

internal sealed class HttpsOptions
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 7264;
    public HttpsCertificateOptions Certificate { get; set; } = new();
}

internal sealed class HttpsCertificateOptions
{
    public string Subject { get; set; } = string.Empty;
    public string Store { get; set; } = nameof(System.Security.Cryptography.X509Certificates.StoreName.My);
    public string Location { get; set; } = nameof(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
    public bool AllowInvalid { get; set; }
}
