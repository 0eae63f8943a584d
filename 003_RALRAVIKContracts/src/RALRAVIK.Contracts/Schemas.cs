namespace RALRAVIK.Contracts;
public enum SettingType            { Int, Float, Bool, Str, Percent, Vec, Enum, FloatList }
public enum SettingScope           { Material, Machine, Quality, Sustained, Infill, Cooling, Supports, Adaptive, Seam, Brim, Startup }
public enum SettingLevel           { Simple, Advanced, Expert }
public record SettingDef(string Key, string Label, string Category, string Group, SettingType Type, SettingScope Scope,
    object? Default, string Unit = "", double? Min = null, double? Max = null,
    string[]? EnumValues = null, string Tooltip = "", SettingLevel Level = SettingLevel.Simple, bool PerObject = false);
