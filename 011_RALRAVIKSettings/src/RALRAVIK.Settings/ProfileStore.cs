namespace RALRAVIK.Settings;

/// <summary>Where the profile files live: the user's folder and the profiles root, and the lookup of a file named in a setting.</summary>
public static class ProfileStore
{
    /// <summary>The user's profile folder (RALRAVIK under the application-data folder), or null where the system has none.</summary>
    public static string? DefaultUserDir
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return appData.Length == 0 ? null : Path.Combine(appData, "RALRAVIK");
        }
    }

    /// <summary>The full path of the file a setting names: an absolute path as it is, a relative one under the
    /// user's folder first, then under the profiles root; null when no such file exists.</summary>
    public static string? ResolveFile(string name, string? profilesDir, string? userDir)
    {
        if (Path.IsPathRooted(name)) return File.Exists(name) ? Path.GetFullPath(name) : null;
        foreach (var dir in new[] { userDir, profilesDir })
        {
            if (string.IsNullOrEmpty(dir)) continue;
            var path = Path.Combine(dir, name);
            if (File.Exists(path)) return Path.GetFullPath(path);
        }
        return null;
    }
}
