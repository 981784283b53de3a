/*
 * Resolves interpreter variables through a chain of frames, each checked as its own slots, then
 * the Vars of an optional self object, then the enclosing frame. Get, Set, Has and GetInitial all
 * walk that order innermost first. Define and DefineConstant also keep a clone of the first value
 * for GetInitial.
 */
namespace codelanguage;

public class Environment
{
    private readonly Environment? _enclosing;
    private readonly CraftValue? _self;

    private readonly Dictionary<string, CraftValue> _values = new();
    private readonly Dictionary<string, CraftValue> _initialValues = new();
    private readonly HashSet<string> _constants = new();

    public Environment(Environment? enclosing = null, CraftValue? self = null)
    {
        _enclosing = enclosing;
        _self = self;
    }

    public void Define(string name, CraftValue value)
    {
        _values[name] = value;
        _initialValues[name] = CraftValue.CloneInitialValue(value);
    }

    public void DefineConstant(string name, CraftValue value)
    {
        _values[name] = value;
        _constants.Add(name);
        _initialValues[name] = CraftValue.CloneInitialValue(value);
    }

    public CraftValue Get(string name)
    {
        if (_values.TryGetValue(name, out var v)) return v;
        if (_self != null && _self.Vars.TryGetValue(name, out var sv)) return sv;
        if (_enclosing != null) return _enclosing.Get(name);
        throw new RuntimeError($"Undefined variable '{name}'.");
    }

    public void Set(string name, CraftValue value)
    {
        // A constant only blocks assignment in the frame that declared it, because an inner frame
        // is checked first and its own slot of the same name shadows it.
        if (_constants.Contains(name)) throw new RuntimeError($"Cannot reassign constant '{name}'.");
        if (_values.ContainsKey(name)) { _values[name] = value; return; }
        if (_self != null && _self.Vars.ContainsKey(name)) { _self.Vars[name] = value; return; }
        if (_enclosing != null) { _enclosing.Set(name, value); return; }
        // Only the root frame reaches this line, since every frame with an enclosing one recurses
        // first, so assigning an unknown name creates it in the outermost frame.
        _values[name] = value;
    }

    public bool Has(string name)
    {
        return _values.ContainsKey(name) || (_self != null && _self.Vars.ContainsKey(name)) || (_enclosing?.Has(name) ?? false);
    }

    public CraftValue? GetInitial(string name)
    {
        if (_initialValues.TryGetValue(name, out var initial)) return initial;
        if (_self != null && _self.Vars.ContainsKey(name)) return _self.GetInitialVar(name);
        return _enclosing?.GetInitial(name);
    }

    /// <summary>The variables of this frame and its enclosing frames short of <paramref name="globals"/>, inner names
    /// winning, less the interpreter's own "__" slots: the locals a debugger shows.</summary>
    internal Dictionary<string, CraftValue> LocalsUntil(Environment globals)
    {
        if (ReferenceEquals(this, globals)) return new();
        // Outer frames are gathered first and this frame's slots are written over them, which is
        // how inner names win; self Vars are not included.
        var locals = _enclosing?.LocalsUntil(globals) ?? new();
        foreach (var kv in _values)
            if (!kv.Key.StartsWith("__", StringComparison.Ordinal)) locals[kv.Key] = kv.Value;
        return locals;
    }

    /// <summary>Copies value slots into fresh frames but shares the global env.</summary>
    internal Environment CopyFramesForSpawn(Environment? sharedGlobal)
    {
        if (ReferenceEquals(this, sharedGlobal)) return this;
        // Each frame gets fresh dictionaries, so Define or Set on the copy's locals leaves the
        // original frames untouched, while the self object and the frame equal to sharedGlobal
        // stay shared.
        var copy = new Environment(_enclosing?.CopyFramesForSpawn(sharedGlobal), _self);
        foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
        foreach (var kv in _initialValues) copy._initialValues[kv.Key] = kv.Value;
        foreach (var c in _constants) copy._constants.Add(c);
        return copy;
    }
}
