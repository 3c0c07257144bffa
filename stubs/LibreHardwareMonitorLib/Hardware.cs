// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), which no package registry
// here serves. It is not that library: it presents the simulated machine of machine.json (or of the file that
// LHM_STUB_MACHINE names), with only the members that NorviNex calls. Temperatures carry ±0.05 °C of noise,
// as a real sensor's readings do.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Imitates part of LibreHardwareMonitor's hardware API from a JSON machine description. Open
/// parses the file and keeps the top-level nodes whose kind is enabled, and the motherboard flag
/// also gates every kind other than CPU and NVIDIA GPU. Each SimHardware.Update parses the whole
/// file again to refresh its sensor values. A fan's speed is worked out from its duty and reads
/// zero below the node's stall duty.
/// </summary>
public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia }

public enum SensorType { Temperature, Fan, Control }

public interface IParameter { }

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    string Identifier { get; }
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    string Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    IControl? Control { get; }
}

public interface IControl
{
    void SetSoftware(float value);
    void SetDefault();
}

/// <summary>The simulated machine: Open loads the file's hardware of the enabled kinds.</summary>
public sealed class Computer : IComputer
{
    public bool IsMotherboardEnabled { get; set; }
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

    public void Open()
    {
        var path = Environment.GetEnvironmentVariable("LHM_STUB_MACHINE") ?? Path.Combine(AppContext.BaseDirectory, "machine.json");
        Hardware = SimHardware.Load(path).Select(n => new SimHardware(path, n!)).Where(Enabled).ToList<IHardware>();
    }

    private bool Enabled(IHardware h) => h.HardwareType switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.GpuNvidia => IsGpuEnabled,
        _ => IsMotherboardEnabled,
    };

    public void Close() => Hardware = new List<IHardware>();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var h in Hardware) h.Accept(visitor);
    }
}

/// <summary>One node of the file; Update reads its entry again.</summary>
internal sealed class SimHardware : IHardware
{
    private readonly string _path;
    private readonly SimControl[] _controls;

    public SimHardware(string path, JsonNode node)
    {
        _path = path;
        Identifier = (string)node["id"]!;
        Name = (string)node["name"]!;
        HardwareType = Enum.Parse<HardwareType>((string)node["type"]!);
        SubHardware = (node["subHardware"]?.AsArray() ?? new JsonArray()).Select(n => new SimHardware(path, n!)).ToArray<IHardware>();
        var temps = node["temperatures"]?.AsArray() ?? new JsonArray();
        var fans = node["fans"]?.AsArray() ?? new JsonArray();
        _controls = fans.Select(_ => new SimControl()).ToArray();
        Sensors = temps.Select((t, i) => new SimSensor(this, SensorType.Temperature, i, (string)t!["name"]!, null))
            .Concat(fans.Select((f, i) => new SimSensor(this, SensorType.Fan, i, (string)f!["name"]!, null)))
            .Concat(fans.Select((f, i) => new SimSensor(this, SensorType.Control, i, (string)f!["name"]!, _controls[i])))
            .ToArray<ISensor>();
        Apply(node);
    }

    public string Identifier { get; }
    public string Name { get; }
    public HardwareType HardwareType { get; }
    public IHardware[] SubHardware { get; }
    public ISensor[] Sensors { get; }

    /// <summary>
    /// Unlike the library, which polls the device, this Update re-reads the file and throws when
    /// the node's id is no longer found in it.
    /// </summary>
    public void Update() => Apply(Find(Load(_path), Identifier) ?? throw new InvalidOperationException(Identifier + " is gone from " + _path));

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    internal static JsonArray Load(string path) =>
        JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!["hardware"]!.AsArray();

    private static JsonNode? Find(JsonArray nodes, string id)
    {
        foreach (var n in nodes)
        {
            if ((string?)n?["id"] == id) return n;
            if (n?["subHardware"] is JsonArray sub && Find(sub, id) is { } found) return found;
        }
        return null;
    }

    private void Apply(JsonNode node)
    {
        foreach (SimSensor s in Sensors)
        {
            if (s.SensorType == SensorType.Temperature)
            {
                s.Value = (float)((double)node["temperatures"]![s.Index]!["value"]! + (Random.Shared.NextDouble() - 0.5) * 0.1);
                continue;
            }
            var fan = node["fans"]![s.Index]!;
            // The duty the fan really gets: another program's hold wins, then ours, then the BIOS's.
            double duty = (double?)fan["heldAt"] ?? _controls[s.Index].Software ?? (double)fan["biosDuty"]!;
            s.Value = s.SensorType == SensorType.Control ? (float)duty
                : duty < (double)fan["stallDuty"]! ? 0f : (float)((double)fan["maxRpm"]! * duty / 100.0);
        }
    }
}

internal sealed class SimSensor : ISensor
{
    public SimSensor(IHardware hardware, SensorType type, int index, string name, IControl? control)
    {
        Identifier = $"{hardware.Identifier}/{type.ToString().ToLowerInvariant()}/{index}";
        SensorType = type;
        Index = index;
        Name = name;
        Control = control;
    }

    public string Identifier { get; }
    public string Name { get; }
    public SensorType SensorType { get; }
    public int Index { get; }
    public float? Value { get; set; }
    public IControl? Control { get; }
}

/// <summary>A fan control: the software duty, or null when the BIOS drives it.</summary>
internal sealed class SimControl : IControl
{
    public double? Software { get; private set; }

    public void SetSoftware(float value) => Software = value;

    public void SetDefault() => Software = null;
}
