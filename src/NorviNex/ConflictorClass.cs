/*
 * Holds three fixed string codes that name conflictor classes.
 */
namespace NorviNex;

public static class ConflictorClass
{
    public const string SuperIo = "superio";
    public const string VendorHub = "vendorHub";
    public const string RgbOnly = "rgbOnly";
}
