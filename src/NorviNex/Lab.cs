/*
 * Exposes one compile-time constant flag, set to false, that other code can test.
 */
namespace NorviNex;

public static class Lab
{
    public const bool CompiledIn = false;
}
