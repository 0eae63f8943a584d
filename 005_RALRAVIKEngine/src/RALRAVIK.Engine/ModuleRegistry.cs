/*
 * Finds classes that implement each pipeline-stage interface in the listed module assemblies and
 * picks one per stage, or a fallback class from this engine assembly when none is usable. The
 * constructor does all discovery: it loads the assemblies, selects one binding per contract
 * (forced by name, chosen by naming convention, or a fallback) and collects every mesh importer
 * and exporter type. Create then builds instances, with constructor injection of the machine
 * model, the printer config, other stage instances and a profiles directory, caching each stage so
 * modules share one object. MachineFactory turns printer settings into the MachineModel that
 * Create injects.
 */
using System.Reflection;
using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;
using RALRAVIK.Engine.Fallbacks;

namespace RALRAVIK.Engine;

/// <summary>
/// Discovers implementations of the pipeline-stage contracts declared in the
/// <c>RALRAVIK.*</c> module assemblies and builds a <see cref="ModuleSet"/> from them. A
/// module that implements a stage (say <c>IKinematics</c>) is found because its class
/// implements that interface - no attribute is needed. Every stage without a usable
/// implementation is bound to a fallback class instead, so the pipeline is
/// always runnable. A module's constructor may ask for the other contracts and gets them
/// injected.</summary>
public sealed class ModuleRegistry
{
    /// <summary>The pipeline stage contracts, for which each module may provide an implementation.</summary>
    public static readonly (Type Interface, string Module)[] Contracts =
    [
        (typeof(IMeshImporter), "Core"), (typeof(IMeshExporter), "Core"), (typeof(IMeshRepair), "Core"),
        (typeof(ILayerPlanner), "Slicing"), (typeof(ISlicer), "Slicing"), (typeof(IRegionClassifier), "Slicing"),
        (typeof(IToolpathGenerator), "Toolpath"), (typeof(ISupportGenerator), "Support"),
        (typeof(IKinematics), "Motion"), (typeof(IMotionPlanner), "Motion"),
        (typeof(ICollisionChecker), "Motion"), (typeof(IGCodeWriter), "Motion"),
        (typeof(IAnalysis), "Analysis"), (typeof(ISettingsSchema), "Settings"), (typeof(IProfileStore), "Settings"),
    ];

    /// <summary>
    /// Assembly names tried in this order by the constructor; types from all of them go into one
    /// candidate pool.
    /// </summary>
    public static readonly string[] ModuleAssemblies =
        ["RALRAVIK.Core", "RALRAVIK.Slicing", "RALRAVIK.Toolpath", "RALRAVIK.Support", "RALRAVIK.Motion", "RALRAVIK.Settings", "RALRAVIK.Analysis"];

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the shared registry once, with default options, on
    /// first access to Default.
    /// </summary>
    private static readonly Lazy<ModuleRegistry> _default = new(() => new ModuleRegistry());
    public static ModuleRegistry Default => _default.Value;

    /// <summary>
    /// One binding per contract, keyed by interface type; Binding, IsReal and MakeStage look stages
    /// up here.
    /// </summary>
    private readonly Dictionary<Type, ModuleBinding> _byIface;
    /// <summary>
    /// Every usable importer type, real ones first in ordinal name order and fallbacks after;
    /// Create tries to instantiate them all, not just the bound one.
    /// </summary>
    private readonly List<Type> _importers;
    private readonly List<Type> _exporters;

    public RegistryOptions Options { get; }
    public IReadOnlyList<ModuleBinding> Bindings { get; }
    public IReadOnlyList<string> LoadErrors { get; }

    public ModuleRegistry(RegistryOptions? options = null)
    {
        Options = options ?? new RegistryOptions();
        var errors = new List<string>();
        var pool = new List<Type>();
        // With FallbacksOnly the pool stays empty, so every stage that has a fallback class gets
        // it.
        if (!Options.FallbacksOnly)
        {
            foreach (var name in ModuleAssemblies)
            {
                try
                {
                    // A missing or unloadable assembly is recorded in LoadErrors and skipped, so
                    // the remaining modules still register.
                    var asm = Assembly.Load(new AssemblyName(name));
                    try { pool.AddRange(asm.GetTypes()); }
                    catch (ReflectionTypeLoadException e)
                    {
                        // Types that did load are kept; only the failed ones are lost, with the
                        // first loader message noted.
                        pool.AddRange(e.Types.Where(t => t != null)!);
                        errors.Add(name + ": some types failed to load (" + e.LoaderExceptions.FirstOrDefault()?.Message + ")");
                    }
                }
                catch (Exception e) { errors.Add($"{name}: assembly not loadable ({e.GetType().Name}: {e.Message})"); }
            }
        }
        // Fallback classes are found by their FallbackAttribute and are gathered even when
        // FallbacksOnly is set.
        var fallbacks = typeof(ModuleRegistry).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<Fallbacks.FallbackAttribute>() != null).ToList();
        LoadErrors = errors;

        var bindings = new List<ModuleBinding>();
        foreach (var (iface, module) in Contracts)
        {
            // Sorting by full name with ordinal comparison makes the choice below independent of
            // assembly and reflection order.
            var real = pool.Where(t => Usable(t, iface)).OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
            var fbs = fallbacks.Where(t => Usable(t, iface)).ToList();
            Type? impl = null; var reason = ""; var isFallback = false;
            var envVar = "RALRAVIK_IMPL_" + iface.Name;
            // An options entry keyed by the interface name wins over the environment variable,
            // e.g. RALRAVIK_IMPL_IKinematics; blank values are ignored.
            var want = Options.Prefer.TryGetValue(iface.Name, out var p) ? p : Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrWhiteSpace(want))
            {
                // A forced name may match the full or the simple name and may select a fallback
                // class; if nothing matches, the reason records it and automatic selection
                // continues.
                impl = real.Concat(fbs).FirstOrDefault(t => t.FullName == want || t.Name == want);
                reason = impl != null ? "forced by " + (Options.Prefer.ContainsKey(iface.Name) ? "options" : envVar) : "requested '" + want + "' not found";
            }
            if (impl == null && real.Count > 0)
            {
                // For IKinematics this gives "Kinematics": a class with exactly that name wins,
                // then the first whose name starts with Default, Auto or Composite, else the first
                // in ordinal order.
                var bare = iface.Name[1..];
                impl = real.FirstOrDefault(t => t.Name == bare)
                    ?? real.FirstOrDefault(t => t.Name.StartsWith("Default") || t.Name.StartsWith("Auto") || t.Name.StartsWith("Composite")) ?? real[0];
                // Importers and exporters are all collected separately, so several candidates
                // there are not noted in the reason.
                if (real.Count > 1 && iface != typeof(IMeshImporter) && iface != typeof(IMeshExporter))
                    reason = (reason.Length > 0 ? reason + "; " : "") + $"{real.Count} candidates: {string.Join(", ", real.Select(c => c.Name))}";
            }
            // A forced fallback class is marked as a fallback too, so IsReal, Strict and
            // FallbacksInUse treat it like an automatic one.
            if (impl == null && fbs.Count > 0) { impl = fbs[0]; isFallback = true; }
            else if (impl != null && impl.GetCustomAttribute<Fallbacks.FallbackAttribute>() != null) isFallback = true;
            bindings.Add(new ModuleBinding(iface, module, impl, isFallback, real, reason));
        }
        Bindings = bindings;
        _byIface = bindings.ToDictionary(b => b.Interface);

        // Built from the whole pool, independent of which importer the binding chose.
        _importers = pool.Where(t => Usable(t, typeof(IMeshImporter))).OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
        _importers.AddRange(fallbacks.Where(t => Usable(t, typeof(IMeshImporter))));
        _exporters = pool.Where(t => Usable(t, typeof(IMeshExporter))).OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
        _exporters.AddRange(fallbacks.Where(t => Usable(t, typeof(IMeshExporter))));

        // Strict mode fails construction when any stage is unbound or only has a fallback, listing
        // each as "IName (RALRAVIK.Module)".
        if (Options.Strict && bindings.Any(b => b.IsFallback || b.Implementation == null))
            throw new InvalidOperationException("strict module registry: these interfaces have no real implementation:\n  " +
                string.Join("\n  ", bindings.Where(b => b.IsFallback || b.Implementation == null).Select(b => b.Interface.Name + " (RALRAVIK." + b.Module + ")")));
    }

    /// <summary>
    /// A candidate must be a public, concrete, closed class implementing the interface, and
    /// instantiable either through a public constructor or a static singleton accessor.
    /// </summary>
    private static bool Usable(Type t, Type iface) => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.IsPublic && iface.IsAssignableFrom(t)
        && (t.GetConstructors().Length > 0 || Singleton(t) != null);

    /// <summary>A way to obtain a shared instance when the type has no public constructor
    /// (a singleton module): a static <c>Init()</c>, or a static <c>Instance</c>/<c>Default</c>.</summary>
    private static Func<object?>? Singleton(Type t)
    {
        // A public static parameterless Init whose return type is assignable to the class is
        // checked first.
        var init = t.GetMethod("Init", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
        if (init != null && t.IsAssignableFrom(init.ReturnType))
            return () => init.Invoke(null, null);
        // For each name the property is tried before the field; the first accessor whose type is
        // assignable to the class is used.
        foreach (var name in new[] { "Instance", "Default" })
        {
            var prop = t.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (prop != null && t.IsAssignableFrom(prop.PropertyType)) return () => prop.GetValue(null);
            var field = t.GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field != null && t.IsAssignableFrom(field.FieldType)) return () => field.GetValue(null);
        }
        return null;
    }

    private IProfileStore WithBuiltIns(IProfileStore store)
    {
        // The fallback store already holds the built-in profiles, so wrapping it would only
        // duplicate them.
        if (store is FallbackProfileStore) return store;   // already the built-ins
        // Only a store with printers, filaments and processes all non-empty is used alone; if any
        // of the three is empty the built-ins are combined with it.
        if (store.Printers.Count > 0 && store.Filaments.Count > 0 && store.Processes.Count > 0) return store;   // has content
        return new CompositeProfileStore(store, new FallbackProfileStore(Options.ProfilesDirectory));
    }

    /// <summary>Calls the static <c>Init()</c> of the real settings schema module, if it has one,
    /// before any other module is constructed.</summary>
    private void InitSettingsModule()
    {
        // Under FallbacksOnly the schema binding is never a real module, so there is nothing to
        // initialise.
        if (Options.FallbacksOnly) return;
        var b = _byIface[typeof(ISettingsSchema)];
        if (b.Implementation == null || b.IsFallback) return;
        // A missing Init returns null here, and any exception it throws is swallowed so Create
        // continues.
        try { b.Implementation.GetMethod("Init", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null); } catch { /* best effort */ }
    }

    /// <summary>The binding for a given stage contract.</summary>
    public ModuleBinding Binding<T>() => _byIface[typeof(T)];

    /// <summary>True if a real module (not a fallback) provides the given stage.</summary>
    public bool IsReal<T>() => _byIface.TryGetValue(typeof(T), out var b) && b.Implementation != null && !b.IsFallback;

    /// <summary>Human-readable report of what was bound where.</summary>
    public IEnumerable<string> Report()
    {
        foreach (var b in Bindings) yield return b.ToString();
        foreach (var e in LoadErrors) yield return "load: " + e;
    }

    /// <summary>The stages that are using a fallback.</summary>
    public IReadOnlyList<string> FallbacksInUse => Bindings.Where(b => b.IsFallback).Select(b => b.Interface.Name + " (RALRAVIK." + b.Module + ")").ToList();

    /// <summary>
    /// Each call builds a fresh set of instances; the printer config, or an empty "printer" set, is
    /// what constructors receive for ConfigSet parameters.
    /// </summary>
    public ModuleSet Create(ConfigSet? printer = null)
    {
        InitSettingsModule();
        // the machine is needed by the kinematics modules, so build it before they are resolved
        var machine = MachineFactory.FromConfig(printer ?? new ConfigSet("printer"));
        // Per-call cache by interface: each stage is constructed once, and a module that asks for
        // it in its constructor gets the same instance that ModuleSet exposes.
        var made = new Dictionary<Type, object?>();

        object? MakeStage(Type iface, int depth)
        {
            if (made.TryGetValue(iface, out var m)) return m;
            // A chain deeper than eight injections is treated as a cycle; when thrown inside a
            // nested constructor parameter, the catch in Make marks that constructor unusable
            // instead.
            if (depth > 8) throw new InvalidOperationException("constructor dependency cycle at " + iface.Name);
            var b = _byIface[iface];
            var impl = b.Implementation ?? throw new InvalidOperationException(iface.Name + ": no implementation in RALRAVIK." + b.Module + " and no fallback");
            var made1 = Make(impl, depth);
            // When no constructor of a real module can be satisfied, a fallback for the same
            // interface is built in its place; a fallback binding gets no second chance.
            if (made1 == null)
            {
                made1 = (b.IsFallback ? null : FallbackInstead(iface, depth))
                    ?? throw new InvalidOperationException($"{iface.Name}: cannot construct {impl.FullName} - no public constructor with resolvable parameters ({Sig(impl)})");
            }
            made[iface] = made1;
            return made1;
        }
        object? FallbackInstead(Type iface, int depth)
        {
            // Takes the first fallback class for the interface as reflection lists it, not the
            // binding's ordering.
            var fb = typeof(ModuleRegistry).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<Fallbacks.FallbackAttribute>() != null && Usable(t, iface));
            return fb != null ? Make(fb, depth) : null;
        }

        object? Make(Type impl, int depth)
        {
            // A singleton accessor is preferred over constructors; if it returns null the
            // constructors are still tried, and a throwing accessor is rethrown with its inner
            // exception.
            var singleton = Singleton(impl);
            if (singleton != null) { try { var inst = singleton(); if (inst != null) return inst; } catch (TargetInvocationException te) { throw new InvalidOperationException(impl.FullName + " singleton failed: " + te.InnerException?.Message, te.InnerException); } }
            // Constructors with the most parameters are tried first, so the richest one whose
            // parameters can all be filled is used.
            foreach (var ctor in impl.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var ps = ctor.GetParameters(); var args = new object?[ps.Length]; bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (pt == typeof(MachineModel)) { args[i] = machine; continue; }
                    if (pt == typeof(ConfigSet)) { args[i] = printer ?? new ConfigSet("printer"); continue; }
                    // Any stage contract except IMeshImporter is resolved through MakeStage and
                    // shared; an IMeshImporter parameter falls through to the default-value rule.
                    if (_byIface.ContainsKey(pt) && pt != typeof(IMeshImporter))   // services get injected
                    {
                        try { args[i] = MakeStage(pt, depth + 1); }
                        catch { ok = false; }
                        continue;
                    }
                    // A string parameter whose lowercased name contains dir, path, folder or root,
                    // e.g. profilesDir, receives ProfilesDirectory when that option is set.
                    if (pt == typeof(string) && Options.ProfilesDirectory != null && (ps[i].Name ?? "").ToLowerInvariant() is var nm && (nm.Contains("dir") || nm.Contains("path") || nm.Contains("folder") || nm.Contains("root"))) { args[i] = Options.ProfilesDirectory; continue; }
                    // Any other parameter without a default value makes this constructor unusable,
                    // and the loop moves on to the next shorter one.
                    if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue; else { ok = false; }
                }
                if (ok) {
                try { return ctor.Invoke(args); } catch (TargetInvocationException te) { throw new InvalidOperationException(impl.FullName + " constructor failed: " + te.InnerException?.Message, te.InnerException); }
                }
            }
            // Null tells MakeStage that no constructor fit, which triggers its fallback
            // substitution or error.
            return null;
        }

        // The schema is built before the other stages because the default lookup installed next
        // reads from this instance.
        var schema = (ISettingsSchema)MakeStage(typeof(ISettingsSchema), 0)!;
        // An already installed lookup is left in place; defaults are formatted with the invariant
        // culture, so 0.4 becomes "0.4" whatever the current locale.
        if (ConfigSet.DefaultLookup == null) ConfigSet.DefaultLookup = k => { var d = schema.Find(k)?.Default; return d == null ? null : Convert.ToString(d, System.Globalization.CultureInfo.InvariantCulture); };
        SettingsTracker.EnsureInstalled();
        // every importer found
        var importers = new List<IMeshImporter>();
        // An importer type for which Make returns null is skipped, while a constructor exception
        // propagates out of Create.
        foreach (var t in _importers) if (Make(t, 0) is IMeshImporter im) importers.Add(im);
        var exporters = new List<IMeshExporter>();
        foreach (var t in _exporters) { try { if (Make(t, 0) is IMeshExporter ex) exporters.Add(ex); } catch { /* an exporter that cannot be constructed is not offered */ } }

        return new ModuleSet
        {
            Importers = importers,
            Exporter = (IMeshExporter)MakeStage(typeof(IMeshExporter), 0)!,
            Exporters = exporters,
            Repair = (IMeshRepair)MakeStage(typeof(IMeshRepair), 0)!,
            Planner = (ILayerPlanner)MakeStage(typeof(ILayerPlanner), 0)!,
            Slicer = (ISlicer)MakeStage(typeof(ISlicer), 0)!,
            Classifier = (IRegionClassifier)MakeStage(typeof(IRegionClassifier), 0)!,
            Support = (ISupportGenerator)MakeStage(typeof(ISupportGenerator), 0)!,
            Toolpath = (IToolpathGenerator)MakeStage(typeof(IToolpathGenerator), 0)!,
            Kinematics = (IKinematics)MakeStage(typeof(IKinematics), 0)!,
            Motion = (IMotionPlanner)MakeStage(typeof(IMotionPlanner), 0)!,
            Collision = (ICollisionChecker)MakeStage(typeof(ICollisionChecker), 0)!,
            GCode = (IGCodeWriter)MakeStage(typeof(IGCodeWriter), 0)!,
            Analysis = (IAnalysis)MakeStage(typeof(IAnalysis), 0)!,
            Schema = schema,
            Profiles = WithBuiltIns((IProfileStore)MakeStage(typeof(IProfileStore), 0)!),
            Machine = machine,
        };
    }

    /// <summary>
    /// Lists every public constructor signature for the error message, e.g. "(MachineModel
    /// machine); (ConfigSet cfg, String dir)".
    /// </summary>
    private static string Sig(Type t) => string.Join("; ", t.GetConstructors().Select(c => "(" + string.Join(", ", c.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")"));
}

/// <summary>
/// Builds a <see cref="MachineModel"/> from printer settings: pivot length, C-axis offset,
/// head Y and frame resonance.</summary>
public static class MachineFactory
{
    public static MachineModel FromConfig(ConfigSet printer)
    {
        // the settings-matched model when there is one, otherwise built from the raw keys
        try
        {
            // The settings type is looked up by assembly-qualified name at run time, so the engine
            // compiles without referencing that assembly; a null lookup or any exception falls
            // through.
            var m = Type.GetType("RALRAVIK.Settings.MachineSettings, RALRAVIK.Settings", false)?.GetMethod("ToMachineModel",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, new[] { typeof(ConfigSet) });
            if (m?.Invoke(null, [printer]) is MachineModel mm) return mm;
        }
        catch { /* fall through */ }
        // Reached when the settings assembly or its ToMachineModel is missing, throws, or returns
        // something other than a MachineModel.
        return new MachineModel
        {
            PivotL = Cfg.F(printer, "machine_pivot_length", 60),
            CX = Cfg.F(printer, "machine_c_axis_x", 0),
            CY0 = Cfg.F(printer, "machine_c_axis_y", 0),
            HY = Cfg.F(printer, "machine_head_y", 0),
            FrameModeHz = Cfg.F(printer, "machine_frame_mode_hz", 43.3),
        };
    }
}
