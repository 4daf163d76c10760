/*
 * Carries the user-facing reason LicenseValidator rejected a license file.
 */
namespace Dramedor.Licensing;

public sealed class LicenseValidationException(string message) : Exception(message);
