using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Transfero;

public partial class MainWindow : Window
{
    // ---------------- state ----------------

    private readonly IPhoneService _svc = new IPhoneService();
    /// <summary>The whole library, newest first (ApplyLibrary keeps that order).</summary>
    private List<MediaItem> _all = new();
    private List<MediaItem> _previewList = new();
    private int _previewIndex = -1;
    private int _previewToken;
    private string _exportFolder = App.Settings.DefaultExportFolder;
    private UserData _userData = new();
    /// <summary>Device key the user data belongs to; "" (demo, or nothing loaded) saves nothing.</summary>
    private string _userDataKey = "";

    private double _zoom = 1.0;
    private bool _panning;
    private Point _panOrigin;
    private double _panStartX, _panStartY;

    private string? _usbTroubleId;
    private DateTime _lastTroubleCheck = DateTime.MinValue;
    private string _countsText = "";
    /// <summary>"" = everything, "Favorites", "Recent", "Screenshots", "Live", "Large", "Duplicates" or "album:NAME".</summary>
    private string _collection = "";
    private string _search = "";
    private bool _exporting, _wasDisconnected, _demoMode, _busy, _settingsLoading;
    private DispatcherTimer? _chromeTimer, _rescanTimer, _thumbResumeTimer;
    /// <summary>Each collection's list by ViewKey; cleared whenever the library or the language changes.</summary>
    private readonly Dictionary<string, List<MediaItem>> _listMemo = new();
    private readonly Queue<DateTime> _sessionDrops = new();
    private DateTime _unlockHintShown = DateTime.MinValue;
    private int _rescanAttempts, _lastScanCount;
    private string _lastLoadedKey = "";
    private DateTime _lastCompleteScan = DateTime.MinValue;
    private CancellationTokenSource? _exportCts, _thumbCts;
    private MediaItem? _exportSingle;
    private double _ringPhotosFrac, _ringVideosFrac, _ringOtherFrac;
    private int _connectStage;

    // Thumbnail reads wait here while a full file downloads; each pause needs its resume.
    private readonly ManualResetEventSlim _thumbGate = new(true);
    private int _thumbPauses;

    public double TileSize { get => (double)GetValue(TileSizeProperty); set => SetValue(TileSizeProperty, value); }

    private string ViewKey => _collection;

    public MainWindow()
    {
        // Brushes and strings are DynamicResources, so they are in place before the window shows.
        ThemeManager.Apply(App.Settings.LightTheme);
        Loc.Apply(App.Settings.Language);
        InitializeComponent();
        ApplyFlowDirection();
        ApplyExportDefaults();

        DeviceSubText.Text = Loc.T("status.waiting");
        SetConnectStage(1, "connect.title1", "connect.hint1");
        ShowPanel(ConnectPanel);

        // The only thing that starts a connection: a poll about every second.
        var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        poll.Tick += (_, _) => _ = PollDeviceAsync();
        poll.Start();
        Closed += (_, _) =>
        {
            poll.Stop();
            _thumbCts?.Cancel();
            _exportCts?.Cancel();
            _svc.Dispose();
        };
    }

    // ---------------- connect panel ----------------

    /// <summary>
    /// Shows a stage of the connect panel. Title and hint are resource references, so a language
    /// switch updates them too; steps after the current one are dimmed.
    /// </summary>
    private void SetConnectStage(int stage, string titleKey, string hintKey)
    {
        _connectStage = stage;
        ConnectTitle.SetResourceReference(TextBlock.TextProperty, "L." + titleKey);
        ConnectHint.SetResourceReference(TextBlock.TextProperty, "L." + hintKey);
        for (int i = 0; i < ConnectSteps.Children.Count; i++)
            ConnectSteps.Children[i].Opacity = i < stage ? 1.0 : 0.45;
    }

    private void ApplyTheme(bool light)
    {
        ThemeManager.Apply(light);
        App.Settings.LightTheme = light;
        App.Settings.Save();
    }

    // ---------------- what is shown ----------------

    /// <summary>
    /// The library narrowed by the collection, memoised under ViewKey, then by the
    /// All/Photos/Videos tab and the search, newest first.
    /// </summary>
    private List<MediaItem> CurrentList()
    {
        if (!_listMemo.TryGetValue(ViewKey, out var collection))
            _listMemo[ViewKey] = collection = CollectionItems().ToList();

        IEnumerable<MediaItem> items = collection;
        if (FilterPhotosRadio.IsChecked == true) items = items.Where(i => !i.IsVideo);
        else if (FilterVideosRadio.IsChecked == true) items = items.Where(i => i.IsVideo);

        // The search matches the file name (and so its type), the month, or "photo"/"video".
        if (_search.Length > 0)
            items = items.Where(i => i.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
                                     || i.MonthLabel.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
                                     || Loc.T(i.IsVideo ? "preview.video" : "preview.photo").Contains(_search, StringComparison.CurrentCultureIgnoreCase));
        return items.ToList();
    }

    private IEnumerable<MediaItem> CollectionItems()
    {
        IEnumerable<MediaItem> items = _all;
        switch (_collection)
        {
            case "Favorites": items = items.Where(i => i.IsFavorite); break;
            case "Recent": DateTime since = DateTime.Now.AddDays(-30); items = items.Where(i => i.Date >= since); break;
            case "Screenshots": items = items.Where(i => !i.IsVideo && i.Extension == ".png"); break;
            case "Large": items = items.Where(i => i.Size >= 100_000_000UL); break;   // the dashboard's large-file rule
            case "Duplicates": var dups = DuplicatePaths(); items = items.Where(i => dups.Contains(i.DevicePath)); break;
            case "Live":
                // A Live Photo is a photo and a video with the same base name in the same folder,
                // the pairs StartExport_Click recognises; both halves are shown.
                var photos = new HashSet<string>(_all.Where(i => !i.IsVideo).Select(LiveKey), StringComparer.OrdinalIgnoreCase);
                var videos = new HashSet<string>(_all.Where(i => i.IsVideo).Select(LiveKey), StringComparer.OrdinalIgnoreCase);
                items = items.Where(i => photos.Contains(LiveKey(i)) && videos.Contains(LiveKey(i)));
                break;
            default:
                if (_collection.StartsWith("album:", StringComparison.Ordinal))
                {
                    var paths = _userData.Albums.TryGetValue(_collection.Substring("album:".Length), out var list)
                        ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
                    items = items.Where(i => paths.Contains(i.DevicePath));
                }
                break;
        }
        return items;
    }

    private static string LiveKey(MediaItem i) => i.FolderPath + "|" + i.BaseName;

    /// <summary>Month sections of what is shown, with the filter bar and the empty state to match.</summary>
    private void RebuildGallery()
    {
        static string ItemsText(int n) => n == 1 ? Loc.T("group.item") : Loc.T("group.items", n.ToString("N0"));
        var list = CurrentList();
        GalleryItems.ItemsSource = list
            .GroupBy(i => i.MonthLabel)
            .Select(g => { var items = g.ToList(); return new GallerySection(g.Key, ItemsText(items.Count), items); })
            .ToList();

        var filters = new List<string>();
        if (_collection.Length > 0) filters.Add(CollectionDisplayName(_collection));
        if (_search.Length > 0) filters.Add($"“{_search}”");
        if (filters.Count > 0) filters.Add(ItemsText(list.Count));
        FilterText.Text = string.Join("  ·  ", filters);
        FilterBar.Visibility = filters.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        (string title, string sub) = _all.Count == 0 ? (Loc.T("empty.noMedia"), Loc.T("empty.noMediaSub"))
            : _search.Length > 0 ? (Loc.T("empty.noResults"), Loc.T("empty.noResultsSub", _search))
            : _collection.Length > 0 ? (Loc.T("empty.collection"), Loc.T("empty.collectionSub"))
            : FilterVideosRadio.IsChecked == true ? (Loc.T("empty.noVideos"), Loc.T("empty.tryFilter"))
            : (Loc.T("empty.noPhotos"), Loc.T("empty.tryFilter"));
        EmptyTitle.Text = title;
        EmptySub.Text = sub;
        EmptyStatePanel.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FadeGalleryContent()
        => GalleryItems.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new QuadraticEase() });

    /// <summary>Goes back to All when the tab or the collection hides a library that has items.</summary>
    private void EnsureViewNotEmpty()
    {
        if (_all.Count == 0 || CurrentList().Count > 0) return;
        ShowAllTab();
    }

    /// <summary>The All tab with no collection; checking the radio rebuilds, else it is rebuilt here.</summary>
    private void ShowAllTab()
    {
        _collection = "";
        if (FilterAllRadio.IsChecked != true) FilterAllRadio.IsChecked = true;   // → RebuildGallery
        else RebuildGallery();
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Also raised while the markup loads, before there is anything to show.
        if (!IsLoaded) return;
        RebuildGallery();
        FadeGalleryContent();
        UpdateSegIndicator();
    }

    /// <summary>Slides the indicator under the checked tab.</summary>
    private void UpdateSegIndicator()
    {
        RadioButton tab = FilterPhotosRadio.IsChecked == true ? FilterPhotosRadio
                        : FilterVideosRadio.IsChecked == true ? FilterVideosRadio : FilterAllRadio;
        if (SegmentBar.Visibility != Visibility.Visible || tab.ActualWidth <= 0) return;
        SegIndicator.Width = tab.ActualWidth;
        SegIndicator.Height = tab.ActualHeight;
        double x = tab.TranslatePoint(new Point(0, 0), SegTrack).X;
        SegIndicatorShift.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(x, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _search = SearchBox.Text.Trim();
        if (_all.Count > 0) RebuildGallery();
    }

    private void ClearSearch()
    {
        SearchBox.Text = "";   // → SearchBox_TextChanged
        Focus();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _collection = "";
        ClearSearch();
        ShowAllTab();
    }

    // ---------------- selection ----------------

    private void UpdateSelectionUI()
    {
        int selected = _all.Count(i => i.IsSelected);
        SelCountText.Text = Loc.T("sel.count", selected.ToString("N0"));
        SelectionBar.Visibility = selected > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Offline, the export buttons say how to get export back.
        string tip = Loc.T(_svc.IsConnected || _demoMode ? "tip.export" : "tip.exportOffline");
        ExportBtn.ToolTip = tip;
        SelExportBtn.ToolTip = tip;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var it in CurrentList()) it.IsSelected = true;
        UpdateSelectionUI();
    }

    private void ClearSel_Click(object sender, RoutedEventArgs e)
    {
        foreach (var it in _all) it.IsSelected = false;
        UpdateSelectionUI();
    }

    // ---------------- thumbnails ----------------

    /// <summary>
    /// Fills the missing thumbnails in the background, newest first: from the cache, and when
    /// forced also from the device (then cached). A new start, a disconnect or an export cancels it.
    /// </summary>
    private void StartThumbnailLoader(bool forceUncached = false)
    {
        _thumbCts?.Cancel();
        ThumbPill.Visibility = Visibility.Collapsed;
        if (_demoMode) return;
        var pending = _all.Where(i => i.Thumbnail == null).ToList();
        if (pending.Count == 0) return;
        var cts = _thumbCts = new CancellationTokenSource();
        string key = _svc.DeviceKey;

        _ = Task.Run(() =>
        {
            try
            {
                for (int n = 0; n < pending.Count; n++)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    MediaItem item = pending[n];
                    byte[]? bytes = LibraryCache.LoadThumb(key, item.DevicePath);
                    if (bytes == null && forceUncached)
                    {
                        _thumbGate.Wait(cts.Token);
                        // A dropped session ends the run; the next connect starts a new one.
                        if (!_svc.IsConnected) break;
                        bytes = _svc.DownloadThumbnail(item.DevicePath, out _);
                        if (bytes != null) LibraryCache.SaveThumb(key, item.DevicePath, bytes);
                    }
                    var image = bytes != null ? BytesToImage(bytes, 224) : null;
                    int done = n + 1;
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (cts.IsCancellationRequested) return;
                        if (image != null && item.Thumbnail == null) item.Thumbnail = image;
                        ThumbPillText.Text = Loc.T("loading.previewsN", done.ToString("N0"), pending.Count.ToString("N0"));
                        ThumbPill.Visibility = Visibility.Visible;
                    });
                }
            }
            catch (OperationCanceledException) { return; }
            Dispatcher.InvokeAsync(() => { if (!cts.IsCancellationRequested) ThumbPill.Visibility = Visibility.Collapsed; });
        });
    }

    private void PauseThumbQueue()
    {
        if (++_thumbPauses == 1) _thumbGate.Reset();
    }

    private void ResumeThumbQueue()
    {
        if (_thumbPauses > 0 && --_thumbPauses == 0) _thumbGate.Set();
    }

    /// <summary>Decodes an image, scaled to decodeWidth when it is above 0; null when it can't be read.</summary>
    private static BitmapImage? BytesToImage(byte[] bytes, int decodeWidth)
    {
        try
        {
            var image = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
            image.StreamSource = ms;
            image.EndInit();
            // Frozen, so a background thread can hand it to the UI.
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>Pixel width of an image without decoding its pixels; 0 when it can't be read.</summary>
    private static int ReadPixelWidth(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            return BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].PixelWidth;
        }
        catch { return 0; }
    }

    // ---------------- demo library ----------------

    private const string DemoRoot = "demo:";

    private static bool IsDemoItem(MediaItem item) => item.DevicePath.StartsWith(DemoRoot, StringComparison.Ordinal);

    /// <summary>Shows a generated sample library: no device, nothing saved.</summary>
    private void ExploreDemo_Click(object sender, RoutedEventArgs e)
    {
        _demoMode = true;
        _userData = new UserData();
        _userDataKey = "";
        // The device's library is no longer on screen, so a reconnect must load it again.
        _lastLoadedKey = "";
        var random = new Random(2024);
        var files = new List<DeviceMediaFile>();
        DateTime date = DateTime.Now;
        for (int n = 1; n <= 80; n++)
        {
            date = date.AddHours(-random.Next(4, 90));
            bool video = n % 6 == 0;
            string name = $"IMG_{4000 - n:0000}" + (video ? ".MOV" : n % 9 == 0 ? ".PNG" : ".HEIC");
            ulong size = video ? (ulong)random.Next(15, 450) * 1_000_000UL : (ulong)random.Next(800_000, 5_000_000);
            files.Add(new DeviceMediaFile($@"{DemoRoot}\DCIM\100APPLE\{name}", name, size, date, video));
        }
        ApplyLibrary(files);
        foreach (var item in _all) item.Thumbnail = DemoImage(item, 224);

        DeviceNameText.Text = Loc.T("demo.name");
        BrandTagline.Visibility = Visibility.Collapsed;
        EnsureViewNotEmpty();
        ShowPanel(GalleryList);
        Toast(Loc.T("demo.sub"));
    }

    /// <summary>A gradient of the DemoPalette, chosen by the item's name, in place of a photo.</summary>
    private static ImageSource DemoImage(MediaItem item, int width)
    {
        var (from, to) = DemoPalette[item.Name.Sum(c => c) % DemoPalette.Length];
        int height = width * 3 / 4;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawRectangle(new LinearGradientBrush(from, to, 45), null, new Rect(0, 0, width, height));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    // ---------------- export helpers ----------------

    /// <summary>"45 s", "3 min 05 s", "1 h 02 min".</summary>
    private static string FmtDur(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Round(Math.Max(0, seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
             : t.TotalMinutes >= 1 ? $"{t.Minutes} min {t.Seconds:00} s"
             : $"{t.Seconds} s";
    }
}

/// <summary>One month of the gallery.</summary>
public record GallerySection(string Title, string CountText, List<MediaItem> Items);
