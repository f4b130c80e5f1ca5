using System.Text.Json;
using System.Text.Json.Serialization;

namespace Transfero;

public static class LibraryCache
{
    internal static string Root  => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Transfero");
    private static string DeviceDir(string deviceKey) => Path.Combine(Root, Hash(deviceKey));
    private static string LibraryFile(string deviceKey) => Path.Combine(DeviceDir(deviceKey), "library.json");
    /// <summary>
    /// This creates the thumbs folder as a side effect, so its callers never need to check that the
    /// folder exists.
    /// </summary>
    public  static string ThumbPath(string deviceKey, string devicePath)
    {
        var dir = Path.Combine(DeviceDir(deviceKey), "thumbs");
        Directory.CreateDirectory(dir);
        // Device paths are hashed into flat file names, so any characters in a device path are
        // safe on disk.
        return Path.Combine(dir, Hash(devicePath) + ".jpg");
    }

    private static string IdentityFile(string deviceKey) => Path.Combine(DeviceDir(deviceKey), "identity.json");
    public static DeviceIdentity LoadIdentity(string deviceKey)
    {
        try
        {
            string f = IdentityFile(deviceKey);
            // A missing or unreadable file gives null, which MergeIdentity treats as no earlier
            // identity.
            if (File.Exists(f)) return JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(f));
        }
        catch { }
        return null;
    }
    public static void SaveIdentity(string deviceKey, DeviceIdentity identity)
    {
        try { Directory.CreateDirectory(DeviceDir(deviceKey)); File.WriteAllText(IdentityFile(deviceKey), JsonSerializer.Serialize(identity)); }
        catch { }
    }

    /// <summary>When this device's library was last indexed, or null if never.</summary>
    public static DateTime? LastSaved(string deviceKey)
    {
        try
        {
            string f = LibraryFile(deviceKey);
            // The file's write time stands in for the index time, so any Save counts, including
            // partial snapshots.
            return File.Exists(f) ? File.GetLastWriteTime(f) : null;
        }
        catch { return null; }
    }

    public static List<DeviceMediaFile> Load(string deviceKey)
    {
        try
        {
            var f = LibraryFile(deviceKey);
            // Null means no usable cache and is different from an empty list, which is a cache
            // that holds no files.
            if (!File.Exists(f)) return null;
            return JsonSerializer.Deserialize<List<DeviceMediaFile>>(File.ReadAllText(f));
        }
        catch { return null; }
    }

    public static void Save(string deviceKey, List<DeviceMediaFile> files)
    {
        try
        {
            Directory.CreateDirectory(DeviceDir(deviceKey));
            // The whole file is rewritten on every save, and failures are silently ignored.
            File.WriteAllText(LibraryFile(deviceKey), JsonSerializer.Serialize(files));
        }
        catch { }
    }

    public static byte[] LoadThumb(string deviceKey, string devicePath)
    {
        try
        {
            var f = ThumbPath(deviceKey, devicePath);
            return File.Exists(f) ? File.ReadAllBytes(f) : null;
        }
        catch { return null; }
    }

    public static void SaveThumb(string deviceKey, string devicePath, byte[] data)
    { try { File.WriteAllBytes(ThumbPath(deviceKey, devicePath), data); } catch { } }

    // ── Favorites + albums ────────────────────────────────────────────────────
    private static string UserDataFile(string deviceKey) => Path.Combine(DeviceDir(deviceKey), "userdata.json");
    /// <summary>
    /// Keys whose user data file is there but could not be read at the last load. Saving over it
    /// would lose the favourites and albums it holds, so it is left as it is.
    /// </summary>
    private static readonly HashSet<string> UnreadableUserData = new HashSet<string>();

    public static UserData LoadUserData(string deviceKey)
    {
        try
        {
            string f = UserDataFile(deviceKey);
            UnreadableUserData.Remove(deviceKey);
            // A file containing JSON null still yields a usable empty object.
            if (File.Exists(f)) return JsonSerializer.Deserialize<UserData>(File.ReadAllText(f)) ?? new UserData();
        }
        catch { UnreadableUserData.Add(deviceKey); }
        return new UserData();
    }

    public static void SaveUserData(string deviceKey, UserData data)
    {
        if (UnreadableUserData.Contains(deviceKey)) return;
        // Written beside the file and then moved over it, so no load ever meets a half-written file.
        string f = UserDataFile(deviceKey);
        try { Directory.CreateDirectory(DeviceDir(deviceKey)); File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(data)); File.Move(f + ".tmp", f, true); }
        catch { }
    }

    /// <summary>
    /// The hash is the first 20 hex characters of the SHA-1, which are the first 10 bytes. It is
    /// uppercase and stable across runs.
    /// </summary>
    internal static string Hash(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(value))).Substring(0, 20);
}

public class UserData
{
    /// <summary>
    /// Favourites ignore case. A load fills this set rather than replacing it, so it keeps its
    /// comparer after a JSON round trip.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public HashSet<string> Favorites { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> Albums { get; set; } = new Dictionary<string, List<string>>();
}
