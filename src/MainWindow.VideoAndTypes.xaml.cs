/*
 * Reads a video's duration and first frames with a muted WPF MediaPlayer, appends the duration to
 * the preview text, and renders a 360-pixel JPEG thumbnail that is cached and assigned to the
 * item. MediaItem is the bindable model this fills: assigning Thumbnail raises PropertyChanged, so
 * bound views refresh. ThemeManager writes frozen brushes into the application resources. Both
 * palettes set the same keys, so switching fully overwrites the previous palette.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Transfero
{
    public partial class MainWindow : Window
    {
        /// <summary>Opens a video muted to read its duration for the preview line and, when the
        /// item has no thumbnail yet, grabs a frame near the start as its JPEG thumbnail.</summary>
        private async Task ProbeVideoAsync(string path, MediaItem item)
        {
            // Declared outside the try so the finally block can close the player whether opening,
            // seeking or rendering throws.
            MediaPlayer? player = null;
            try
            {
                // ScrubbingEnabled lets a paused player render the frame at a new Position, which
                // the later DrawVideo capture depends on.
                player = new MediaPlayer { ScrubbingEnabled = true, Volume = 0 };
                // Turns the MediaOpened and MediaFailed events into one awaitable task. TrySet
                // keeps a late second event from throwing.
                var opened = new TaskCompletionSource<bool>();
                player.MediaOpened += (_, _) => opened.TrySetResult(true);
                player.MediaFailed += (_, e) => opened.TrySetException(e.ErrorException);
                player.Open(new Uri(path));
                // A timeout or failed open returns silently without logging, and the finally block
                // still closes the player.
                if (await Task.WhenAny(opened.Task, Task.Delay(6000)) != opened.Task || opened.Task.IsFaulted) return;

                // The preview may have switched to another item during the await, so the duration
                // is written only if this item is still shown.
                if (player.NaturalDuration.HasTimeSpan && IsCurrentPreview(item))
                {
                    var duration = player.NaturalDuration.TimeSpan;
                    // For example, 75 seconds gives "1:15", and 3725 seconds gives "1:02:05".
                    string text = duration.TotalHours >= 1 ? duration.ToString(@"h\:mm\:ss") : duration.ToString(@"m\:ss");
                    // Prevents the same duration being appended twice when the same preview is
                    // probed again.
                    if (!PreviewMeta.Text.Contains(text))
                        PreviewMeta.Text += "   ·   " + text;
                }

                // The duration step above runs even for items that already have a thumbnail. Only
                // frame capture is skipped.
                if (item.Thumbnail != null) return;
                int width = player.NaturalVideoWidth;
                int height = player.NaturalVideoHeight;
                // A zero size, as with audio-only media, leaves nothing to draw.
                if (width <= 0 || height <= 0) return;

                // Seeks to half the duration, capped at one second. A 1.2-second clip gives 0.6, a
                // 10-second clip gives 1.0, and an unknown duration gives 0.5.
                double seconds = player.NaturalDuration.HasTimeSpan
                    ? Math.Min(1.0, player.NaturalDuration.TimeSpan.TotalSeconds / 2)
                    : 0.5;
                player.Position = TimeSpan.FromSeconds(seconds);
                // No event confirms that the seeked frame is ready, so a fixed wait gives it time
                // to decode before capture.
                await Task.Delay(500);

                // Scales the longer side to 360. For 1920x1080 the scale is 0.1875, giving 360x202
                // after truncation. Max(1) stops extreme aspect ratios from producing a zero side.
                double scale = 360.0 / Math.Max(width, height);
                int thumbWidth = Math.Max(1, (int)(width * scale));
                int thumbHeight = Math.Max(1, (int)(height * scale));
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                    dc.DrawVideo(player, new Rect(0, 0, thumbWidth, thumbHeight));
                // At 96 DPI, device pixels equal the DIP rectangle drawn above.
                var bitmap = new RenderTargetBitmap(thumbWidth, thumbHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    byte[] bytes = ms.ToArray();
                    // The JPEG is cached before decoding for display, so it persists even if
                    // BytesToImage returns null.
                    LibraryCache.SaveThumb(_svc.DeviceKey, item.DevicePath, bytes);
                    var image = BytesToImage(bytes, 224);
                    if (image != null)
                    {
                        item.Thumbnail = image;
                        // Fills the preview only while this item is still shown and no image has
                        // already been set.
                        if (IsCurrentPreview(item) && PreviewImage.Source == null)
                            PreviewImage.Source = image;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves the item without a thumbnail. It is logged rather than
                // rethrown.
                Log.Write("video", "Thumbnail generation failed for " + item.Name, ex);
            }
            finally
            {
                // Exceptions from Close are swallowed so they cannot replace one already being
                // handled.
                try { player?.Close(); } catch { }
            }
        }

        /// <summary>
        /// Field order matches the Win32 MONITORINFO layout, and cbSize must hold the struct size
        /// before a native call.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout: left, top, right and bottom edges in pixels.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    /// <summary>
    /// Identity and metadata are init-only, so the derived labels never change and raise no
    /// notifications. Only Thumbnail, IsSelected and IsFavorite notify on change.
    /// </summary>
    public class MediaItem : INotifyPropertyChanged
    {
        public required string DevicePath { get; init; }
        public required string Name { get; init; }
        public ulong Size { get; init; }
        public DateTime Date { get; init; }
        public bool IsVideo { get; init; }

        /// <summary>
        /// For example, "IMG_01.JPG" gives ".jpg".
        /// </summary>
        public string Extension => Path.GetExtension(Name).ToLowerInvariant();
        public string BaseName => Path.GetFileNameWithoutExtension(Name);
        /// <summary>
        /// GetDirectoryName returns null for a root path, so an empty string is used instead.
        /// </summary>
        public string FolderPath => Path.GetDirectoryName(DevicePath) ?? "";
        /// <summary>
        /// DateTime.MinValue marks an unknown date. Title-casing capitalises month names that some
        /// cultures format in lowercase.
        /// </summary>
        public string MonthLabel => Date == DateTime.MinValue ? Loc.T("month.unknown") : Loc.Culture.TextInfo.ToTitleCase(Date.ToString("MMMM yyyy", Loc.Culture));
        public string PlaceholderGlyph => IsVideo ? "\uE714" : "\uE8B9"; // film / picture

        private ImageSource? _thumbnail;
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public ImageSource? Thumbnail { get => _thumbnail; set { _thumbnail = value; OnPropertyChanged(); } }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

        private bool _isFavorite;
        public bool IsFavorite { get => _isFavorite; set { _isFavorite = value; OnPropertyChanged(); } }

        public string SizeLabel => FormatSize(Size);
        public string DateLabel => Date == DateTime.MinValue ? "" : Date.ToString("d MMMM yyyy · HH:mm", Loc.Culture);

        /// <summary>
        /// Uses binary thresholds. 2048 gives "2 KB", 1,572,864 gives "1.5 MB", and exactly 1 GiB
        /// gives "1 GB" because "0.#" drops a trailing ".0".
        /// </summary>
        public static string FormatSize(ulong bytes)
        {
            if (bytes >= 1024UL * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
            if (bytes >= 1024UL * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
            if (bytes >= 1024UL) return $"{bytes / 1024.0:0} KB";
            return $"{bytes} B";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public static class ThemeManager
    {
        public static bool IsLight { get; private set; }

        public static void Apply(bool light)
        {
            IsLight = light;
            var resources = System.Windows.Application.Current.Resources;
            // Frozen brushes cannot be modified and can be used across threads. Replacing the
            // resource entry updates anything referencing the key dynamically.
            void Set(string key, string hex)
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                b.Freeze();
                resources[key] = b;
            }

            // The light branch returns early, so the dark palette below acts as the else case.
            if (light)
            {
                // Light palette: greys, white surfaces, blue accent.
                Set("BgBrush", "#F5F5F7");
                Set("HeaderBrush", "#FFFFFF");
                Set("CardBrush", "#FFFFFF");
                Set("CardHoverBrush", "#F0F0F2");
                Set("StrokeBrush", "#E2E2E6");
                Set("TextPrimaryBrush", "#1D1D1F");
                Set("TextSecondaryBrush", "#6E6E73");
                Set("TextTertiaryBrush", "#98989D");
                Set("InputBgBrush", "#F2F2F4");
                Set("SegTrackBrush", "#E9E9EB");
                Set("SegCheckedBrush", "#FFFFFF");
                Set("SegCheckedTextBrush", "#1D1D1F");
                Set("ControlBgBrush", "#E5E5EA");
                Set("ControlBorderBrush", "#C6C6C8");
                Set("PlaceholderBrush", "#D1D1D6");
                Set("ScrollThumbBrush", "#C1C1C4");
                Set("PillBrush", "#F0FFFFFF");
                Set("SpinTrackBrush", "#E2E2E6");
                // Eight-digit values are #AARRGGBB, so this overlay is black at low alpha.
                Set("HoverOverlayBrush", "#14000000");
                Set("AccentBrush", "#007AFF");
                Set("AccentHoverBrush", "#2E90FF");
                Set("AccentTintBrush", "#12007AFF");
                Set("SuccessBrush", "#34C759");
                Set("WarningBrush", "#FF9500");
                Set("ErrorBrush", "#FF3B30");
                Set("GoldBrush", "#B08A24");   // gold darkened for light backgrounds
                Set("PurpleBrush", "#7C3AED");
                Set("GlassBrush", "#0A000000");
                Set("TitaniumBrush", "#6E6E73");
                // Fully transparent, which keeps the key defined while showing nothing.
                Set("HeroGlowBrush", "#00000000"); // no glow on light
                return;
            }

            // Dark palette.
            Set("BgBrush", "#08090D");
            Set("HeaderBrush", "#0D0F14");
            Set("CardBrush", "#15171D");
            Set("CardHoverBrush", "#1C1F27");
            Set("StrokeBrush", "#1FFFFFFF");
            Set("TextPrimaryBrush", "#FFFFFF");
            Set("TextSecondaryBrush", "#A1A1AA");
            Set("TextTertiaryBrush", "#5C5C64");
            Set("InputBgBrush", "#0E1015");
            Set("SegTrackBrush", "#14FFFFFF");
            Set("SegCheckedBrush", "#2A2E38");
            Set("SegCheckedTextBrush", "#FFFFFF");
            Set("ControlBgBrush", "#262A33");
            Set("ControlBorderBrush", "#33FFFFFF");
            Set("PlaceholderBrush", "#262A33");
            Set("ScrollThumbBrush", "#3D414B");
            Set("PillBrush", "#F015171D");
            Set("SpinTrackBrush", "#22262E");
            Set("HoverOverlayBrush", "#26FFFFFF");
            Set("AccentBrush", "#007AFF");
            Set("AccentHoverBrush", "#2E90FF");
            Set("AccentTintBrush", "#26007AFF");
            Set("SuccessBrush", "#30D158");
            Set("WarningBrush", "#FF9F0A");
            Set("ErrorBrush", "#FF453A");
            Set("GoldBrush", "#D4AF37");
            Set("PurpleBrush", "#7C3AED");
            Set("GlassBrush", "#14FFFFFF");
            Set("TitaniumBrush", "#D8D8DC");
            Set("HeroGlowBrush", "#33007AFF");
        }
    }

    /// <summary>Kind of toast.</summary>
    public enum ToastKind { Info, Success, Warning, Error }
}
