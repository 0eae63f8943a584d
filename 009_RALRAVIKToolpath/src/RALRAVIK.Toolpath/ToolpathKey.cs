namespace RALRAVIK.Toolpath;

/// <summary>A configuration key: its name, default value (empty = unset), group, meaning and
/// alternative spellings.</summary>
public sealed record ToolpathKey(string Key, string Default, string Group, string Meaning, params string[] Aliases);
