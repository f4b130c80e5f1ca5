using System.Text.Json;

namespace Transfero;

/// <summary>
/// The user's settings and histories, kept as JSON beside the library cache. Save is called by
/// whoever changes a value; a file that is missing or unreadable gives the defaults.
/// </summary>
public class AppSettings
{
    private static string FilePath => Path.Combine(LibraryCache.Root, "settings.json");

    /// <summary>DeviceId → serial, so a device that once reported its serial keeps that cache key.</summary>
    public Dictionary<string, string> DeviceKeyMap { get; set; } = new Dictionary<string, string>();
    public List<ConnectionRecord> ConnectionHistory { get; set; } = new List<ConnectionRecord>();
    public List<ExportRecord> ExportHistory { get; set; } = new List<ExportRecord>();

    /// <summary>"Single", "Type" or "Month".</summary>
    public string DefaultOrganize { get; set; } = "Type";
    public bool DefaultConvertHeic { get; set; }
    public bool DefaultSkipLive { get; set; }
    public string DefaultExportFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Transfero");
    /// <summary>"en", "fr" or "ar".</summary>
    public string Language { get; set; } = "en";
    public bool LightTheme { get; set; }

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) { Log.Write("settings", "Settings could not be read, defaults used", ex); }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(LibraryCache.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) { Log.Write("settings", "Settings could not be saved", ex); }
    }

    // Both histories keep the newest entry first.
    public void RecordConnection(string name)
    {
        ConnectionHistory.Insert(0, new ConnectionRecord(DateTime.Now, name));
        Save();
    }

    public void RecordExport(int files, ulong bytes, string location)
    {
        ExportHistory.Insert(0, new ExportRecord(DateTime.Now, files, bytes, location));
        Save();
    }
}

public record ConnectionRecord(DateTime Time, string Name);
public record ExportRecord(DateTime Time, int Files, ulong Bytes, string Location);
