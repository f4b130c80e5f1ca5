/*
 * Lets the user filter the gallery into built-in collections or named albums, marks favorites, and
 * runs the full-screen preview with zoom, pan and video opening. Favorites and albums live in
 * _userData and are written back through SaveUserData after every change. When the visible set of
 * items changes, the code removes the _listMemo entry for ViewKey before calling RebuildGallery.
 * The preview holds a snapshot list with an index into it. Each load bumps _previewToken, so a
 * slow download that finishes after the user has moved to another item, or closed the preview, is
 * dropped instead of shown.
 */
using MediaDevices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Transfero;

public partial class MainWindow : Window
{
    // ---------------- collections: duplicates + user data + preview chrome ----------------

    /// <summary>
    /// Paths considered duplicates: any item whose size AND extension AND kind match at least
    /// one other item. Extremely accurate for same-device duplicates (same photo imported into
    /// several albums) without hashing or re-reading anything.
    /// </summary>
    private HashSet<string> DuplicatePaths()
    {
        // Items are grouped on size, extension and photo/video kind. Any group of two or more puts
        // all of its paths in the set. For example, three 2,000,000-byte ".jpg" photos put all
        // three paths in. Items with size 0 are left out, so files of unknown size never count as
        // matching each other. The comparer ignores case, so paths that differ only in case are
        // stored once.
        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
        foreach (var g in _all.Where(i => i.Size > 0).GroupBy(i => (i.Size, i.Extension, i.IsVideo)))
            if (g.Count() >= 2)
                foreach (var it in g) set.Add(it.DevicePath);
        return set;
    }

    /// <summary>
    /// Uses the same grouping as DuplicatePaths, but counts only the extra copies in each group.
    /// For the three 2,000,000-byte photos, count grows by 2 and saved grows by 4,000,000, because
    /// one copy is assumed to be kept.
    /// </summary>
    private ulong DuplicateSavings(out int count)
    {
        ulong saved = 0; count = 0;
        foreach (var g in _all.Where(i => i.Size > 0).GroupBy(i => (i.Size, i.Extension, i.IsVideo)))
        {
            int c = g.Count();
            if (c < 2) continue;
            count += c - 1;
            saved += g.Key.Size * (ulong)(c - 1);
        }
        return saved;
    }

    /// <summary>
    /// Built-in collection keys map to localized labels. A key with the "album:" prefix shows the
    /// bare album name. Anything else, including the empty key used after an album is deleted, is
    /// shown as it is.
    /// </summary>
    private string CollectionDisplayName(string collection) => collection switch
    {
        "Favorites" => Loc.T("col.favorites"), "Screenshots" => Loc.T("col.screenshots"),
        "Live" => Loc.T("col.live"), "Large" => Loc.T("col.large"),
        "Recent" => Loc.T("col.recent"), "Duplicates" => Loc.T("col.duplicates"),
        _ when collection.StartsWith("album:", StringComparison.Ordinal) => collection.Substring("album:".Length),
        _ => collection
    };

    private void SetCollection(string collection)
    {
        // Picking the collection that is already active does nothing, so the memo entry is kept
        // and the gallery is not rebuilt.
        if (_collection == collection) return;
        _collection = collection;
        _listMemo.Remove(ViewKey);
        // With no items loaded there is nothing to rebuild, so only the key and the memo entry
        // change.
        if (_all.Count > 0) { RebuildGallery(); FadeGalleryContent(); }
    }

    // ---- collections menu (Favorites / System / Albums) ----

    private void CollectionsBtn_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built again on every click, so the check marks and the album list always
        // match the current _collection and _userData.
        ContextMenu menu = new() { PlacementTarget = CollectionsBtn };

        void AddColItem(string key, string iconGlyph)
        {
            MenuItem it = new()
            {
                Header = CollectionDisplayName(key),
                Icon = new TextBlock { Text = iconGlyph, FontFamily = new FontFamily("Segoe MDL2 Assets") },
                IsCheckable = true, IsChecked = _collection == key
            };
            it.Click += (_, _) => SetCollection(key);
            menu.Items.Add(it);
        }

        AddColItem("Favorites", "\uEB51");
        AddColItem("Recent", "\uE823");
        AddColItem("Screenshots", "\uE7F4");
        AddColItem("Live", "\uE768");
        AddColItem("Large", "\uE8A9");
        AddColItem("Duplicates", "\uE8C8");

        if (_userData.Albums.Count > 0)
        {
            menu.Items.Add(new Separator());
            MenuItem albumHeader = new() { Header = Loc.T("col.albums"), IsEnabled = false,
                FontWeight = FontWeights.SemiBold };
            menu.Items.Add(albumHeader);
            foreach (string name in _userData.Albums.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
            {
                // Album keys carry the "album:" prefix, so an album named "Favorites" gets the key
                // "album:Favorites" and cannot clash with the built-in collection of that name.
                string key = "album:" + name;
                MenuItem item = new() { Header = name, IsCheckable = true, IsChecked = _collection == key };
                item.Click += (_, _) => SetCollection(key);
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new Separator());
        // The selection count is taken once, when the menu opens, and decides whether the add and
        // remove entries are enabled.
        int selected = _all.Count(i => i.IsSelected);
        MenuItem addToAlbum = new() { Header = Loc.T("col.addToAlbum"), IsEnabled = selected > 0 };
        addToAlbum.Click += (_, _) => OpenAlbumDialog();
        menu.Items.Add(addToAlbum);
        // Removing from an album and deleting an album are only offered while that album is the
        // active collection.
        if (_collection.StartsWith("album:", StringComparison.Ordinal))
        {
            string album = _collection.Substring("album:".Length);
            MenuItem remove = new() { Header = Loc.T("col.removeFromAlbum"), IsEnabled = selected > 0 };
            remove.Click += (_, _) => RemoveSelectionFromAlbum(album);
            menu.Items.Add(remove);
            MenuItem delete = new() { Header = Loc.T("col.deleteAlbum") };
            delete.Click += (_, _) => DeleteAlbum(album);
            menu.Items.Add(delete);
        }
        menu.IsOpen = true;
    }

    // ---- favorites (per-item context menu + preview star) ----

    private void ToggleFavorite(MediaItem item)
    {
        // The flag is flipped first, and the persisted set is then brought in line with it, so
        // both always agree after the call.
        item.IsFavorite = !item.IsFavorite;
        if (item.IsFavorite) _userData.Favorites.Add(item.DevicePath);
        else _userData.Favorites.Remove(item.DevicePath);
        SaveUserData();
        // The gallery is rebuilt only when the Favorites view is showing, because that is the only
        // view where a toggle adds or removes an item.
        if (_collection == "Favorites") { _listMemo.Remove(ViewKey); RebuildGallery(); }
        UpdatePreviewFavButton();
    }

    private void Ctx_Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (CtxItem(sender) is { } item) ToggleFavorite(item);
    }

    private void PreviewFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (_previewIndex >= 0 && _previewIndex < _previewList.Count) ToggleFavorite(_previewList[_previewIndex]);
    }

    private void UpdatePreviewFavButton()
    {
        // If no preview item is current, the button is left as it is.
        if (_previewIndex < 0 || _previewIndex >= _previewList.Count) return;
        bool fav = _previewList[_previewIndex].IsFavorite;
        PrevFavBtn.Content = fav ? "\uEB52" : "\uEB51";
        PrevFavBtn.Foreground = fav ? new SolidColorBrush(Color.FromRgb(255, 91, 119)) : Brushes.White;
    }

    private void SaveUserData()
    {
        // An empty _userDataKey makes saving a no-op, so changes stay in memory only.
        if (_userDataKey.Length > 0) LibraryCache.SaveUserData(_userDataKey, _userData);
    }

    // ---- albums ----

    private void OpenAlbumDialog()
    {
        int selected = _all.Count(i => i.IsSelected);
        // The dialog never opens without a selection. The context menu already disables the entry,
        // and this check backs it up.
        if (selected == 0) return;
        AlbumDialogTitle.Text = Loc.T("col.newAlbumTitle", selected.ToString("N0"));
        AlbumNameBox.Text = "";
        // List existing albums as one-click targets (adding is the common flow).
        AlbumExistingPanel.Children.Clear();
        foreach (string name in _userData.Albums.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            Button btn = new()
            {
                Style = (Style)FindResource("GhostButton"),
                Content = $"{name}  ({_userData.Albums[name].Count:N0})",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(12, 7, 12, 7)
            };
            // Each button captures its own album name, so a single click adds the selection to
            // that album without typing the name.
            btn.Click += (_, _) => AddSelectionToAlbum(name);
            AlbumExistingPanel.Children.Add(btn);
        }
        FadeIn(AlbumOverlay);
        AlbumNameBox.Focus();
    }

    private void AlbumBackdrop_Click(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the overlay itself closes the dialog. Clicks inside the dialog panel
        // have a different OriginalSource.
        if (ReferenceEquals(e.OriginalSource, AlbumOverlay)) AlbumOverlay.Visibility = Visibility.Collapsed;
    }

    private void AlbumNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Pressing Enter runs the same path as the Create button, including its check that rejects
        // an empty or whitespace-only name.
        if (e.Key == Key.Enter) AlbumCreate_Click(this, new RoutedEventArgs());
    }

    private void AlbumCreate_Click(object sender, RoutedEventArgs e)
    {
        string name = AlbumNameBox.Text.Trim();
        if (name.Length == 0) return;
        AddSelectionToAlbum(name);
    }

    private void AddSelectionToAlbum(string name)
    {
        List<MediaItem> selected = _all.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0) { AlbumOverlay.Visibility = Visibility.Collapsed; return; }
        // An unknown name creates a new album. A known name adds to the existing list in place.
        if (!_userData.Albums.TryGetValue(name, out List<string>? paths))
            _userData.Albums[name] = paths = new List<string>();
        // Path matching ignores case, so an item already in the album is not added a second time.
        // The toast still reports the full selection count.
        HashSet<string> existing = new(paths, StringComparer.OrdinalIgnoreCase);
        foreach (MediaItem item in selected)
            if (existing.Add(item.DevicePath)) paths.Add(item.DevicePath);
        SaveUserData();
        AlbumOverlay.Visibility = Visibility.Collapsed;
        Toast(Loc.T("col.added", selected.Count.ToString("N0"), name), ToastKind.Success);
        // The open album's view is refreshed only when it is the album that received items.
        if (_collection == "album:" + name) { _listMemo.Remove(ViewKey); RebuildGallery(); }
    }

    private void RemoveSelectionFromAlbum(string name)
    {
        // For an unknown album name the call returns before saving or rebuilding.
        if (!_userData.Albums.TryGetValue(name, out List<string>? paths)) return;
        HashSet<string> sel = new(_all.Where(i => i.IsSelected).Select(i => i.DevicePath), StringComparer.OrdinalIgnoreCase);
        // Every path that matches a selected item, ignoring case, is removed from the album,
        // including any duplicate entries.
        paths.RemoveAll(p => sel.Contains(p));
        SaveUserData();
        _listMemo.Remove(ViewKey);
        RebuildGallery();
    }

    private void DeleteAlbum(string name)
    {
        _userData.Albums.Remove(name);
        SaveUserData();
        // After the album is gone, the view switches to the empty collection key so the deleted
        // album is no longer the active filter.
        SetCollection("");
    }

    private static void FadeIn(UIElement element)
    {
        // The element is made visible before the fade starts, so the 160 ms opacity animation from
        // 0 to 1 can actually be seen.
        element.Visibility = Visibility.Visible;
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new QuadraticEase() });
    }

    // ---------------- preview (fullscreen) ----------------

    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is MediaItem item) OpenPreview(item);
    }

    private void OpenPreview(MediaItem item)
    {
        // The preview takes a snapshot of the current list. Moving to the next or previous item
        // steps through this snapshot, even if the gallery changes later.
        _previewList = CurrentList();
        _previewIndex = _previewList.IndexOf(item);
        // An item that is not in the current list opens nothing.
        if (_previewIndex < 0) return;

        FadeIn(PreviewOverlay);
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        // FillBehavior.Stop lets go of ScaleX and ScaleY when the animation ends. Otherwise the
        // held animation would override the values the zoom code sets later.
        PreviewScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
        PreviewScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
        ShowPreviewChrome();

        _ = LoadPreviewAsync();
    }

    private async Task LoadPreviewAsync()
    {
        if (_previewIndex < 0 || _previewIndex >= _previewList.Count) return;
        MediaItem item = _previewList[_previewIndex];
        // The token is captured before any await. The checks after each await compare against it
        // to detect navigation or closing.
        int token = ++_previewToken;

        ResetPreviewZoom();
        PreviewRetryBtn.Visibility = Visibility.Collapsed;
        PreviewCounter.Text = Loc.T("preview.counter", (_previewIndex + 1).ToString("N0"), _previewList.Count.ToString("N0"));
        PreviewTitle.Text = item.Name;
        UpdatePreviewFavButton();
        // Photos show their extension as the kind label, so ".png" becomes "PNG". The date part is
        // left out when DateLabel is empty.
        string kind = item.IsVideo ? Loc.T("preview.video") : item.Extension.TrimStart('.').ToUpperInvariant();
        List<string> metaParts = new();
        if (item.DateLabel.Length > 0) metaParts.Add(item.DateLabel);
        metaParts.Add(kind);
        metaParts.Add(item.SizeLabel);
        PreviewMeta.Text = string.Join("   ·   ", metaParts);
        OpenVideoBtn.Visibility = item.IsVideo && !IsDemoItem(item) ? Visibility.Visible : Visibility.Collapsed;

        // Show the thumbnail (if any) instantly, then swap in the full-resolution image.
        PreviewImage.Source = item.Thumbnail;

        if (IsDemoItem(item))
        {
            // Demo items get a generated 1400-pixel image and never touch the device.
            PreviewImage.Source = DemoImage(item, 1400);
            PreviewStatus.Text = "";
            return;
        }

        // Videos show only their thumbnail here. The full file is fetched only through
        // OpenVideo_Click.
        if (item.IsVideo) { PreviewStatus.Text = ""; return; }

        if (!_svc.IsConnected)
        {
            // When offline, the message depends on whether a thumbnail is already on screen.
            PreviewStatus.Text = item.Thumbnail == null ? Loc.T("preview.loadFailed") : Loc.T("preview.loadFailedFull");
            return;
        }
        PreviewStatus.Text = item.Thumbnail == null ? Loc.T("preview.loading") : "";
        try
        {
            byte[] bytes;
            // The device talks one transfer at a time; pause the thumbnail queue so the full
            // image download doesn't wait behind dozens of queued thumbnail reads.
            PauseThumbQueue();
            // The finally block resumes the thumbnail queue even when the download throws.
            try { bytes = await Task.Run(() => _svc.DownloadBytes(item.DevicePath)); }
            finally { ResumeThumbQueue(); }
            if (token != _previewToken) return;   // user navigated away meanwhile
            // Extensions in MagickOnlyExt are converted to JPEG on a worker thread before
            // decoding. All other files are decoded from their original bytes.
            byte[] jpeg = MagickOnlyExt.Contains(item.Extension)
                ? await Task.Run(() => ToJpeg(bytes))
                : bytes;                          // WPF decodes the rest natively
            if (token != _previewToken) return;
            // Full-resolution photos are enormous as decoded bitmaps (a 12 MP phone photo ≈ 48 MB
            // in RAM). Cap the decode width at 4096 px — far above any screen — so loading extra
            // photos can never exhaust memory and crash the app.
            BitmapImage? full = BytesToImage(jpeg, ReadPixelWidth(jpeg) > 4096 ? 4096 : 0);
            if (full != null)
            {
                PreviewImage.Source = full;
                PreviewStatus.Text = "";
            }
            else
            {
                // No decoder could handle this file — surface it instead of showing an endless
                // spinner or a generic failure message.
                Log.Write("preview", $"Could not decode {item.Name}");
                PreviewStatus.Text = Loc.T("preview.cantDisplay");
                PreviewRetryBtn.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            Log.Write("preview", $"Full image load failed for {item.Name}", ex);
            // A failure is still logged for a stale load, but the status and retry button are only
            // changed when that item is still the one being shown.
            if (token == _previewToken)
            {
                PreviewStatus.Text = Loc.T(item.Thumbnail == null ? "preview.loadFailed" : "preview.loadFailedFull");
                PreviewRetryBtn.Visibility = Visibility.Visible;
            }
        }
    }

    private void PreviewRetry_Click(object sender, RoutedEventArgs e)
    {
        PreviewRetryBtn.Visibility = Visibility.Collapsed;
        // A video's retry follows a failed download, which only OpenVideo_Click makes.
        if (_previewIndex >= 0 && _previewIndex < _previewList.Count && _previewList[_previewIndex].IsVideo) OpenVideo_Click(sender, e);
        else _ = LoadPreviewAsync();
    }

    // ---- zoom / pan ----

    private void ResetPreviewZoom()
    {
        // Clears the zoom, the pan and any drag in progress, and releases mouse capture so a drag
        // cut off by navigation does not leave the mouse captured.
        _zoom = 1.0;
        PreviewScale.ScaleX = PreviewScale.ScaleY = 1.0;
        PreviewPan.X = PreviewPan.Y = 0;
        _panning = false;
        PreviewZoomHost.ReleaseMouseCapture();
        PreviewZoomHost.Cursor = Cursors.Arrow;
    }

    private void Preview_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (PreviewImage.Source == null) return;
        // Each wheel notch scales by 1.25 up or down, and the result is kept between 1x and 8x. At
        // 8x, scrolling up gives the same target and returns early.
        double factor = e.Delta > 0 ? 1.25 : 1 / 1.25;
        double target = Math.Clamp(_zoom * factor, 1.0, 8.0);
        if (Math.Abs(target - _zoom) < 0.001) return;
        Point p = e.GetPosition(PreviewZoomHost);
        // Keep the point under the cursor fixed while zooming.
        PreviewPan.X = p.X - (p.X - PreviewPan.X) * (target / _zoom);
        PreviewPan.Y = p.Y - (p.Y - PreviewPan.Y) * (target / _zoom);
        _zoom = target;
        PreviewScale.ScaleX = PreviewScale.ScaleY = _zoom;
        // Back at about 1x, the pan is snapped to 0 so the image sits centred again and does not
        // stay offset.
        if (_zoom <= 1.001) PreviewPan.X = PreviewPan.Y = 0;
        PreviewZoomHost.Cursor = _zoom > 1.0 ? Cursors.SizeAll : Cursors.Arrow;
        e.Handled = true;
    }

    private void PreviewZoom_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click always resets the zoom. A single press only starts a pan when the image
        // is zoomed in.
        if (e.ClickCount == 2) { ResetPreviewZoom(); e.Handled = true; return; }
        if (_zoom <= 1.0) return;
        _panning = true;
        _panOrigin = e.GetPosition(PreviewOverlay);
        _panStartX = PreviewPan.X;
        _panStartY = PreviewPan.Y;
        // Capturing the mouse lets move and release events reach the host even when the pointer
        // leaves it mid-drag.
        PreviewZoomHost.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewZoom_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        Point p = e.GetPosition(PreviewOverlay);
        // The new pan is the pan at press time plus the total pointer movement since the press.
        // Because it is not added up step by step, rounding errors do not build up.
        PreviewPan.X = _panStartX + (p.X - _panOrigin.X);
        PreviewPan.Y = _panStartY + (p.Y - _panOrigin.Y);
    }

    private void PreviewZoom_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        PreviewZoomHost.ReleaseMouseCapture();
    }

    internal static byte[] ToJpeg(byte[] source, int quality = 92)
    {
        using ImageMagick.MagickImage img = new(source);
        // AutoOrient rotates the pixels to match the orientation tag, so the converted JPEG
        // displays upright.
        img.AutoOrient();
        img.Quality = (uint)quality;
        return img.ToByteArray(ImageMagick.MagickFormat.Jpeg);
    }

    /// <summary>Lossless conversion to PNG.</summary>
    internal static byte[] ToPng(byte[] source)
    {
        using ImageMagick.MagickImage img = new(source);
        img.AutoOrient();
        return img.ToByteArray(ImageMagick.MagickFormat.Png);
    }

    /// <summary>
    /// Any mouse movement over the preview brings the controls back and restarts their hide timer.
    /// </summary>
    private void Preview_MouseMove(object sender, MouseEventArgs e) { ShowPreviewChrome(); }

    private void ShowPreviewChrome()
    {
        PreviewChrome.IsHitTestVisible = true;
        PreviewChrome.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        // The timer is created once and reused for every later call.
        if (_chromeTimer == null)
        {
            _chromeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
        }
        _chromeTimer.Stop();
        // Removing the handler before adding it keeps exactly one Tick subscription, however many
        // times this method runs.
        _chromeTimer.Tick -= ChromeTimer_Tick;
        _chromeTimer.Tick += ChromeTimer_Tick;
        _chromeTimer.Start();
    }

    private void ChromeTimer_Tick(object? sender, EventArgs e)
    {
        // While the pointer is over the controls, the timer keeps running and checks again every
        // 2.6 seconds.
        if (PreviewChrome.IsMouseOver) return;       // keep chrome while user's hovering
        _chromeTimer!.Stop();
        if (PreviewOverlay.Visibility != Visibility.Visible) return;
        // The hidden controls are made non-hit-testable, so invisible buttons cannot be clicked.
        PreviewChrome.IsHitTestVisible = false;
        PreviewChrome.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
    }

    private void PreviewBackdrop_Click(object sender, MouseButtonEventArgs e)
    {
        // only dismiss when clicking the black area itself, not the image/chrome
        if (ReferenceEquals(e.OriginalSource, PreviewOverlay)) ClosePreview_Click(this, new RoutedEventArgs());
    }

    private void ClosePreview_Click(object sender, RoutedEventArgs e)
    {
        // Bumping the token makes any load still in flight discard its result instead of filling
        // the closed preview.
        _previewToken++;
        _chromeTimer?.Stop();
        ResetPreviewZoom();
        PreviewOverlay.Visibility = Visibility.Collapsed;
        PreviewImage.Source = null;   // release memory
    }

    private void PrevItem_Click(object sender, RoutedEventArgs e) { MovePreview(-1); }
    private void NextItem_Click(object sender, RoutedEventArgs e) { MovePreview(1); }

    private void MovePreview(int delta)
    {
        if (_previewList.Count == 0) return;
        // Adding the count before the modulo makes the index wrap in both directions. With 5
        // items, index 0 and delta −1 give 4, and index 4 and delta +1 give 0.
        _previewIndex = (_previewIndex + delta + _previewList.Count) % _previewList.Count;
        ShowPreviewChrome();
        _ = LoadPreviewAsync();
    }

    private async void OpenVideo_Click(object sender, RoutedEventArgs e)
    {
        if (_previewIndex < 0 || _previewIndex >= _previewList.Count) return;
        MediaItem item = _previewList[_previewIndex];
        if (!_svc.IsConnected)
        {
            Toast(Loc.T("toast.reconnectExport"), ToastKind.Warning);
            return;
        }
        string temp = Path.Combine(Path.GetTempPath(), "Transfero");
        Directory.CreateDirectory(temp);
        try
        {
            // Each device file gets a folder of its own, so a video of the same name from another
            // folder or device is never opened in its place.
            string dir = Path.Combine(temp, LibraryCache.Hash(_svc.DeviceKey + "|" + item.DevicePath));
            Directory.CreateDirectory(dir);
            string tmp = TempFileFor(dir, item.Name);
            // A file already downloaded for this item is opened again without another transfer.
            // The download goes to a .part file that is renamed once complete, so a failed one is
            // never taken for it.
            if (!File.Exists(tmp))
            {
                OpenVideoBtn.IsEnabled = false;
                PreviewStatus.Text = Loc.T("preview.downloadingVideo", item.SizeLabel);
                PauseThumbQueue();
                // The download is written to the ".part" name first and then moved over the final
                // name, so the final name only exists once a download has completed.
                try { await Task.Run(() => { _svc.DownloadToFile(item.DevicePath, tmp + ".part"); File.Move(tmp + ".part", tmp, true); }); }
                finally { ResumeThumbQueue(); }
            }
            PreviewStatus.Text = "";
            // The file opens in the default app for its type through the shell.
            Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
            _ = ProbeVideoAsync(tmp, item);
        }
        catch (Exception ex)
        {
            Log.Write("video", $"Video download failed for {item.Name}", ex);
            PreviewStatus.Text = Loc.T("preview.videoFailed");
            // The retry button shown here leads back to this method, because the current item is a
            // video.
            PreviewRetryBtn.Visibility = Visibility.Visible;
        }
        finally { OpenVideoBtn.IsEnabled = true; }
    }

    private static string TempFileFor(string folder, string name)
    {
        string root = Path.GetFullPath(folder);
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        // GetFileName drops any directory part of the device name, so only the last path segment
        // is used.
        string fileName = Path.GetFileName(name);
        string full = Path.GetFullPath(Path.Combine(root, fileName));
        // Names that resolve outside the folder, or to the folder itself, are rejected. For
        // example, ".." resolves to the parent, fails the prefix check and throws.
        if (fileName.Length == 0
            || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || full.Length == root.Length)
            throw new IOException($"Invalid file name: {name}");
        return full;
    }

    /// <summary>
    /// True only while the preview is open and its current entry is this exact object. Another item
    /// with equal values does not count.
    /// </summary>
    private bool IsCurrentPreview(MediaItem item)
        => PreviewOverlay.Visibility == Visibility.Visible
           && _previewIndex >= 0 && _previewIndex < _previewList.Count
           && ReferenceEquals(_previewList[_previewIndex], item);
}
