/*
 * Finds the HTTPS server certificate in a Windows certificate store from HttpsCertificateOptions.
 * It throws InvalidOperationException when the subject is blank, when the store or location name
 * does not parse, or when no certificate matches.
 */
using System.Security.Cryptography.X509Certificates;

namespace Dramedor.R2API;

internal static class HttpsCertificateLoader
{
    public static X509Certificate2 Load(HttpsCertificateOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Subject))
            throw new InvalidOperationException("Włączone HTTPS wymaga ustawienia Certificate:Subject.");
        // Store and location names parse case-insensitively, so "my" and "localmachine" match the
        // enum values.
        if (!Enum.TryParse<StoreName>(options.Store, true, out var storeName))
            throw new InvalidOperationException($"Nieprawidłowy magazyn certyfikatów: '{options.Store}'.");
        if (!Enum.TryParse<StoreLocation>(options.Location, true, out var storeLocation))
            throw new InvalidOperationException(
                $"Nieprawidłowa lokalizacja magazynu certyfikatów: '{options.Location}'.");

        using var store = new X509Store(storeName, storeLocation);
        store.Open(OpenFlags.ReadOnly);
        // Matches by subject distinguished name, keeps only valid certificates unless AllowInvalid
        // is set, and picks the one that expires last.
        var certificate = store.Certificates
            .Find(X509FindType.FindBySubjectDistinguishedName, options.Subject, !options.AllowInvalid)
            .OfType<X509Certificate2>()
            .OrderByDescending(certificate => certificate.NotAfter)
            .FirstOrDefault();

        return certificate ?? throw new InvalidOperationException(
            $"Nie znaleziono certyfikatu '{options.Subject}' w magazynie {storeLocation}\\{storeName}.");
    }
}
