// Stand-in for the MediaDevices package's file system types: folders and files of the device
// folder that MediaDevice stands for. Only the members Transfero calls are here.
namespace MediaDevices;

public class MediaDirectoryInfo
{
    private readonly MediaDevice _device;
    private readonly string _local;

    internal MediaDirectoryInfo(MediaDevice device, string local, string fullName)
    {
        _device = device; _local = local; FullName = fullName;
    }

    public string Name => Path.GetFileName(_local);
    public string FullName { get; }

    // Listed in name order; device.json is the device's description, not one of its files.
    public IEnumerable<MediaFileInfo> EnumerateFiles()
    {
        _device.Live();
        return Directory.GetFiles(_local).Where(f => !(FullName.Length == 0 && Path.GetFileName(f) == "device.json"))
            .Order(StringComparer.Ordinal).Select(f => new MediaFileInfo(f, FullName + "\\" + Path.GetFileName(f))).ToList();
    }

    public IEnumerable<MediaDirectoryInfo> EnumerateDirectories()
    {
        _device.Live();
        return Directory.GetDirectories(_local).Order(StringComparer.Ordinal)
            .Select(d => new MediaDirectoryInfo(_device, d, FullName + "\\" + Path.GetFileName(d))).ToList();
    }
}

public class MediaFileInfo
{
    private readonly FileInfo _file;

    internal MediaFileInfo(string local, string fullName) { _file = new FileInfo(local); FullName = fullName; }

    public string Name => _file.Name;
    public string FullName { get; }
    public ulong Length => (ulong)_file.Length;
    public DateTime? DateAuthored => null;
    public DateTime? CreationTime => _file.LastWriteTime;
    public DateTime? LastWriteTime => _file.LastWriteTime;
}

public class MediaDriveInfo
{
    private readonly Func<long> _total, _free;

    internal MediaDriveInfo(Func<long> total, Func<long> free) { _total = total; _free = free; }

    public long TotalSize => _total();
    public long AvailableFreeSpace => _free();
}
