// Stand-in for MediaDevices.MediaDevice: a device is a folder under MEDIADEVICES_ROOT, described
// by the device.json inside it. Only the members Transfero calls are here.
using System.Text.Json;

namespace MediaDevices;

public class MediaDevice
{
    private readonly string _folder;
    private bool _connected;

    private MediaDevice(string folder) { _folder = folder; }

    /// <summary>One device per subfolder of MEDIADEVICES_ROOT, in name order; none when it is unset.</summary>
    public static IEnumerable<MediaDevice> GetDevices()
    {
        string? root = Environment.GetEnvironmentVariable("MEDIADEVICES_ROOT");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return Array.Empty<MediaDevice>();
        return Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(f => new MediaDevice(f)).ToList();
    }

    public string DeviceId => Path.GetFileName(_folder);
    public string FriendlyName => Text(nameof(FriendlyName));
    public string Description => Text(nameof(Description));
    public string Manufacturer => Text(nameof(Manufacturer));
    public string Model => Text(nameof(Model));
    public string SerialNumber => Text(nameof(SerialNumber));
    public string FirmwareVersion => Text(nameof(FirmwareVersion));
    public int PowerLevel => Value(nameof(PowerLevel)).GetInt32();

    public bool IsConnected => _connected;

    /// <summary>A device marked "Locked" refuses the session, as a locked or untrusted iPhone does.</summary>
    public void Connect()
    {
        if (Spec() is { ValueKind: JsonValueKind.Object } spec && spec.TryGetProperty("Locked", out var locked) && locked.GetBoolean())
            throw new UnauthorizedAccessException("The device refused the session.");
        _connected = true;
    }

    public void Disconnect() => _connected = false;

    public MediaDriveInfo[] GetDrives()
    {
        Live();
        return new[] { new MediaDriveInfo(() => Value("TotalSize").GetInt64(), () => Value("AvailableFreeSpace").GetInt64()) };
    }

    public MediaDirectoryInfo GetRootDirectory() => new MediaDirectoryInfo(this, Live(), "");

    // Sent in 64 KB pieces, as a transfer over USB arrives.
    public void DownloadFile(string path, Stream stream)
    {
        using var fs = File.OpenRead(Local(path));
        fs.CopyTo(stream, 64 * 1024);
    }

    /// <summary>A JPEG is its own thumbnail; anything else has none.</summary>
    public void DownloadThumbnail(string path, Stream stream)
    {
        string local = Local(path);
        string ext = Path.GetExtension(local).ToLowerInvariant();
        if (ext != ".jpg" && ext != ".jpeg") throw new FileNotFoundException("No thumbnail.", path);
        using var fs = File.OpenRead(local);
        fs.CopyTo(stream);
    }

    // The device folder, or NotConnectedException once it is gone (the phone was unplugged).
    internal string Live()
    {
        if (!Directory.Exists(_folder)) throw new NotConnectedException("The device is no longer connected.");
        return _folder;
    }

    private string Local(string devicePath)
        => Path.Combine(Live(), devicePath.Replace('\\', '/').TrimStart('/'));

    private JsonElement Spec()
    {
        string file = Path.Combine(_folder, "device.json");
        return File.Exists(file) ? JsonDocument.Parse(File.ReadAllText(file)).RootElement : default;
    }

    // A value that device.json does not give throws, as a property the device doesn't report.
    private JsonElement Value(string name)
    {
        var spec = Spec();
        if (spec.ValueKind == JsonValueKind.Object && spec.TryGetProperty(name, out var v)) return v;
        throw new NotSupportedException($"The device does not report {name}.");
    }

    private string Text(string name) => Value(name).GetString() ?? "";
}

/// <summary>Stand-in for the exception the package throws once the device has gone away.</summary>
public class NotConnectedException : Exception
{
    public NotConnectedException(string message) : base(message) { }
}
