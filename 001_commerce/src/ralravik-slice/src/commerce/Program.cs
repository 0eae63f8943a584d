/*
 * Parses the command line, builds a plate (a Scene) from profiles, projects and mesh files, then
 * either slices it to G-code with a printed report or saves it as a project or mesh file, with the
 * output extension choosing which. Profile names are resolved first from a module registry made
 * without a printer. Projects can then replace those profiles, and only after that are the
 * printer-specific modules created and used to load, orient and export models. Usage mistakes and
 * other failures are told apart by exception type, which Main turns into exit codes.
 */
using System.Globalization;
using RALRAVIK.Contracts;
using RALRAVIK.Engine;

namespace RALRAVIK.Cli;

/// <summary>ralravik-slice: stages models on a plate and slices them to G-code, or saves the staged plate as a
/// project or mesh file, and prints what each stage made of it.</summary>
public static class Program
{
    const string Usage = "usage: ralravik-slice MODEL... [-o OUT] [--printer NAME] [--filament NAME] [--process NAME] [--profiles DIR] [--orient]\n" +
                         "  MODEL  a mesh (.stl .obj .3mf .amf .step) or a .ralravik project\n" +
                         "  OUT    .gcode (default: named after the first model), .ralravik, or a mesh file";

    /// <summary>
    /// Separates command-line mistakes from every other failure: only this type makes Main print
    /// the usage text and return 2.
    /// </summary>
    sealed class UsageException(string message) : Exception(message);

    /// <summary>
    /// Returns 0 on success, 2 for a usage mistake and 1 for any other exception, printing the
    /// innermost exception's message so wrapped errors still show their cause.
    /// </summary>
    public static int Main(string[] args)
    {
        try { return Run(args, Console.Out); }
        catch (UsageException e) { Console.Error.WriteLine("ralravik-slice: " + e.Message); Console.Error.WriteLine(Usage); return 2; }
        catch (Exception e) { Console.Error.WriteLine("ralravik-slice: " + e.GetBaseException().Message); return 1; }
    }

    /// <summary>
    /// Report lines go to the given writer, but errors are printed by Main to Console.Error.
    /// </summary>
    static int Run(string[] args, TextWriter o)
    {
        var models = new List<string>();
        string? output = null, printerName = null, filamentName = null, processName = null, profiles = null;
        bool orient = false;
        for (int i = 0; i < args.Length; i++)
        {
            // Advances the shared loop index, so an option's value is consumed and not taken as a
            // model; for "-o" as the last argument, ++i reaches args.Length and args[i - 1] names
            // "-o" itself in the message.
            string Value() => ++i < args.Length ? args[i] : throw new UsageException(args[i - 1] + " needs a value");
            switch (args[i])
            {
                case "-o" or "--output": output = Value(); break;
                case "--printer": printerName = Value(); break;
                case "--filament": filamentName = Value(); break;
                case "--process": processName = Value(); break;
                case "--profiles": profiles = Value(); break;
                case "--orient": orient = true; break;
                // Help is routed through UsageException, so it prints the usage text and exits
                // with code 2.
                case "-h" or "--help": throw new UsageException("help");
                default:
                    // Any other argument starting with '-' is rejected, so a model path beginning
                    // with '-' cannot be given.
                    if (args[i].StartsWith('-')) throw new UsageException("unknown option " + args[i]);
                    models.Add(args[i]);
                    break;
            }
        }
        if (models.Count == 0) throw new UsageException("no model given");

        // profiles, then the modules built for the chosen printer
        var registry = new ModuleRegistry(new RegistryOptions { ProfilesDirectory = profiles });
        // This registry instance is used only for its profile store; the printer-specific modules
        // are created later, once the printer is final.
        var store = registry.Create().Profiles;
        // A given name is looked up, and a missing name falls back to the default profile of that
        // kind.
        ConfigSet Pick(IReadOnlyList<ConfigSet> list, string? name, string kind)
            => name != null ? SceneTools.FindProfile(list, name, kind) : SceneTools.DefaultProfile(list, kind);
        var scene = new Scene
        {
            Printer = Pick(store.Printers, printerName, "printer"),
            Filament = Pick(store.Filaments, filamentName, "filament"),
            Process = Pick(store.Processes, processName, "process"),
        };
        // Projects are applied in command-line order and only their first plate is read, so a
        // later project's profiles replace an earlier one's. A profile named on the command line
        // always wins, while objects and extruder filaments accumulate.
        foreach (var project in models.Where(IsProject))
        {
            var plate = ProjectIO.Load(project).Plates[0];
            (scene.Printer, scene.Filament, scene.Process) = (printerName == null ? plate.Printer : scene.Printer,
                filamentName == null ? plate.Filament : scene.Filament, processName == null ? plate.Process : scene.Process);
            scene.ExtruderFilaments.AddRange(plate.ExtruderFilaments);
            scene.Objects.AddRange(plate.Objects);
        }
        // Created here because a project may have replaced the printer picked above.
        var mods = registry.Create(scene.Printer);
        var loaded = SceneTools.Load(mods, models.Where(m => !IsProject(m)));
        scene.Objects.AddRange(loaded);
        if (orient) SceneTools.AutoOrient(mods, scene);
        if (loaded.Count > 0) SceneTools.Arrange(scene); // a project alone keeps its placement; new models are arranged with it

        foreach (var line in registry.Report()) o.WriteLine(line);
        o.WriteLine($"profiles: printer '{scene.Printer.Name}', filament '{scene.Filament.Name}', process '{scene.Process.Name}'");
        // With no -o, "box.stl" slices to "box.gcode"; a project given first yields its own name
        // with ".gcode".
        output ??= Path.ChangeExtension(models[0], ".gcode");
        // Lower-cased so ".GCODE" or ".Ralravik" pick the same branch.
        switch (Path.GetExtension(output).ToLowerInvariant())
        {
            case ".gcode":
                Slice(new FilePipeline(mods, registry), scene, output, o);
                break;
            case ".ralravik":
                var saved = new Project { Name = Path.GetFileNameWithoutExtension(output) };
                saved.Plates[0] = scene;
                ProjectIO.Save(output, saved);
                break;
            default:
                // Any other extension goes to the exporter chosen for that path, and only the
                // objects are written, not the profiles.
                mods.ExporterFor(output).Write(output, scene.Objects);
                break;
        }
        o.WriteLine("wrote " + output);
        return 0;
    }

    static bool IsProject(string path) => path.EndsWith(".ralravik", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the whole pipeline, then prints per-object mesh, layer, overhang and strength lines,
    /// followed by the estimate, collisions, validation messages, warnings, per-stage timings and
    /// the total time.
    /// </summary>
    static void Slice(FilePipeline pipeline, Scene scene, string output, TextWriter o)
    {
        var r = pipeline.Run(scene, output);
        foreach (var obj in r.Objects)
        {
            var m = obj.Mesh;
            o.WriteLine($"object '{obj.Name}': {m.Vertices} vertices, {m.Triangles} triangles, {(m.Manifold ? "closed" : $"{m.OpenEdges} open edges")}, " +
                        F($"volume {m.Volume:0.#} mm3; repair: {string.Join("; ", m.Fixes)}"));
            o.WriteLine(F($"  {obj.Layers} layers ({obj.Plan.Strategy}), bounds {obj.Bounds.Min} .. {obj.Bounds.Max}"));
            o.WriteLine("  overhangs: " + OverhangText.Describe(obj));
            if (obj.Strength is { } s)
                o.WriteLine(F($"  strength: weakest load direction {s.WeakestLoadDirectionDeg:0} deg, infill modulus {s.EffectiveInfillModulusMPa:0} MPa (advisory)"));
        }
        var e = r.Job.Estimate;
        // Time is rounded to whole seconds before formatting, so 3725.6 s prints as 01:02:06;
        // filament length is divided by 1000, so 2345 mm prints as 2.345 m.
        o.WriteLine(F($"estimate: {TimeSpan.FromSeconds(Math.Round(e.TimeS)):c}, filament {e.FilamentMm / 1000:0.###} m / {e.FilamentG:0.##} g, cost ") +
                    Money.Format(e.Cost, scene.Effective(null)));
        o.WriteLine(r.Collisions.Count == 0 ? "collisions: none" : "collisions:");
        foreach (var c in r.Collisions) o.WriteLine("  " + c);
        foreach (var v in r.Validation) o.WriteLine("validation: " + v);
        foreach (var w in r.Job.Warnings) o.WriteLine("warning: " + w);
        foreach (var t in r.Timings)
            o.WriteLine(F($"timing: {t.Stage,-10} {t.Object,-16} {t.Seconds,8:0.000} s{(t.Cached ? " (cached)" : "")}, {t.KeysRead} keys read"));
        o.WriteLine(F($"total {r.TotalSeconds:0.00} s"));
    }

    /// <summary>
    /// Formats with the invariant culture so decimals print with '.' on any machine locale, which
    /// the report's numbers and the tests' patterns rely on.
    /// </summary>
    static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
