using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Transfero.Tests;

internal static class TestSetup
{
    // Runs before any test: the cache, settings and log go to a temporary profile.
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("transfero-profile-").FullName);
}

/// <summary>A folder of device folders for the MediaDevices stand-in, set as MEDIADEVICES_ROOT.</summary>
internal sealed class TestDevices : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("transfero-devices-").FullName;

    public TestDevices() => Environment.SetEnvironmentVariable("MEDIADEVICES_ROOT", Root);

    /// <summary>An iPhone with a serial of its own, so no test shares another's cache folder.</summary>
    public string AddIPhone(string id, string name = "Anna's iPhone", string? serial = null, int battery = 80,
        bool locked = false)
        => AddDevice(id, new Dictionary<string, object>
        {
            ["FriendlyName"] = name, ["Description"] = "Apple iPhone", ["Manufacturer"] = "Apple Inc.",
            ["Model"] = "iPhone 15", ["FirmwareVersion"] = "18.1", ["SerialNumber"] = serial ?? NewSerial(),
            ["PowerLevel"] = battery, ["TotalSize"] = 128_000_000_000L, ["AvailableFreeSpace"] = 32_000_000_000L,
            ["Locked"] = locked,
        });

    public string AddDevice(string id, Dictionary<string, object> spec)
    {
        string dir = Path.Combine(Root, id);
        Directory.CreateDirectory(dir);
        SetSpec(id, spec);
        return dir;
    }

    public void SetSpec(string id, Dictionary<string, object> spec)
        => File.WriteAllText(Path.Combine(Root, id, "device.json"), JsonSerializer.Serialize(spec));

    public Dictionary<string, object> Spec(string id)
        => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Path.Combine(Root, id, "device.json")))!
            .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

    /// <summary>Writes a file into the device; its last-write time is what the device reports as its date.</summary>
    public string AddFile(string id, string relativePath, byte[]? bytes = null, DateTime? date = null)
    {
        string file = Path.Combine(Root, id, relativePath.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes ?? new byte[] { 1, 2, 3 });
        File.SetLastWriteTime(file, date ?? new DateTime(2024, 5, 1, 12, 0, 0));
        return file;
    }

    public static string NewSerial() => "SN" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MEDIADEVICES_ROOT", null);
        try { Directory.Delete(Root, true); } catch { }
    }
}
