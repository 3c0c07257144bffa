using System.Text.Json;

namespace NorviNex;

/// <summary>
/// JSON settings of the engine pipe and its stores: camelCase names both ways.
/// </summary>
public static class Json
{
    /// <summary>
    /// Web defaults also match names case-insensitively on read and accept quoted numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
