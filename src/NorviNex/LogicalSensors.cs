/*
 * Compiles virtual sensor definitions into a validated, dependency-ordered set and computes their
 * values once per tick. Compile checks ids, limits, operator arity, cycles and chain depth, then
 * orders the valid entries so every logical child comes before its parents. Evaluate groups
 * physical reads into slots keyed by sensor id and stale window, reads each slot at most once per
 * tick using a generation counter, combines each entry's sources, and reports every id with a
 * state, a value and the largest fresh physical reading beneath it. EvaluateModel runs the same
 * arithmetic over caller-supplied inputs. Generation stamps, slot caches and the results
 * dictionary are mutable members, so each Evaluate call must finish before the next starts.
 */
using System.Text.RegularExpressions;

namespace NorviNex;

/// <summary>
/// Derived numeric signals computed once per tick from the existing pool (real sensors +
/// injected telemetry).
/// </summary>
public readonly record struct LogicalResult(LogicalState State, double Value, double LeafMaxC, string Why)
{
    /// <summary>
    /// Ok and Stale both keep Value and differ only in the second flag; Invalid and Missing both
    /// become FreshValue.Missing, so readers cannot tell them apart.
    /// </summary>
    public FreshValue ToFresh() => State switch
    {
        LogicalState.Ok => new FreshValue(Value, true, true),
        LogicalState.Stale => new FreshValue(Value, false, true),
        _ => FreshValue.Missing
    };
}

/// <summary>
/// Immutable record of every resolved logical value for one tick/HAL snapshot.
/// </summary>
public sealed record LogicalSnapshot(long HalSeq, IReadOnlyDictionary<string, double> Values)
{
    public static readonly LogicalSnapshot Empty = new(0, new Dictionary<string, double>(StringComparer.Ordinal));
}

/// <summary>
/// Compiled logical set for one definition generation. The per-tick path is allocation-free.
/// </summary>
public sealed class LogicalSet
{
    /// <summary>
    /// MaxSensors limits addressable ids, MaxInputs limits sources per sensor, and MaxDepth limits
    /// the length of a chain of logical sensors.
    /// </summary>
    public const int MaxSensors = 32, MaxInputs = 16, MaxDepth = 4;
    public const string Prefix = "vs:";
    private const double Epsilon = 1e-9;

    private enum OpCode : byte { Max, Min, Avg, Sum, Weighted, Delta }

    /// <summary>
    /// Addressable means the entry is registered in _byId. Why holds the first rejection reason,
    /// and Valid is set only when no reason was found. EvalGen and LeafGen record the tick in which
    /// Value/State and Leaf were last computed.
    /// </summary>
    private sealed class Entry
    {
        public int Index; public string Id; public string Op = "max"; public OpCode Code;
        public MixSource[] Sources = Array.Empty<MixSource>(); public bool Addressable, Valid; public string Why;
        public int Depth; public Src[] Srcs = Array.Empty<Src>();
        public int EvalGen, LeafGen; public LogicalState State; public double Value, Leaf; public long Visit;
    }

    public int Count => _entries.Count;
    public IReadOnlyList<(string Id, string Why)> Invalid => _invalid;
    /// <summary>
    /// _preparedHz starts at -1 so the first Evaluate always builds the slots. _gen counts ticks,
    /// and _visit stamps each LeafWalk traversal.
    /// </summary>
    private int _preparedHz = -1, _gen; private long _visit;
    private Func<string, int, FreshValue> _readRaw;
    private readonly List<Entry> _entries = new(), _order = new();
    private readonly Dictionary<string, Entry> _byId = new(StringComparer.Ordinal);
    private readonly List<(string Id, string Why)> _invalid = new();
    /// <summary>
    /// These are parallel arrays indexed by slot: the sensor id, its stale window, the tick it was
    /// last read in, and the cached reading.
    /// </summary>
    private string[] _slotId = Array.Empty<string>(); private int[] _slotEff = Array.Empty<int>(), _slotGen = Array.Empty<int>();
    private FreshValue[] _slotVal = Array.Empty<FreshValue>();
    private readonly Stack<Entry> _walk = new();
    public string LastError { get; private set; }
    /// <summary>
    /// This is also true for rejected but addressable ids such as cycle or tooMany. It is false for
    /// bad or duplicate ids.
    /// </summary>
    public bool Defines(string id) => id != null && _byId.ContainsKey(id);
    public static bool IsLogicalId(string id) => id != null && id.StartsWith(Prefix, StringComparison.Ordinal);
    private LogicalSet() { }
    public static readonly LogicalSet Empty = new();
    /// <summary>
    /// An id is "vs:" followed by 1 to 48 letters, digits, dots, underscores or hyphens.
    /// </summary>
    private static readonly Regex IdRx = new(@"^vs:[A-Za-z0-9._-]{1,48}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A non-empty Sources list wins, even if filtering drops all of its items, which leaves the
    /// result empty. Inputs is used only when Sources is null or empty, and each input becomes a
    /// MixSource with only SensorId set.
    /// </summary>
    private static MixSource[] SourcesOf(VirtualSensor d) { var l = new List<MixSource>(); if (d.Sources?.Count>0) { foreach (var s in d.Sources) if (s!=null && !string.IsNullOrEmpty(s.SensorId)) l.Add(s); } else if (d.Inputs!=null) foreach (var i in d.Inputs) if (!string.IsNullOrEmpty(i)) l.Add(new MixSource{SensorId=i}); return l.ToArray(); }
    /// <summary>
    /// Returns the same array when it holds no logical ids.
    /// </summary>
    private static MixSource[] PhysicalOnly(MixSource[] s) { int n=0;foreach(var x in s) if(!IsLogicalId(x.SensorId))n++;if(n==s.Length)return s;var o=new MixSource[n];n=0;foreach(var x in s) if(!IsLogicalId(x.SensorId))o[n++]=x;return o; }
    /// <summary>
    /// Any unrecognised or null operator falls back to "max".
    /// </summary>
    private static string NormOp(string op) => op is "max"or"min"or"avg"or"weighted"or"sum"or"delta" ? op : "max";
    private static OpCode CodeOf(string op) => op switch { "min"=>OpCode.Min,"avg"=>OpCode.Avg,"sum"=>OpCode.Sum,"weighted"=>OpCode.Weighted,"delta"=>OpCode.Delta,_=>OpCode.Max };
    public static LogicalSet Compile(IReadOnlyList<VirtualSensor> defs)
    {
        var s = new LogicalSet();
        if (defs==null||defs.Count==0) return s;
        // If Build throws, a fresh set marks every non-null definition as badId and
        // non-addressable. Nothing is then evaluated, and each result is Invalid.
        try { s.Build(defs); } catch (Exception) { var d=new LogicalSet(); int i=0; foreach(var x in defs) if(x!=null) { d._entries.Add(new Entry{Index=i++,Id=x.Id,Valid=false,Why="badId"}); d._invalid.Add((x.Id??"","badId"));} return d; }
        return s;
    }
    private void Build(IReadOnlyList<VirtualSensor> defs)
    {
        var count=0; foreach(var d in defs) if(d!=null)
        {
            var e=new Entry{Index=_entries.Count,Id=d.Id,Op=NormOp(d.Op),Sources=SourcesOf(d)}; e.Code=CodeOf(e.Op); _entries.Add(e);
            // The first definition with a given id wins. Later copies are kept only so they can be
            // reported.
            if(d.Id==null||!IdRx.IsMatch(d.Id)){e.Why="badId";continue;} if(_byId.ContainsKey(d.Id)){e.Why="duplicate";continue;}
            // From the 33rd addressable id on, entries are rejected but stay addressable. Their
            // logical sources are stripped, so they cannot join cycles or leaf walks.
            e.Addressable=true; _byId[d.Id]=e; if(++count>MaxSensors){e.Why="tooMany";e.Sources=PhysicalOnly(e.Sources);continue;}
            if(e.Sources.Length==0){e.Why="empty";continue;} if(e.Sources.Length>MaxInputs){e.Why="tooManyInputs";continue;} if(e.Op=="delta"&&e.Sources.Length!=2){e.Why="deltaArity";continue;}
        }
        // Cycles are marked before depth is measured, so DepthOf only follows acyclic edges
        // between entries that are still valid.
        MarkCycles(); var state=new Dictionary<Entry,int>(ReferenceEqualityComparer.Instance);
        // A child rejected as tooDeep adds no depth to its parent. The parent stays valid but will
        // read that child as missing.
        foreach(var e in _entries) if(e.Addressable&&e.Why==null) DepthOf(e,state);
        foreach(var e in _entries) { if(e.Why!=null)_invalid.Add((e.Id??"",e.Why)); else e.Valid=true; }
        // Place is a post-order walk, so _order lists children before parents and holds only valid
        // entries.
        var placed=new HashSet<Entry>(ReferenceEqualityComparer.Instance); foreach(var e in _entries) if(e.Valid) Place(e,placed);
        // Srcs is built for invalid entries too, because their leaf walks still read physical
        // slots. Child is null for an unknown logical id.
        foreach(var e in _entries)
        {
            e.Srcs=new Src[e.Sources.Length];
            for(int i=0;i<e.Sources.Length;i++)
            {
                var x=e.Sources[i]; bool l=IsLogicalId(x.SensorId);
                e.Srcs[i]=new Src{S=x,Logical=l,Child=l&&_byId.TryGetValue(x.SensorId,out var c)? c:null,Slot=-1};
            }
        }
    }
    /// <summary>
    /// Runs Tarjan's strongly-connected-components algorithm over edges to known logical ids.
    /// </summary>
    private void MarkCycles()
    {
        int index=0; var idx=new Dictionary<Entry,int>(ReferenceEqualityComparer.Instance); var low=new Dictionary<Entry,int>(ReferenceEqualityComparer.Instance); var onStack=new HashSet<Entry>(ReferenceEqualityComparer.Instance); var stack=new Stack<Entry>();
        void Strong(Entry v)
        {
            idx[v]=low[v]=index++; stack.Push(v); onStack.Add(v);
            foreach(var i in v.Sources) if(IsLogicalId(i.SensorId)&&_byId.TryGetValue(i.SensorId,out var child)) { if(!idx.ContainsKey(child)){Strong(child);low[v]=Math.Min(low[v],low[child]);} else if(onStack.Contains(child)) low[v]=Math.Min(low[v],idx[child]);}
            if(low[v]!=idx[v]) return;
            var comp=new List<Entry>(); Entry w; do{w=stack.Pop();onStack.Remove(w);comp.Add(w);}while(!ReferenceEquals(w,v));
            // A component is cyclic if it has two or more members, or if its single member lists
            // itself as a source. An existing reason is not overwritten.
            bool cyclic=comp.Count>1; if(!cyclic) foreach(var i in v.Sources) if(string.Equals(i.SensorId,v.Id,StringComparison.Ordinal)){cyclic=true;break;}
            if(!cyclic) return; foreach(var c in comp) if(c.Why==null) c.Why="cycle";
        }
        foreach(var e in _entries) if(e.Addressable&&!idx.ContainsKey(e)) Strong(e);
    }
    private int DepthOf(Entry e,Dictionary<Entry,int> state)
    {
        // State 1 means in progress and 2 means done. A finished entry returns its depth only if
        // it is still valid.
        if(state.TryGetValue(e,out int s)) return s==2&&e.Why==null?e.Depth:0; state[e]=1; int best=0;
        foreach(var i in e.Sources)
        {
            if(!IsLogicalId(i.SensorId)||!_byId.TryGetValue(i.SensorId,out var c)||c.Why!=null) continue; if(state.TryGetValue(c,out var cs)&&cs==1) continue;
            int d=DepthOf(c,state); if(c.Why==null) best=Math.Max(best,d);
        }
        // Example: for a chain a→b→c→d→e, e gets depth 1 and a gets depth 5, so a alone becomes
        // tooDeep.
        e.Depth=1+best; if(e.Depth>MaxDepth) e.Why="tooDeep"; state[e]=2; return e.Why==null?e.Depth:0;
    }
    private void Place(Entry e,HashSet<Entry> placed)
    {
        if(!placed.Add(e)) return; foreach(var s in e.Sources) if(IsLogicalId(s.SensorId)&&_byId.TryGetValue(s.SensorId,out var c)&&c.Valid) Place(c,placed); _order.Add(e);
    }
    private void Prepare(int hz)
    {
        // The tick rate serves only as the cache key. Slots are rebuilt only when it changes, and
        // a repeated sensor with the same stale window shares one slot.
        if(_preparedHz==hz) return; var map=new Dictionary<(string,int),int>(); var ids=new List<string>();var eff=new List<int>();
        foreach(var e in _entries)
        {
            for(int i=0;i<e.Srcs.Length;i++)
                if(!e.Srcs[i].Logical)
                {
                    string id=e.Srcs[i].S.SensorId; int w=e.Srcs[i].S.StaleAfterMs;
                    if(!map.TryGetValue((id,w),out int slot)) { slot=ids.Count; map[(id,w)]=slot; ids.Add(id); eff.Add(w);}
                    e.Srcs[i].Slot=slot;
                }
        }
        _slotId=ids.ToArray(); _slotEff=eff.ToArray(); _slotVal=new FreshValue[ids.Count]; _slotGen=new int[ids.Count]; _preparedHz=hz;
    }
    /// <summary>
    /// The first read of a slot in a tick calls the reader. Later reads in the same tick return the
    /// cached value.
    /// </summary>
    private FreshValue Read(int slot) { if(_slotGen[slot]==_gen) return _slotVal[slot]; var v=_readRaw(_slotId[slot],_slotEff[slot]); _slotVal[slot]=v;_slotGen[slot]=_gen;return v; }
    private static double MaxNaN(double a,double b)=>double.IsNaN(a)?b:(double.IsNaN(b)?a:Math.Max(a,b));
    /// <summary>
    /// Returns the largest present, fresh, finite physical reading reachable from root through
    /// logical children. It returns NaN when there is none.
    /// </summary>
    private double LeafWalk(Entry root)
    {
        // The Visit stamp stops diamonds and cycles from being pushed twice within one traversal.
        if(root.LeafGen==_gen) return root.Leaf; long visit=++_visit; double m=double.NaN; var stack=_walk; stack.Clear(); root.Visit=visit; stack.Push(root);
        while(stack.Count>0)
        {
            // A descendant already resolved this tick contributes its cached maximum instead of
            // being expanded again.
            var n=stack.Pop(); if(!ReferenceEquals(n,root)&&n.LeafGen==_gen){m=MaxNaN(m,n.Leaf);continue;}
            foreach(var s in n.Srcs)
            {
                if(s.Logical) { var c=s.Child; if(c!=null&&c.Visit!=visit){c.Visit=visit;stack.Push(c);} continue; }
                var v=Read(s.Slot); if(v.Present&&v.Fresh&&double.IsFinite(v.Value)) m=MaxNaN(m,v.Value);
            }
        }
        root.Leaf=m;root.LeafGen=_gen;return m;
    }

    private readonly Dictionary<string,LogicalResult> _results=new(StringComparer.Ordinal);

    /// <summary>
    /// The returned dictionary is the same instance every time and is cleared on the next call. A
    /// caller that keeps results must copy them.
    /// </summary>
    public IReadOnlyDictionary<string, LogicalResult> Evaluate(Func<string,int,FreshValue> readRaw,int tickRateHz)
    {
        LastError=null; _results.Clear();
        if(_entries.Count==0)return _results;
        _readRaw=readRaw;
        try{
            Prepare(tickRateHz);
            // On wrap-around, every stamp is reset to 0 and _gen restarts at 1, so no old stamp
            // can match the current tick.
            if(++_gen==int.MaxValue){_gen=1;Array.Clear(_slotGen);foreach(var n in _entries){n.EvalGen=0;n.LeafGen=0;}}
            // Combine already stamps Leaf for this tick, so the LeafWalk call here just returns
            // that value.
            foreach(var e in _order) { Combine(e); e.EvalGen=_gen; _results[e.Id]=new LogicalResult(e.State,e.Value,LeafWalk(e),null); }
            // Rejected but addressable entries report Invalid along with their reason, and still
            // carry a leaf maximum.
            foreach(var e in _entries) if(!e.Valid&&e.Addressable) _results[e.Id]=new LogicalResult(LogicalState.Invalid,0,LeafWalk(e),e.Why);
            // TryAdd keeps a duplicate definition from overwriting the first entry's result for
            // the same id.
            foreach(var e in _entries) if(!e.Valid&&!e.Addressable&&e.Id!=null) _results.TryAdd(e.Id,new LogicalResult(LogicalState.Invalid,0,double.NaN,e.Why));
        }
        catch(Exception e){LastError=e.Message;_results.Clear();foreach(var n in _entries){n.EvalGen=0;n.LeafGen=0;if(n.Id!=null)_results.TryAdd(n.Id,new LogicalResult(LogicalState.Missing,0,double.NaN,n.Valid?null:n.Why));}}
        finally{_readRaw=null;}
        return _results;
    }

    /// <summary>
    /// Missing wins over every other outcome. Once a source is missing, the loop only keeps
    /// collecting the leaf maximum.
    /// </summary>
    private void Combine(Entry e)
    {
        e.State=LogicalState.Missing;e.Value=0;
        bool all=true,missing=false;double leaf=double.NaN;
        Acc a=new(e.Code);
        for(int i=0;i<e.Srcs.Length;i++)
        {
            var raw=e.Srcs[i].S;
            double v; bool fresh;
            if(e.Srcs[i].Logical)
            {
                var c=e.Srcs[i].Child; if(c!=null) leaf=MaxNaN(leaf,LeafWalk(c));
                if(missing)continue;
                // A logical child counts as missing if its id is unknown, it is invalid, it was
                // not evaluated this tick, or its state is Missing.
                if(c==null||!c.Valid||c.EvalGen!=_gen||c.State==LogicalState.Missing){missing=true;continue;}
                v=c.Value;fresh=c.State==LogicalState.Ok;
            }
            else
            {
                var f=Read(e.Srcs[i].Slot);
                if(f.Present&&f.Fresh&&double.IsFinite(f.Value)) leaf=MaxNaN(leaf,f.Value);
                if(missing)continue;
                // A stale but present reading is still used and makes the result Stale. For
                // example, fresh 40 and stale 42 under max give 42 Stale, with leaf 40.
                if(!f.Present){missing=true;continue;}
                v=f.Value;fresh=f.Fresh;
            }
            // Each input is offset and clamped before it is accumulated. A non-finite input makes
            // the whole entry Missing.
            double t=Breeze.Clamp(v+raw.OffsetC,raw.ClampMinC,raw.ClampMaxC); if(!double.IsFinite(t)) {missing=true;continue;}
            if(!fresh) all=false; a.Add(t,raw.Weight,i);
        }
        e.Leaf=leaf;e.LeafGen=_gen; if(missing||a.N==0) return; double r=a.Result(); if(!double.IsFinite(r)) return;
        e.State=all?LogicalState.Ok:LogicalState.Stale; e.Value=r;
    }
    /// <summary>
    /// Evaluates an id from caller-supplied leaf values, without freshness. Any null input,
    /// non-finite value, over-deep chain or exception yields null.
    /// </summary>
    public double? EvaluateModel(string id,Func<string,double?> leaf){try{return Model(id,leaf,0);}catch(Exception){return null;}}
    private double? Model(string id,Func<string,double?> leaf,int depth)
    {
        // Depth starts at 0 and each logical hop adds 1. Deeper than MaxDepth returns null.
        if(id==null||!_byId.TryGetValue(id,out var e)||!e.Valid||depth>MaxDepth) return null;
        var a=new Acc(e.Code);
        for(int i=0;i<e.Sources.Length;i++)
        {
            var s=e.Sources[i];var v=IsLogicalId(s.SensorId)?Model(s.SensorId,leaf,depth+1):leaf(s.SensorId);if(v is null)return null;
            double t=Breeze.Clamp(v.Value+s.OffsetC,s.ClampMinC,s.ClampMaxC);if(!double.IsFinite(t))return null;a.Add(t,s.Weight,i);
        }
        if(a.N==0)return null;double r=a.Result();return double.IsFinite(r)?r:null;
    }
    private struct Acc
    {
        private readonly OpCode _op;private double _acc,_wsum,_best,_v0,_v1;public int N;
        public Acc(OpCode o){_op=o;_acc=0;_wsum=0;_best=double.NaN;_v0=_v1=0;N=0;}
        /// <summary>
        /// Min and Max start from NaN, so the first value seeds them. Delta keeps source 0 and
        /// source 1 by index.
        /// </summary>
        public void Add(double v,double w,int i){N++;switch(_op){case OpCode.Min:_best=double.IsNaN(_best)?v:Math.Min(_best,v);break;case OpCode.Avg:case OpCode.Sum:_acc+=v;break;case OpCode.Weighted:_acc+=v*w;_wsum+=w;break;case OpCode.Delta:if(i==0)_v0=v;else _v1=v;break;default:_best=double.IsNaN(_best)?v:Math.Max(_best,v);break;}}
        /// <summary>
        /// Weighted example: 30 with weight 1 and 50 with weight 3 give 180/4 = 45. When the
        /// weights sum to nearly zero, the raw weighted sum is returned. Delta example: 70 and 65
        /// give 5.
        /// </summary>
        public double Result()=>_op switch{OpCode.Min=>_best,OpCode.Avg=>_acc/N,OpCode.Sum=>_acc,OpCode.Weighted=>Math.Abs(_wsum)<Epsilon?_acc:_acc/_wsum,OpCode.Delta=>_v0-_v1,_=>_best};
    }
    /// <summary>
    /// Slot indexes the slot arrays for a physical source. It stays -1 for logical sources.
    /// </summary>
    private struct Src { public MixSource S; public bool Logical; public Entry Child; public int Slot; }
}
