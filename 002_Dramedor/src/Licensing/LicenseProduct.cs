/*
 * Products a license can name; member names are matched verbatim against license files.
 */
namespace Dramedor.Licensing;

public enum LicenseProduct
{
    Connector,
    R2API
}
