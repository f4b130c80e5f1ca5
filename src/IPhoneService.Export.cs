using System.IO.Compression;

namespace Transfero;

// The export of one gallery item. It names MediaItem, a WPF type, so it stays out of
// IPhoneService.cs, which the Linux tests compile.
public partial class IPhoneService
{
    /// <summary>
    /// Downloads one item into <paramref name="path"/>, or with a <paramref name="zip"/> into the
    /// entry of that name. For "jpg" and "png" a photo not already in that format is converted;
    /// videos are always copied as they are. Returns null on success, "Cancelled" on cancellation,
    /// else the error text. The caller reports the item counter and the bytes once the item is
    /// settled, so nothing is reported here.
    /// </summary>
    public string? TryExportItem(MediaItem item, string format, string? path, CancellationToken ct, ZipArchive? zip,
        IProgress<(int i, string label, ulong bytes)> progress, ulong bytesDone, ulong totalBytes)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            bool photo = !item.IsVideo;
            Func<byte[], byte[]>? convert =
                photo && format == "jpg" && item.Extension is not (".jpg" or ".jpeg") ? b => MainWindow.ToJpeg(b)
                : photo && format == "png" && item.Extension != ".png" ? MainWindow.ToPng
                : null;
            if (zip != null)
            {
                using Stream entry = zip.CreateEntry(path!).Open();
                if (convert != null) entry.Write(convert(DownloadBytes(item.DevicePath)));
                else DownloadToStream(item.DevicePath, entry);
                return null;
            }
            if (convert != null) File.WriteAllBytes(path!, convert(DownloadBytes(item.DevicePath)));
            else DownloadToFile(item.DevicePath, path!);
            // The file keeps the item's date, so Explorer sorts the export folder as the phone does.
            if (item.Date != DateTime.MinValue)
                try { File.SetLastWriteTime(path!, item.Date); } catch { }
            return null;
        }
        catch (OperationCanceledException) { return "Cancelled"; }
        catch (Exception ex)
        {
            Log.Write("export", $"Export failed for {item.Name}", ex);
            return ex.Message;
        }
    }
}
