/*
 * Checks a JSON license file and throws LicenseValidationException at the first failed check;
 * returning normally means the license is accepted. Checks run in order: the file exists, the JSON
 * parses, fields are present, the product matches, the license has not expired, and finally the
 * RSA signature over LicenseSignature's payload verifies. The short overload uses the current
 * time, and the longer one takes the clock from the caller.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramedor.Licensing;

public static class LicenseValidator
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo for the RSA key that signed licenses; this class only verifies
    /// with it.
    /// </summary>
    private const string PublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0So4ed0VwMJTwuZVwb98Bfbz/17AAHsXPj/8uiejl9k8xyda7cawnvlGJaCnxq1TV7Votd1z7C0uIYMRgPzZNysho6agslN6Hz/U5C2PNSMWO6rLUH9TZnMUCE9VwlWfXWQRqgswEy6xofpcet782Cw18wxIIguSxN0dTvbx8d7+8f/8xDgHOTcY5siy5tGNIECU+Co/3hRCddMEcaPW/Z6Gk+MBUy7vFd2M3Ab+OOL7d4bGHsq0IhTB7IR7/IR80vi0+Y8Ehy+b+/Wth1fehb7ZF1pOoLTWrS6rUofTbcPgrr7TQC7D0mZlwmO2D0CbBvrNx+AtMs5GT2Ln+fkz/QIDAQAB";

    public static void ValidateFile(string path, LicenseProduct expectedProduct) =>
        ValidateFile(path, expectedProduct, DateTimeOffset.UtcNow);

    public static void ValidateFile(string path, LicenseProduct expectedProduct, DateTimeOffset now)
    {
        if (!File.Exists(path))
            throw new LicenseValidationException($"Nie znaleziono pliku licencji: {path}.");

        LicenseDocument? license;
        try
        {
            // Property names match case-insensitively; a JSON literal null yields null, which is
            // reported below as incomplete.
            license = JsonSerializer.Deserialize<LicenseDocument>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException ex)
        {
            throw new LicenseValidationException($"Plik licencji ma nieprawidłowy format: {ex.Message}");
        }

        if (license is null || string.IsNullOrWhiteSpace(license.Product) ||
            string.IsNullOrWhiteSpace(license.Signature))
            throw new LicenseValidationException("Plik licencji jest niekompletny.");

        // Compares against the enum member's name, so an R2API license fails when Connector is
        // expected.
        if (!string.Equals(license.Product, expectedProduct.ToString(), StringComparison.Ordinal))
            throw new LicenseValidationException(
                $"Licencja jest przeznaczona dla produktu {license.Product}, a nie {expectedProduct}.");

        // Only an expiry strictly earlier than now fails; a license expiring exactly at now still
        // passes.
        if (license.ExpiresAtUtc < now)
            throw new LicenseValidationException($"Licencja wygasła {license.ExpiresAtUtc:yyyy-MM-dd} UTC.");

        if (!HasValidSignature(license))
            throw new LicenseValidationException("Podpis licencji jest nieprawidłowy.");
    }

    /// <summary>
    /// Turns malformed Base64 and crypto failures into false, so ValidateFile reports them as an
    /// invalid signature.
    /// </summary>
    private static bool HasValidSignature(LicenseDocument license)
    {
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            byte[] payload = LicenseSignature.CreatePayload(license.Product, license.ExpiresAtUtc);
            byte[] signature = Convert.FromBase64String(license.Signature);
            // Editing the product or expiry after signing changes the payload, so verification
            // fails.
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
