/*
 * Holds the R2 installation paths and allowed companies as process-wide static settings, which
 * Configure validates from the "R2" configuration section and replaces in one step.
 */
using Microsoft.Extensions.Configuration;

namespace Dramedor.R2API;

public static class R2Options
{
    private static R2InstallationOptions options = new();

    public static string SessionRootPath => options.SessionRootPath;
    public static string BinPath => options.BinPath;
    public static string ApiDllPath => options.ApiDllPath;

    /// <summary>
    /// Before Configure the list is empty, so every company is refused.
    /// </summary>
    internal static bool IsCompanyAllowed(int firma) => options.AllowedCompanies.Contains(firma);

    public static void Configure(IConfiguration configuration)
    {
        var value = configuration.GetSection("R2").Get<R2InstallationOptions>()
            ?? throw new InvalidOperationException("Brak sekcji R2 w konfiguracji.");
        // A missing section, a blank path or an empty AllowedCompanies throws, leaving the
        // previous settings in place.
        if (string.IsNullOrWhiteSpace(value.SessionRootPath) ||
            string.IsNullOrWhiteSpace(value.BinPath) ||
            string.IsNullOrWhiteSpace(value.ApiDllPath) ||
            value.AllowedCompanies is not { Length: > 0 })
        {
            throw new InvalidOperationException(
                "Sekcja R2 musi zawierać SessionRootPath, BinPath, ApiDllPath i AllowedCompanies.");
        }

        options = value;
    }
}

/// <summary>
/// Bound from the "R2" section; its empty defaults fail the checks in Configure.
/// </summary>
public sealed class R2InstallationOptions
{
    public string SessionRootPath { get; set; } = string.Empty;
    public string BinPath { get; set; } = string.Empty;
    public string ApiDllPath { get; set; } = string.Empty;
    public int[] AllowedCompanies { get; set; } = [];
}
