/*
 * Each case writes its content to a unique temp file, or no file when the content is null. It then
 * validates that file for R2API at a fixed time and expects a LicenseValidationException whose
 * message starts with the given text.
 */
using Dramedor.Licensing;

namespace Dramedor.Tests;

public class LicenseValidatorTests
{
    /// <summary>
    /// A fixed clock keeps the 2020 expiry in the past and the 2099 expiry in the future on any run
    /// date.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(null, "Nie znaleziono pliku licencji")]
    [InlineData("{ not json", "Plik licencji ma nieprawidłowy format")]
    [InlineData("""{"product":"R2API"}""", "Plik licencji jest niekompletny.")]
    [InlineData("""{"product":"Connector","expiresAtUtc":"2099-01-01T00:00:00Z","signature":"AAAA"}""",
        "Licencja jest przeznaczona dla produktu Connector, a nie R2API.")]
    [InlineData("""{"product":"R2API","expiresAtUtc":"2020-01-01T00:00:00Z","signature":"AAAA"}""",
        "Licencja wygasła 2020-01-01 UTC.")]
    [InlineData("""{"product":"R2API","expiresAtUtc":"2099-01-01T00:00:00Z","signature":"AAAA"}""",
        "Podpis licencji jest nieprawidłowy.")]
    public void RefusesLicenseWithItsMessage(string? content, string expectedMessage)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-license.json");
        if (content is not null)
            File.WriteAllText(path, content);

        try
        {
            var exception = Assert.Throws<LicenseValidationException>(
                () => LicenseValidator.ValidateFile(path, LicenseProduct.R2API, Now));
            Assert.StartsWith(expectedMessage, exception.Message);
        }
        finally
        {
            // File.Delete does not throw for a missing file, so the null case is cleaned up
            // without error.
            File.Delete(path);
        }
    }
}
