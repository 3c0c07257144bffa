/*
 * Parses the text of one recorder dump into its header metadata and a table of numbers. The first
 * line must begin with the recorder tag. Its space-separated key=value tokens set the tick rate,
 * the kind map, the channel list and the mix ids. The second line names the CSV columns, and each
 * later line becomes one row of doubles that Col lets callers address by column name.
 */
using System.Globalization;

namespace NorviNex.Smart;

// One recorder CSV dump, parsed once into rows of doubles.
public sealed class RecorderCsv
{
    public int TickHz { get; init; } = 4;
    public Dictionary<string, string> KindIds { get; init; } = new(StringComparer.Ordinal);
    public List<string> Channels { get; init; } = new();
    public List<string> MixIds { get; init; } = new(); // dump channel order = mix column order
    public List<string> Columns { get; init; } = new();
    public List<double[]> Rows { get; init; } = new();

    /// <summary>
    /// With duplicate column names, only the first one is found.
    /// </summary>
    public int Col(string name) => Columns.IndexOf(name); // -1 if this log does not carry the channel

    // Throws on a dump without the recorder header; rows with the wrong cell count are skipped.
    public static RecorderCsv Parse(string text)
    {
        var lines = text.Split('\n');
        // Header and column lines are both required. Empty text splits into a single element, so
        // it throws here.
        if (lines.Length < 2 || !lines[0].StartsWith("# tordemex-recorder v1", StringComparison.Ordinal))
            throw new FormatException("not a tordemex-recorder v1 dump");
        var tickHz = 4;
        var kindIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var channels = new List<string>();
        var mixIds = new List<string>();
        foreach (var raw in lines[0].Split(' '))
        {
            // Tokens with no '=' or an empty key are skipped, which covers the tag words
            // themselves.
            int eq = raw.IndexOf('=');
            if (eq <= 0) continue;
            var key = raw[..eq];
            var value = raw[(eq + 1)..];
            switch (key)
            {
                case "tickHz":
                    // A failed TryParse still writes 0 to the out variable, so a malformed tickHz
                    // value leaves 0 rather than the default 4.
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out tickHz);
                    break;
                case "kinds":
                    foreach (var pair in value.Split('|', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int colon = pair.IndexOf(':');
                        // Only the first colon splits, so "a:b:c" maps a to "b:c". Pairs with no
                        // name are dropped, and a later duplicate name overwrites an earlier one.
                        if (colon > 0) kindIds[pair[..colon]] = pair[(colon + 1)..];
                    }
                    break;
                case "channels":
                    // A repeated key appends to the list instead of replacing it.
                    channels.AddRange(value.Split('|', StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "mix":
                    mixIds.AddRange(value.Split('|', StringSplitOptions.RemoveEmptyEntries));
                    break;
            }
        }

        var columns = lines[1].Split(',').ToList();
        var rows = new List<double[]>();
        for (int i = 2; i < lines.Length; i++)
        {
            // Skips blank lines, including the empty piece after a trailing newline.
            if (lines[i].Length == 0) continue;
            var cells = lines[i].Split(',');
            if (cells.Length != columns.Count) continue;
            var row = new double[cells.Length];
            for (int c = 0; c < cells.Length; c++)
                row[c] = double.TryParse(cells[c], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
            rows.Add(row);
        }

        return new RecorderCsv { TickHz = tickHz, KindIds = kindIds, Channels = channels, MixIds = mixIds, Columns = columns, Rows = rows };
    }
}
