/*
 * Two checks on a collection of required parameter names: whether it has any entries at all, and
 * whether "X_I" is among them.
 */
namespace Dramedor.R2API
{
    internal static class R2TableOpenPolicy
    {
        public static bool ShouldRunAfterOpen(IReadOnlyCollection<string> requiredParameters)
        {
            ArgumentNullException.ThrowIfNull(requiredParameters);
            // An empty collection gives false, and a null collection throws.
            return requiredParameters.Count > 0;
        }

        public static bool RequiresEmployeeContext(IReadOnlyCollection<string> requiredParameters)
        {
            ArgumentNullException.ThrowIfNull(requiredParameters);
            // The comparison is ordinal and ignores case, so "x_i" also matches.
            return requiredParameters.Contains("X_I", StringComparer.OrdinalIgnoreCase);
        }
    }
}
