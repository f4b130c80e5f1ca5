/*
 * Keeps one MTP session (via the MediaDevices library) to an Apple phone or tablet, and uses it to
 * connect, identify the device, scan its photos and videos, and download thumbnails and files.
 * Most calls on the device handle run inside a one-slot semaphore. A provider error recognised as
 * a dead session drops the handle and raises a flag, which callers read through ConsumeSessionDrop
 * before reconnecting. TryConnect resolves a persistent device key and merges the freshly read
 * identity with the one cached by LibraryCache. EnumerateMedia walks the folder tree depth-first
 * and takes the semaphore separately for each folder.
 */
using MediaDevices;

namespace Transfero;

public partial class IPhoneService : IDisposable
{
    /// <summary>
    /// Allows one holder at a time. Methods that touch the handle wait on it and release it in
    /// finally, and DropSessionLocked relies on its caller already holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null means not connected. Only TryConnect sets it; Disconnect and DropSessionLocked clear
    /// it.
    /// </summary>
    private MediaDevice? _dev;

    public string DeviceName { get; private set; } = "";
    public string DeviceKey { get; private set; } = "";
    /// <summary>
    /// Always replaced with a new object, never changed in place, so a reader never sees a
    /// half-merged identity.
    /// </summary>
    public DeviceIdentity Identity { get; private set; } = new DeviceIdentity();

    public bool IsConnected => _dev != null;
    /// <summary>
    /// Reset at the start of each EnumerateMedia. Set when a folder was skipped or the walk stopped
    /// early.
    /// </summary>
    public bool LastScanIncomplete { get; private set; }
    /// <summary>
    /// Set by DropSessionLocked. Cleared by a successful TryConnect and by ConsumeSessionDrop.
    /// </summary>
    private bool _sessionDropped;

    /// <summary>
    /// The root is depth 0. Folders at depth 4 are still read for files, but their subfolders are
    /// never listed.
    /// </summary>
    private const int MaxDepth = 4;

    /// <summary>
    /// Path.GetExtension keeps the leading dot, which these entries include, and case is ignored,
    /// so ".JPG" matches.
    /// </summary>
    private static readonly HashSet<string> PhotoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".heic", ".heif", ".gif", ".webp", ".dng", ".tif", ".tiff", ".bmp" };
    private static readonly HashSet<string> VideoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mov", ".mp4", ".m4v", ".avi", ".3gp", ".hevc" };

    // A dead session is recognised by the exception's type name (NotConnected...).
    private static bool IsSessionDead(Exception ex)
        => ex.GetType().Name.Contains("NotConnected", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does nothing when there is no handle, so a second failure in the same dead session does not
    /// disconnect or log again.
    /// </summary>
    private void DropSessionLocked(string reason)
    {
        if (_dev == null) return;
        Log.Write("device", $"MTP session dead ({reason}) — dropping handle to reconnect");
        SafeDisconnect(_dev);
        _dev = null;
        _sessionDropped = true;
    }

    // Returns whether the session was dropped since the last call, and clears the flag.
    public bool ConsumeSessionDrop()
    {
        // Reading and clearing are one atomic exchange, so a drop on another thread is never lost.
        return Interlocked.Exchange(ref _sessionDropped, false);
    }

    public string PreferredDeviceId { get; set; }
    public List<AvailableDevice> LastSeenDevices { get; private set; } = new List<AvailableDevice>();

    /// <summary>
    /// The three properties go into one interpolated string. If any getter throws, the string stays
    /// empty and the device is rejected, even when its name would have matched.
    /// </summary>
    private static bool LooksApple(MediaDevice d)
    {
        string s = "";
        try { s = $"{d.FriendlyName} {d.Description} {d.Manufacturer}"; } catch { }
        return s.Contains("iphone", StringComparison.OrdinalIgnoreCase) ||
               s.Contains("apple", StringComparison.OrdinalIgnoreCase) ||
               s.Contains("ipad", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Connect to the first available Apple device, preferring PreferredDeviceId when set.</summary>
    public ConnectResult TryConnect()
    {
        // Blocks synchronously, so calling this from a UI thread stalls it while another device
        // call is running.
        _gate.Wait();
        try
        {
            // When already connected there is no enumeration, and LastSeenDevices is not
            // refreshed.
            if (_dev != null) return ConnectResult.Connected;
            List<MediaDevice> list;
            try { list = MediaDevice.GetDevices().ToList(); }
            catch (Exception ex) { Log.Write("device", "GetDevices failed", ex); return ConnectResult.NoDevice; }
            var visible = new List<AvailableDevice>();
            var candidates = new List<MediaDevice>();
            foreach (var d in list)
            {
                if (!LooksApple(d)) continue;
                candidates.Add(d);
                // A device whose DeviceId cannot be read is still listed, with an empty id.
                visible.Add(new AvailableDevice(TryGet(() => d.DeviceId) ?? "",
                    FirstNonEmpty(TryGet(() => d.FriendlyName), TryGet(() => d.Description), "Apple iPhone")));
            }
            LastSeenDevices = visible;
            // Sorting on a bool puts true first, and the sort is stable. For example, candidates
            // A, B, C with preferred id B give B, A, C.
            if (PreferredDeviceId != null)
                candidates = candidates.OrderByDescending(d => TryGet(() => d.DeviceId) == PreferredDeviceId).ToList();
            MediaDevice chosen = null;
            foreach (var d in candidates)
            {
                // Once one device connects, the rest are never tried or connected.
                if (chosen == null)
                {
                    try { d.Connect(); chosen = d; }
                    catch (Exception ex) { Log.Write("device", "Connect failed", ex); SafeDisconnect(d); }
                }
            }
            // If Apple devices were seen but none would connect, the result is FoundButFailed, on
            // the assumption that the device is refusing the session.
            if (chosen == null) return candidates.Count > 0 ? ConnectResult.FoundButFailed : ConnectResult.NoDevice;
            _dev = chosen;
            // The preference applies to one connection attempt only.
            PreferredDeviceId = null;
            // Clearing it here stops a drop from an earlier session from triggering another
            // reconnect after this one succeeds.
            _sessionDropped = false;
            DeviceKey = ResolveDeviceKey(chosen);
            // The cached identity is loaded before the fresh read so that MergeIdentity can keep a
            // specific name. The merged result is saved back straight away.
            Identity = MergeIdentity(LibraryCache.LoadIdentity(DeviceKey), ReadIdentity(chosen));
            LibraryCache.SaveIdentity(DeviceKey, Identity);
            DeviceName = FirstNonEmpty(Identity.Name, "Apple iPhone");
            Log.Write("device", $"Connected to '{DeviceName}' ({Identity.Model}, iOS {Identity.FirmwareVersion})");
            return ConnectResult.Connected;
        }
        finally { _gate.Release(); }
    }

    // Serial number when the device exposes one, remembered per DeviceId so that later
    // connections without a serial resolve to the same key; otherwise the DeviceId, then
    // the friendly name.
    private static string ResolveDeviceKey(MediaDevice d)
    {
        string did = TryGet(() => d.DeviceId) ?? "";
        string serial = TryGet(() => d.SerialNumber);
        if (!string.IsNullOrWhiteSpace(serial))
        {
            // Settings are written only when the mapping is new or changed, not on every
            // connection. For example, id D with serial S stores D→S; a later connection to D
            // whose serial cannot be read then returns S.
            if (did.Length > 0 && (!App.Settings.DeviceKeyMap.TryGetValue(did, out string m) || m != serial))
            {
                App.Settings.DeviceKeyMap[did] = serial;
                App.Settings.Save();
            }
            return serial;
        }
        if (did.Length > 0 && App.Settings.DeviceKeyMap.TryGetValue(did, out string mapped))
            return mapped;
        // With neither serial nor mapping, the key is the DeviceId. If that is empty it is the
        // friendly name, and failing that the fixed generic name.
        return FirstNonEmpty(did, TryGet(() => d.FriendlyName), "Apple iPhone");
    }

    /// <summary>
    /// Device ID of an Apple USB device that Windows reports as disabled (configuration
    /// error 22). Null when none.
    /// </summary>
    public static string DetectDisabledAppleUsb()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 22");
            // Only the first matching device is returned. Others are ignored.
            foreach (System.Management.ManagementBaseObject dev in searcher.Get())
            {
                string id = dev["DeviceID"] as string ?? "";
                if (id.StartsWith("USB\\VID_05AC", StringComparison.OrdinalIgnoreCase))
                    return id;
            }
        }
        catch (Exception ex)
        {
            // A failed query is logged and then reported as null, the same as finding nothing.
            Log.Write("device", "Disabled-USB scan failed", ex);
        }
        return null;
    }

    // A generic name must never overwrite a specific name learned on an earlier connection.
    private static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Apple iPhone", "iPhone", "Apple iPad", "iPad", "Apple Device", "Apple Mobile Device" };

    /// <summary>
    /// Each fresh field wins unless it is empty. The name also loses when it is generic and the
    /// known name is not: fresh "iPhone" with known "Work Phone" gives "Work Phone", while fresh
    /// "Kitchen iPad" replaces it.
    /// </summary>
    private static DeviceIdentity MergeIdentity(DeviceIdentity known, DeviceIdentity fresh)
    {
        // With nothing cached, the fresh identity is used unchanged.
        if (known == null) return fresh;
        string n = fresh.Name;
        if (n.Length == 0 || GenericNames.Contains(n))
            if (known.Name.Length > 0 && !GenericNames.Contains(known.Name)) n = known.Name;
        return new DeviceIdentity
        {
            Name            = FirstNonEmpty(n, known.Name),
            Model           = FirstNonEmpty(fresh.Model, known.Model),
            Manufacturer    = FirstNonEmpty(fresh.Manufacturer, known.Manufacturer),
            FirmwareVersion = FirstNonEmpty(fresh.FirmwareVersion, known.FirmwareVersion),
            Serial          = FirstNonEmpty(fresh.Serial, known.Serial),
            BatteryPercent  = fresh.BatteryPercent ?? known.BatteryPercent,
            StorageTotal = fresh.StorageTotal > 0 ? fresh.StorageTotal : known.StorageTotal,
            StorageFree  = fresh.StorageTotal > 0 ? fresh.StorageFree  : known.StorageFree,
        };
    }

    private static DeviceIdentity ReadIdentity(MediaDevice d)
    {
        // Every getter is guarded. An unreadable property becomes "", and the name falls back to
        // the description and then to a generic name.
        var id = new DeviceIdentity
        {
            Name            = FirstNonEmpty(TryGet(() => d.FriendlyName), TryGet(() => d.Description), "Apple iPhone"),
            Model           = TryGet(() => d.Model)           ?? "",
            Manufacturer    = TryGet(() => d.Manufacturer)    ?? "",
            FirmwareVersion = TryGet(() => d.FirmwareVersion) ?? "",
            Serial          = TryGet(() => d.SerialNumber)    ?? "",
        };
        try
        {
            int p = d.PowerLevel;
            // Zero or an out-of-range level leaves BatteryPercent null, so MergeIdentity keeps the
            // cached value.
            if (p > 0 && p <= 100) id.BatteryPercent = p;
        }
        catch { }
        try
        {
            foreach (MediaDriveInfo dr in d.GetDrives())
            {
                // Storage is summed across all drives. Negative sizes are clamped to 0, and a
                // drive whose sizes throw adds nothing.
                try { id.StorageTotal += (ulong)Math.Max(0L, dr.TotalSize); id.StorageFree += (ulong)Math.Max(0L, dr.AvailableFreeSpace); }
                catch { }
            }
        }
        catch { }
        return id;
    }

    /// <summary>
    /// Reads the handle without taking the semaphore. Returns "" when not connected or when the id
    /// cannot be read.
    /// </summary>
    public string CurrentDeviceId => TryGet(() => _dev?.DeviceId) ?? "";

    /// <summary>Apple devices WPD can see right now.</summary>
    public List<AvailableDevice> ListVisibleDevices()
    {
        _gate.Wait();
        try
        {
            var list = new List<AvailableDevice>();
            try
            {
                // Unlike TryConnect, this lists devices without connecting to them.
                foreach (var d in MediaDevice.GetDevices())
                {
                    if (!LooksApple(d)) continue;
                    list.Add(new AvailableDevice(TryGet(() => d.DeviceId) ?? "",
                        FirstNonEmpty(TryGet(() => d.FriendlyName), TryGet(() => d.Description), "Apple iPhone")));
                }
            }
            catch
            {
                // Enumeration failed: answer with the last known list rather than an empty one.
                return LastSeenDevices;
            }
            // A successful enumeration also refreshes the list that TryConnect keeps.
            LastSeenDevices = list;
            return list;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Re-read battery + storage.</summary>
    public void RefreshIdentity()
    {
        _gate.Wait();
        try
        {
            if (_dev == null) return;
            // Merging against the current identity keeps the earlier values for any field the
            // reread returns empty.
            Identity = MergeIdentity(Identity, ReadIdentity(_dev));
            LibraryCache.SaveIdentity(DeviceKey, Identity);
        }
        catch { }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Ground-truth check that the SAME device is still attached: match by ID in a
    /// fresh enumeration, not by the cached `_dev` object's volatile flags.
    /// </summary>
    public bool IsStillPresent()
    {
        _gate.Wait();
        try
        {
            if (_dev == null) return false;
            try
            {
                // The id comparison below is exact and case-sensitive. An exception here returns
                // false but keeps the handle.
                string ourId = _dev.DeviceId;
                if (!MediaDevice.GetDevices().Any(d => TryGet(() => d.DeviceId) == ourId)) return false;
            }
            catch { return false; }  // enumeration failed — report absent
            try
            {
                // The device is still listed but its session has closed, so the handle is dropped
                // and callers learn of it through ConsumeSessionDrop.
                if (!_dev.IsConnected) { DropSessionLocked("session closed by device"); return false; }
            }
            catch { DropSessionLocked("handle unreadable"); return false; }  // handle itself is gone
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Whether any Apple device is attached, regardless of the state of our own session.
    /// </summary>
    public bool IsDevicePresentOnUsb()
    {
        _gate.Wait();
        // Any Apple device counts, not only the connected one. A failed enumeration counts as
        // absent.
        try { return MediaDevice.GetDevices().Any(LooksApple); }
        catch { return false; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Does not set the drop flag, so a deliberate disconnect is not reported as a lost session.
    /// </summary>
    public void Disconnect() { _gate.Wait(); try { if (_dev != null) { SafeDisconnect(_dev); _dev = null; } } finally { _gate.Release(); } }

    public List<DeviceMediaFile> EnumerateMedia(Action<int> progress, CancellationToken ct, Action<List<DeviceMediaFile>> batch = null)
    {
        // `batch` receives snapshots of what has been found so far, every 400 files, so the
        // caller can save progress.
        var results = new List<DeviceMediaFile>();
        LastScanIncomplete = false;
        MediaDirectoryInfo root = null;
        // Cancellation while waiting throws OperationCanceledException before anything has been
        // read.
        _gate.Wait(ct);
        try
        {
            if (_dev == null) { LastScanIncomplete = true; return results; }
            try { root = _dev.GetRootDirectory(); }
            catch (Exception ex) { if (IsSessionDead(ex)) DropSessionLocked("scan root"); LastScanIncomplete = true; return results; }
        }
        finally { _gate.Release(); }
        if (root == null) { LastScanIncomplete = true; return results; }

        // A depth-first walk with an explicit stack. Each folder's files are handled before any of
        // its subfolders.
        var stack = new Stack<(MediaDirectoryInfo Dir, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            // Cancellation throws, so no partial list is returned. Only snapshots already handed
            // to batch survive.
            ct.ThrowIfCancellationRequested();
            var (dir, depth) = stack.Pop();

            // Each provider call is its own short-lived acquisition of the shared device handle,
            // so other device calls can interleave between two enumeration calls instead of
            // queueing behind the whole walk.
            List<MediaFileInfo> files;
            List<MediaDirectoryInfo> subdirs;
            _gate.Wait(ct);
            try
            {
                // The handle may have been dropped or disconnected between two folders by another
                // call. The walk ends there with what it has found so far.
                if (_dev == null) { LastScanIncomplete = true; return results; }
                // A folder that fails to enumerate is skipped and the scan marked incomplete;
                // a dead session ends the scan.
                try { files = dir.EnumerateFiles().ToList(); }
                catch (Exception ex)
                {
                    if (IsSessionDead(ex)) { DropSessionLocked("scan"); LastScanIncomplete = true; return results; }
                    LastScanIncomplete = true; files = new List<MediaFileInfo>();
                }
                // At MaxDepth the subfolders are not requested from the device at all.
                try { subdirs = depth >= MaxDepth ? new List<MediaDirectoryInfo>() : dir.EnumerateDirectories().ToList(); }
                catch (Exception ex)
                {
                    if (IsSessionDead(ex)) { DropSessionLocked("scan"); LastScanIncomplete = true; return results; }
                    LastScanIncomplete = true; subdirs = new List<MediaDirectoryInfo>();
                }
            }
            finally { _gate.Release(); }
            // Folder names that yield no month give MinValue, which then serves as the last
            // fallback date.
            DateTime folderDate = ParseFolderDate(dir.Name);

            foreach (var file in files)
            {
                string ext = Path.GetExtension(file.Name);
                bool isVideo = VideoExt.Contains(ext);
                if (!isVideo && !PhotoExt.Contains(ext)) continue;

                // The first timestamp with a year after 1980 wins. For example, an authored time
                // in 1970 is skipped and the creation time is used. When all three fail, the
                // folder's month is used, else MinValue.
                DateTime date = Valid(file.DateAuthored) ?? Valid(file.CreationTime) ?? Valid(file.LastWriteTime) ?? folderDate;

                results.Add(new DeviceMediaFile(file.FullName, file.Name, file.Length, date, isVideo));

                // Reported at 25, 50, 75 and so on. A final count that is not a multiple of 25 is
                // not reported.
                if (results.Count % 25 == 0) progress?.Invoke(results.Count);
                // A copy is passed, so the caller's snapshot does not change as the walk keeps
                // adding files.
                if (results.Count % 400 == 0) batch?.Invoke(new List<DeviceMediaFile>(results));
            }

            // Pushing in reverse makes the first subfolder pop first, so folders are visited in
            // the order the device lists them.
            for (int i = subdirs.Count - 1; i >= 0; i--)
                stack.Push((subdirs[i], depth + 1));
        }

        return results;
    }

    /// <summary>Thumbnail bytes, or null if the device does not have one.</summary>
    public byte[] DownloadThumbnail(string devicePath, out bool notFound)
    {
        // Assigned first so that it is defined on every return path, including the exception path.
        notFound = false;
        _gate.Wait();
        try
        {
            if (_dev == null) return null;
            using var ms = new MemoryStream();
            _dev.DownloadThumbnail(devicePath, ms);
            // An empty stream also gives null, but notFound stays false. Only
            // FileNotFoundException marks a thumbnail as truly missing.
            return ms.Length > 0 ? ms.ToArray() : null;
        }
        catch (Exception ex)
        {
            // After a dead session notFound stays false, so the caller can retry after
            // reconnecting instead of recording that no thumbnail exists.
            if (IsSessionDead(ex)) DropSessionLocked("thumbnail download");
            else if (ex is FileNotFoundException) notFound = true;  // real "no thumbnail"
            return null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Full file bytes.</summary>
    public byte[] DownloadBytes(string devicePath)
    {
        _gate.Wait();
        try
        {
            // The filter below does not match this exception, so it passes straight to the caller.
            // The semaphore is still released.
            if (_dev == null) throw new InvalidOperationException("Device not connected.");
            using var ms = new MemoryStream();
            _dev.DownloadFile(devicePath, ms);
            return ms.ToArray();
        }
        catch (Exception ex) when (IsSessionDead(ex))
        {
            // The original exception is rethrown after the handle is dropped, so the caller still
            // sees the failure.
            DropSessionLocked("file download"); throw;
        }
        finally { _gate.Release(); }
    }

    public void DownloadToFile(string devicePath, string destination, Action<long> onBytes = null)
    {
        _gate.Wait();
        try
        {
            if (_dev == null) throw new InvalidOperationException("Device not connected.");
            // File.Create truncates any existing file at the destination before the download
            // starts.
            using var fs = File.Create(destination);
            // The counting wrapper is used only when a callback is given.
            _dev.DownloadFile(devicePath, onBytes == null ? fs : new CountingStream(fs, onBytes));
        }
        catch (Exception ex) when (IsSessionDead(ex))
        {
            DropSessionLocked("file download"); throw;
        }
        finally { _gate.Release(); }
    }

    public void DownloadToStream(string devicePath, Stream destination, Action<long> onBytes = null)
    {
        _gate.Wait();
        try
        {
            if (_dev == null) throw new InvalidOperationException("Device not connected.");
            // The destination is neither disposed nor rewound here. The caller owns it and decides
            // where writing starts.
            _dev.DownloadFile(devicePath, onBytes == null ? destination : new CountingStream(destination, onBytes));
        }
        catch (Exception ex) when (IsSessionDead(ex))
        {
            DropSessionLocked("file download"); throw;
        }
        finally { _gate.Release(); }
    }

    // Forwards writes to the inner stream while reporting the running byte count.
    private sealed class CountingStream : Stream
    {
        private readonly Stream _inner;
        private readonly Action<long> _onBytes;
        /// <summary>
        /// A running total across all writes, so the callback receives the cumulative count, not
        /// the size of each chunk. Writes of 4096 and then 1000 bytes report 4096 and then 5096.
        /// </summary>
        private long _written;

        public CountingStream(Stream inner, Action<long> onBytes) { _inner = inner; _onBytes = onBytes; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            _written += count;
            // Called synchronously on the writing thread for every write, while the semaphore is
            // held.
            _onBytes(_written);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _inner.Write(buffer);
            _written += buffer.Length;
            _onBytes(_written);
        }

        public override void WriteByte(byte value)
        {
            _inner.WriteByte(value);
            _written++;
            _onBytes(_written);
        }

        public override void Flush() => _inner.Flush();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        /// <summary>
        /// Position reads as the byte count, but setting it, seeking and reading all throw. Only
        /// sequential writes are supported.
        /// </summary>
        public override long Position { get => _written; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// A year of exactly 1980 is rejected too, as are null values.
    /// </summary>
    private static DateTime? Valid(DateTime? d) => d.HasValue && d.Value.Year > 1980 ? d : null;

    private static DateTime ParseFolderDate(string folderName)
    {
        // Folder names starting with yyyyMM give that month; anything else gives MinValue.
        var m = System.Text.RegularExpressions.Regex.Match(folderName, @"^(20\d{2})(\d{2})");
        // The name must start with 20 and two digits, then two month digits from 1 to 12.
        // "201913..." fails the month check and gives MinValue. The day is always 1.
        if (m.Success && int.TryParse(m.Groups[1].Value, out int y) && int.TryParse(m.Groups[2].Value, out int mo) && mo >= 1 && mo <= 12)
            return new DateTime(y, mo, 1);
        return DateTime.MinValue;
    }

    /// <summary>
    /// Errors are swallowed, so a handle that is already broken can still be cleared.
    /// </summary>
    private static void SafeDisconnect(MediaDevice d) { try { if (d.IsConnected) d.Disconnect(); } catch { } }
    /// <summary>
    /// Any exception becomes null, which callers turn into "" or a fallback.
    /// </summary>
    private static string TryGet(Func<string> getter) { try { return getter(); } catch { return null; } }
    /// <summary>
    /// Skips null and whitespace-only values. Returns "" when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    public void Dispose() => Disconnect();
}

public enum ConnectResult { NoDevice, FoundButFailed, Connected }

/// <summary>One photo or video on the device, as the scan found it and the cache stores it.</summary>
public record DeviceMediaFile(string Path, string Name, ulong Size, DateTime Date, bool IsVideo);

/// <summary>An Apple device that WPD can see, for the dashboard's device list.</summary>
public record AvailableDevice(string Id, string Name);

/// <summary>What the device says about itself. Strings are never null; an unknown value is "".</summary>
public class DeviceIdentity
{
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string FirmwareVersion { get; set; } = "";
    public string Serial { get; set; } = "";
    /// <summary>
    /// Null means unknown. ReadIdentity fills it only with a level from 1 to 100.
    /// </summary>
    public int? BatteryPercent { get; set; }
    /// <summary>
    /// A zero total is read by MergeIdentity as "not read", and the cached total and free space are
    /// kept.
    /// </summary>
    public ulong StorageTotal { get; set; }
    public ulong StorageFree { get; set; }
}
