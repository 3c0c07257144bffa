namespace NorviNex;

/// <summary>One resolved mix-source reading for a tick.</summary>
public readonly struct SensorReading
{
    public readonly double TempC;
    public readonly bool Fresh;

    /// <summary>
    /// Both fields are set only here, since a readonly struct cannot change them later.
    /// </summary>
    public SensorReading(double tempC, bool fresh)
    {
        TempC = tempC;
        Fresh = fresh;
    }
}
