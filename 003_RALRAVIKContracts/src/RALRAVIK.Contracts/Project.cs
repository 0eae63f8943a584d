namespace RALRAVIK.Contracts;

public sealed class Project
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts with one default scene, so a new project always has "Plate 1". The list itself cannot
    /// be replaced, only edited.
    /// </summary>
    public List<Scene> Plates { get; } = new() { new Scene() };
}

/// "Active scene" model: three per-domain configs
/// (Printer/Filament/Process) + a per-object override layer + the extruder->filament
/// binding. Effective(o) is the ONE merge the slicer/UI read (built-ins <- printer <-
/// filament <- process <- object); nothing else merges. Machine caps live in
/// RALRAVIK.Core.PrinterProfileDomain (one owner), NOT duplicated here.
public sealed class Scene
{
    public string Name { get; set; } = "Plate 1";
    public List<ModelObject> Objects { get; } = new();
    public ConfigSet Printer    { get; set; } = new("printer",    null);
    public ConfigSet Filament   { get; set; } = new("filament",   null);
    public ConfigSet Process    { get; set; } = new("process",    null);
    /// Extruder -> filament binding (OrcaSlicer filament_extruder convention). Empty =>
    /// Filament for every distinct object Extruder (single-extruder default).
    public List<ConfigSet> ExtruderFilaments { get; } = new();
    /// <summary>
    /// Argument order is the precedence order, printer &lt; filament &lt; process &lt; object.
    /// Reordering changes which value wins. With no object, the overrides argument is null.
    /// </summary>
    public ConfigSet Effective(ModelObject? o = null)
        => ConfigSet.Merge(Printer, Filament, Process, o?.Overrides);
}
