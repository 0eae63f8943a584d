namespace RALRAVIK.Contracts;
/// <summary>
/// Describes one setting's key, display text, type, scope and default, with the optional parts
/// defaulted when omitted.
/// </summary>
public record SettingDef(string Key, string Label, string Category, string Group, SettingType Type, SettingScope Scope,
    object? Default, string Unit = "", double? Min = null, double? Max = null,
    string[]? EnumValues = null, string Tooltip = "", SettingLevel Level = SettingLevel.Simple, bool PerObject = false);
