using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Transfero
{
    public partial class MainWindow : Window
    {
        #region Toasts

        private void Toast(string message, ToastKind kind = ToastKind.Info)
        {
            string icon = kind switch
            {
                ToastKind.Success => "\uE73E",
                ToastKind.Warning => "\uE7BA",
                ToastKind.Error => "\uE783",
                _ => "\uE946"
            };
            string brushKey = kind switch
            {
                ToastKind.Success => "SuccessBrush",
                ToastKind.Warning => "WarningBrush",
                ToastKind.Error => "ErrorBrush",
                _ => "AccentBrush"
            };

            var iconText = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            iconText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);

            var textBlock = new TextBlock
            {
                Text = message,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320
            };
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(iconText);
            content.Children.Add(textBlock);

            var toast = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 16, 10),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0,
                Child = content,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Opacity = 0.30
                }
            };
            toast.SetResourceReference(Border.BackgroundProperty, "PillBrush");
            toast.SetResourceReference(Border.BorderBrushProperty, "StrokeBrush");

            // At most four toasts are on screen at once; the oldest is dropped first so the newest
            // always fits.
            while (ToastHost.Children.Count >= 4)
                ToastHost.Children.RemoveAt(0);
            ToastHost.Children.Add(toast);

            toast.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
                { EasingFunction = new QuadraticEase() });

            // Errors stay 8 s, warnings 5.5 s, everything else 3.5 s, so the more serious a
            // message is, the longer it can be read.
            double durationMs = kind == ToastKind.Error ? 8000 : kind == ToastKind.Warning ? 5500 : 3500;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
                // The toast is removed only after its fade ends. If the four-toast cap already
                // removed it, this Remove finds nothing and does nothing.
                fade.Completed += (_, _) => ToastHost.Children.Remove(toast);
                toast.BeginAnimation(OpacityProperty, fade);
            };
            timer.Start();
        }

        #endregion

        #region Connection lifecycle

        private async Task PollDeviceAsync()
        {
            if (_busy || _exporting)
                return;

            // This flag stops overlapping polls while a connect, library load or WMI check is
            // still awaiting. The finally resets it on every return path and on exceptions.
            _busy = true;
            try
            {
                if (_svc.IsConnected)
                {
                    // Still connected: only react when the device is really gone.
                    bool present = await Task.Run(() => _svc.IsStillPresent());
                    if (present)
                        return;

                    HandleDisconnect();
                    return;
                }

                // Record session resets before reconnecting so the churn
                // detector sees them.
                bool sessionDropped = _svc.ConsumeSessionDrop();
                if (sessionDropped)
                    RecordSessionDrop();

                var result = await Task.Run(() => _svc.TryConnect());

                // After a dropped session that didn't reconnect, only treat it
                // as a disconnect when the device is no longer on USB.
                if (sessionDropped && result != ConnectResult.Connected)
                {
                    // The device is treated as disconnected only when this check returns false.
                    // While it still reports the device on USB, the poll returns and waits for a
                    // later reconnect attempt.
                    bool stillOnUsb = await Task.Run(() => _svc.IsDevicePresentOnUsb());
                    if (!stillOnUsb)
                        HandleDisconnect();
                    return;
                }

                switch (result)
                {
                    case ConnectResult.Connected:
                        _usbTroubleId = null;
                        FixUsbBtn.Visibility = Visibility.Collapsed;
                        DeviceSubText.Text = Loc.T("status.connecting");
                        try
                        {
                            // Any exception from the load is caught here so that one failed load
                            // cannot stop the polling.
                            await LoadLibraryAsync();
                        }
                        catch (Exception ex)
                        {
                            Log.Write("library", "Library load failed unexpectedly", ex);
                            // Tear the service down cleanly so the next poll starts
                            // a fresh attempt instead of a half-open state.
                            _svc.Disconnect();
                            SetStatusDot(false);
                            Toast(Loc.T("toast.readFailed"), ToastKind.Error);
                            // With a library already on screen, the gallery stays visible after a
                            // failed load. The pairing screen appears only when nothing has been
                            // loaded.
                            if (_all.Count == 0)
                            {
                                SetConnectStage(3, "connect.title3", "connect.hint3");
                                ShowPanel(ConnectPanel);
                            }
                        }
                        break;

                    case ConnectResult.FoundButFailed:
                        // Found but not readable (locked / not trusted yet):
                        // show the unlock-and-trust guidance.
                        _usbTroubleId = null;
                        FixUsbBtn.Visibility = Visibility.Collapsed;
                        if (ConnectPanel.Visibility == Visibility.Visible)
                            SetConnectStage(2, "connect.title2", "connect.hint2");
                        break;

                    case ConnectResult.NoDevice:
                        if (ConnectPanel.Visibility == Visibility.Visible)
                        {
                            // While a disabled-USB condition is being shown, the step is not
                            // reset. This keeps the blocked guidance from flickering back to step
                            // 1.
                            if (_connectStage is 2 or 3 && _usbTroubleId == null)
                                SetConnectStage(1, _wasDisconnected ? "disc.title" : "connect.title1",
                                    _wasDisconnected ? "disc.homeHint" : "connect.hint1");
                            await CheckUsbTroubleAsync();
                        }
                        break;
                }
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Checks whether Apple's USB device has been disabled in Windows and,
        /// if so, shows the guidance and the button to enable it again.
        /// </summary>
        private async Task CheckUsbTroubleAsync()
        {
            // WMI is slow — don't query it every second
            if (DateTime.Now - _lastTroubleCheck < TimeSpan.FromSeconds(10))
                return;
            _lastTroubleCheck = DateTime.Now;

            string disabled = await Task.Run(IPhoneService.DetectDisabledAppleUsb);

            if (disabled != null)
            {
                // The condition is logged only when it first appears, not on every repeated check.
                if (_usbTroubleId == null)
                    Log.Write("device", "Apple USB device is disabled in Windows: " + disabled);
                _usbTroubleId = disabled;
                SetConnectStage(2, "connect.titleBlocked", "connect.hintBlocked");
                FixUsbBtn.Visibility = Visibility.Visible;
            }
            else if (_usbTroubleId != null)
            {
                _usbTroubleId = null;              // condition cleared
                FixUsbBtn.Visibility = Visibility.Collapsed;
                SetConnectStage(1, _wasDisconnected ? "disc.title" : "connect.title1",
                    _wasDisconnected ? "disc.homeHint" : "connect.hint1");
            }
        }

        private void FixUsb_Click(object sender, RoutedEventArgs e)
        {
            if (_usbTroubleId == null)
                return;
            // The id is placed inside double quotes in the pnputil arguments, so an id that
            // contains a quote is never passed on.
            if (_usbTroubleId.Contains('"'))
                return;

            // Turn Apple's USB device back on with elevation.
            try
            {
                // The "runas" verb requires UseShellExecute = true. If the user declines the
                // elevation prompt, Process.Start throws and the catch below reports it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "pnputil.exe",
                    Arguments = $"/enable-device \"{_usbTroubleId}\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                Toast(Loc.T("toast.usbFixing"), ToastKind.Info);
            }
            catch (Exception ex)
            {
                Log.Write("device", "USB enable elevation declined or failed", ex);
                Toast(Loc.T("toast.usbFixDeclined"), ToastKind.Warning);
            }
            // The timestamp is reset whether or not elevation succeeded, so the next NoDevice poll
            // queries WMI again right away.
            _lastTroubleCheck = DateTime.MinValue;   // re-check soon
        }

        private void HandleDisconnect()
        {
            // Thumbnail loading is cancelled before the service is torn down, so pending reads do
            // not run against a closed session.
            _thumbCts?.Cancel();
            _svc.Disconnect();

            ThumbPill.Visibility = Visibility.Collapsed;
            SetStatusDot(false);
            DeviceOverlay.Visibility = Visibility.Collapsed;
            DeviceChevron.Visibility = Visibility.Collapsed;

            // Don't leave a full-resolution image allocated while the phone is gone.
            PreviewOverlay.Visibility = Visibility.Collapsed;
            PreviewImage.Source = null;

            // Keep the exporter usable if an export is in flight; otherwise hide it.
            if (!_exporting)
                ExportOverlay.Visibility = Visibility.Collapsed;

            // With items already loaded, the cached gallery stays in memory. _wasDisconnected
            // makes the next successful load show a "connected again" toast.
            if (_all.Count > 0)
            {
                _wasDisconnected = true;
                DeviceSubText.Text = Loc.T("status.disconnected");
                UpdateSelectionUI();
                SetConnectStage(1, "disc.title", "disc.homeHint");
                Toast(Loc.T("toast.disconnected"), ToastKind.Warning);
            }
            else
            {
                DeviceNameText.Text = "Transfero";
                BrandTagline.Visibility = Visibility.Visible;
                DeviceSubText.Text = Loc.T("status.waiting");
                SetConnectStage(1, "connect.title1", "connect.hint1");
            }

            ShowPanel(ConnectPanel);
        }

        #endregion

        #region Library loading

        private async Task LoadLibraryAsync()
        {
            _demoMode = false;
            DeviceNameText.Text = _svc.DeviceName;
            BrandTagline.Visibility = Visibility.Collapsed;
            DeviceSubText.Text = Loc.T("status.connecting");
            SetStatusDot(true);
            DeviceChevron.Visibility = Visibility.Visible;
            App.Settings.RecordConnection(_svc.DeviceName);

            if (_wasDisconnected)
            {
                _wasDisconnected = false;
                Toast(Loc.T("toast.connectedAgain"), ToastKind.Success);
            }

            // A preview was open — reload it now that the device is back.
            if (PreviewOverlay.Visibility == Visibility.Visible)
                _ = LoadPreviewAsync();

            string key = _svc.DeviceKey;

            // Same device with a complete, fresh library on screen: don't
            // re-enumerate at all.
            if (key == _lastLoadedKey && _all.Count > 0 && !_demoMode &&
                (DateTime.Now - _lastCompleteScan) < TimeSpan.FromHours(24))
            {
                DeviceSubText.Text = _countsText;
                // The connect panel hid the header controls; bring them back as ApplyLibrary does.
                SegmentBar.Visibility = SearchHost.Visibility = ExportBtn.Visibility = Visibility.Visible;
                RebuildGallery();
                UpdateSelectionUI();
                EnsureViewNotEmpty();
                ShowPanel(GalleryList);
                // During session churn, uncached thumbnails are not forced now. They resume on a
                // 60 s timer, and the rescan waits 90 s instead of 60 s.
                bool churnResume = SessionChurn;
                StartThumbnailLoader(forceUncached: !churnResume);
                if (churnResume)
                    ScheduleThumbResume();
                _rescanAttempts = 0;
                ScheduleRescan(churnResume ? 90 : 60);
                return;
            }

            // Load this device's saved favorites / user data — but only when it's
            // a *different* device, so reconnects keep the in-memory state. The other
            // device's items go too, so no thumbnail or selection carries over by path.
            if (_userDataKey != key)
            {
                _userData = LibraryCache.LoadUserData(key);
                _userDataKey = key;
                _all = new();
                _listMemo.Clear();
            }

            var cached = LibraryCache.Load(key);
            var showedCache = cached != null && cached.Count > 0;

            if (showedCache)
            {
                _lastLoadedKey = key;
                // With no save time recorded, MinValue makes the 24-hour shortcut fail, so the
                // next connect enumerates again.
                _lastCompleteScan = LibraryCache.LastSaved(key) ?? DateTime.MinValue;
                // Show the saved library right away; the scan below only has
                // to fill in what changed since the last run.
                ApplyLibrary(cached!);
                DeviceSubText.Text = _countsText + "  ·  " + Loc.T("status.refreshing");
                EnsureViewNotEmpty();
                ShowPanel(GalleryList);
                StartThumbnailLoader(forceUncached: true);
            }
            else
            {
                LoadingText.Text = Loc.T("loading.reading");
                ShowPanel(LoadingPanel);
            }

            // When there's nothing on screen yet, let batches build it up live
            // instead of waiting for the whole scan. With a cache on screen we
            // stay quiet.
            bool partialShown = false;
            // With a cache on screen, no batch callback is passed, so partial results never
            // replace the saved library while the scan runs.
            Action<List<DeviceMediaFile>> onBatch = showedCache ? null : batch =>
            {
                // The first batch is always shown. After that, batches with fewer than three items
                // are skipped to limit gallery rebuilds.
                if (batch.Count < 3 && partialShown)
                    return;
                partialShown = true;

                ApplyLibrary(batch);
                EnsureViewNotEmpty();
                ShowPanel(GalleryList);
                StartThumbnailLoader();
            };

            List<DeviceMediaFile> files;
            try
            {
                // The scan runs off the UI thread, so its progress and batches are handed to the
                // dispatcher; the count shows while the loading panel does.
                files = await Task.Run(() => _svc.EnumerateMedia(
                    n => Dispatcher.InvokeAsync(() =>
                    {
                        if (LoadingPanel.Visibility == Visibility.Visible) LoadingText.Text = Loc.T("loading.found", n.ToString("N0"));
                    }),
                    CancellationToken.None,
                    onBatch == null ? null : batch => Dispatcher.InvokeAsync(() => onBatch(batch))));
            }
            catch (Exception ex)
            {
                // With a cache on screen, keep showing it; without one, drop
                // back to the pairing screen.
                Log.Write("library", "EnumerateMedia failed", ex);
                // A failed refresh keeps the cached library and the connection. Without a cache,
                // the service is disconnected so the next poll starts over.
                if (showedCache)
                {
                    DeviceSubText.Text = _countsText;
                    Toast(Loc.T("toast.refreshFailed"), ToastKind.Warning);
                    StartThumbnailLoader(forceUncached: true);
                }
                else
                {
                    _svc.Disconnect();
                    SetStatusDot(false);
                    SetConnectStage(3, "connect.title3", "connect.hint3");
                    ShowPanel(ConnectPanel);
                }
                return;
            }

            // An empty scan can mean the phone is still locked or untrusted. With a cache, a
            // rescan is scheduled in 6 s. Without one, the unlock guidance is shown.
            if (files.Count == 0)
            {
                if (showedCache)
                {
                    // The device came back empty — keep the saved library and
                    // let the next rescan decide.
                    DeviceSubText.Text = _countsText;
                    StartThumbnailLoader(forceUncached: true);
                    // The count is reset to 0 so that the next rescan cannot count as "stable" by
                    // matching this empty result.
                    _lastScanCount = 0;
                    _rescanAttempts = 0;
                    ScheduleRescan(6);
                    return;
                }

                // No photos or videos (or still locked / not yet trusted).
                _svc.Disconnect();
                SetStatusDot(false);
                SetConnectStage(2, "connect.title2", "connect.hint2");
                ShowPanel(ConnectPanel);
                return;
            }

            // Only complete scans are written to the cache and refresh the 24-hour timestamp.
            var incomplete = _svc.LastScanIncomplete;
            if (!incomplete)
            {
                LibraryCache.Save(key, files);
                _lastLoadedKey = key;
                _lastCompleteScan = DateTime.Now;
            }
            else
            {
                Log.Write("library", $"Scan incomplete ({files.Count} items) — cache kept, rescan scheduled");
            }

            // An incomplete rescan downwards must not clobber the device's
            // real library.
            bool differs = (!showedCache || LibraryChanged(cached!, files)) &&
                           !(incomplete && showedCache && files.Count < cached!.Count);
            if (differs)
                ApplyLibrary(files);   // also refreshes the subtitle
            if (showedCache && differs)
                Toast(Loc.T("toast.refreshed"));
            DeviceSubText.Text = _countsText;
            EnsureViewNotEmpty();
            ShowPanel(GalleryList);

            StartThumbnailLoader(forceUncached: true);

            // Recheck the library shortly to pick up items the device only
            // reports later. Quiet no-op when nothing changed.
            _lastScanCount = files.Count;
            _rescanAttempts = 0;
            // The rescan counter starts from zero here, allowing up to six follow-up rescans for
            // this load.
            ScheduleRescan();
        }

        #endregion

        #region Session-drop buffering (churn detection)

        private void RecordSessionDrop()
        {
            _sessionDrops.Enqueue(DateTime.Now);
            PruneDrops();

            // The session keeps dropping — ask the user to keep the phone
            // unlocked, at most every two minutes.
            if (SessionChurn && DateTime.Now - _unlockHintShown > TimeSpan.FromMinutes(2))
            {
                _unlockHintShown = DateTime.Now;
                Toast(Loc.T("toast.keepUnlocked"), ToastKind.Warning);
            }
        }

        private void PruneDrops()
        {
            while (_sessionDrops.Count > 0 && DateTime.Now - _sessionDrops.Peek() > TimeSpan.FromSeconds(90))
                _sessionDrops.Dequeue();
        }

        /// <summary>
        /// True when the session dropped at least three times within the last
        /// 90 seconds.
        /// </summary>
        private bool SessionChurn
        {
            get
            {
                // Pruning runs on every read, so drops older than 90 s no longer count toward
                // churn.
                PruneDrops();
                return _sessionDrops.Count >= 3;
            }
        }

        /// <summary>
        /// While churn keeps the session unstable, resume thumbnail loading
        /// later, once things have settled.
        /// </summary>
        private void ScheduleThumbResume()
        {
            // The previous timer is stopped first, so at most one thumbnail resume is pending. The
            // resume checks churn again each time it fires, every 60 s.
            _thumbResumeTimer?.Stop();
            _thumbResumeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _thumbResumeTimer.Tick += (_, _) =>
            {
                _thumbResumeTimer?.Stop();
                if (!_svc.IsConnected || _demoMode)
                    return;

                // Still unstable — reschedule instead of restarting now.
                if (SessionChurn)
                {
                    ScheduleThumbResume();
                    return;
                }
                StartThumbnailLoader(forceUncached: true);
            };
            _thumbResumeTimer.Start();
        }

        #endregion

        #region Library rescan

        /// <summary>
        /// Re-open the library shortly after connecting. iOS keeps filling the
        /// asset database for a few minutes (notably videos), so one read at
        /// connect time can miss items that only become visible later.
        /// </summary>
        private void ScheduleRescan(int seconds = 6)
        {
            // The previous timer is stopped first, so only one rescan is ever pending. A new
            // schedule replaces the old one.
            _rescanTimer?.Stop();
            _rescanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            _rescanTimer.Tick += (_, _) =>
            {
                _rescanTimer?.Stop();
                _ = RescanLibraryAsync();
            };
            _rescanTimer.Start();
        }

        /// <summary>
        /// Walks the device again in the background and replaces the on-screen
        /// data if something changed.
        /// </summary>
        private async Task RescanLibraryAsync()
        {
            // The rescan is skipped during an export so that it cannot replace the item list being
            // exported.
            if (!_svc.IsConnected || _demoMode || _exporting)
                return;

            // No progress reports here — this runs in the background and must
            // not touch the visible subtitle or preview pill.
            List<DeviceMediaFile> files;
            try
            {
                files = await Task.Run(() => _svc.EnumerateMedia(null, CancellationToken.None));
            }
            catch (Exception ex)
            {
                Log.Write("library", "Background rescan failed", ex);
                // The device may still be settling — retry a few times.
                if (_rescanAttempts++ < 6)
                    ScheduleRescan(10);
                return;
            }

            // The device may have disconnected, or demo mode or an export may have started, while
            // the scan was awaited. In that case the result is discarded.
            if (!_svc.IsConnected || _demoMode || _exporting)
                return;

            var incomplete = _svc.LastScanIncomplete;
            if (files.Count > 0)
            {
                // Incomplete scans must never replace the cached library.
                if (!incomplete)
                {
                    LibraryCache.Save(_svc.DeviceKey, files);
                    _lastLoadedKey = _svc.DeviceKey;
                    _lastCompleteScan = DateTime.Now;
                }

                // Never let a partial read clobber a fuller library.
                bool noDowngrade = files.Count >= _all.Count;
                if (ScanDiffers(files) && (!incomplete || noDowngrade))
                {
                    Log.Write("library", $"Rescan found changes: {_all.Count} → {files.Count} items");
                    ApplyLibrary(files);
                    DeviceSubText.Text = _countsText;
                    StartThumbnailLoader(forceUncached: true);
                    Toast(Loc.T("toast.refreshed"));
                }
            }

            // Keep rechecking until the device reports the same complete
            // library twice running.
            bool stable = !incomplete && files.Count > 0 && files.Count == _lastScanCount;
            _lastScanCount = files.Count;
            if (!stable && _rescanAttempts++ < 6)
                ScheduleRescan(10);
        }

        /// <summary>Whether a fresh scan differs from the library on screen (read-only).</summary>
        private bool ScanDiffers(List<DeviceMediaFile> files)
        {
            // The check compares paths only, ignoring case, after first comparing counts. Equal
            // counts with the same set of paths count as unchanged, even if size or date changed.
            if (files.Count != _all.Count)
                return true;
            var existing = new HashSet<string>(_all.Select(i => i.DevicePath), StringComparer.OrdinalIgnoreCase);
            return files.Any(f => !existing.Contains(f.Path));
        }

        private static bool LibraryChanged(List<DeviceMediaFile> a, List<DeviceMediaFile> b)
        {
            if (a.Count != b.Count)
                return true;
            var existing = new HashSet<string>(a.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            return b.Any(f => !existing.Contains(f.Path));
        }

        private void ApplyLibrary(List<DeviceMediaFile> files)
        {
            // Keep the thumbnails of items that survived a reload — it
            // avoids regenerating the whole grid on every library update.
            var old = _all.ToDictionary(i => i.DevicePath, StringComparer.OrdinalIgnoreCase);

            // The newest items come first. Items with the same date are ordered by their numeric
            // name part in descending order, so IMG_0262 comes before IMG_0261.
            _all = files
                       .OrderByDescending(f => f.Date)
                       .ThenByDescending(f => NameOrder(f.Name))
                       .Select(f =>
                       {
                           var item = new MediaItem
                           {
                               DevicePath = f.Path,
                               Name = f.Name,
                               Size = f.Size,
                               Date = f.Date,
                               IsVideo = f.IsVideo
                           };
                           // Only the thumbnail and the selection carry over from an item with the
                           // same path. Favorite status is always read again from the user data.
                           if (old.TryGetValue(f.Path, out var prev))
                           {
                               item.Thumbnail = prev.Thumbnail;
                               item.IsSelected = prev.IsSelected;
                           }
                           item.IsFavorite = _userData.Favorites.Contains(f.Path);
                           return item;
                       })
                .ToList();

            int photoCount = _all.Count(i => !i.IsVideo);
            int videoCount = _all.Count - photoCount;
            _countsText = Loc.T("status.counts", photoCount.ToString("N0"), videoCount.ToString("N0"));
            DeviceSubText.Text = _countsText;

            // File list changed — all memoized selection views are stale.
            _listMemo.Clear();
            RebuildGallery();

            SegmentBar.Visibility = Visibility.Visible;
            SearchHost.Visibility = Visibility.Visible;
            ExportBtn.Visibility = Visibility.Visible;
            UpdateSelectionUI();
        }

        /// <summary>
        /// Numeric part of a file name ("IMG_0261.HEIC" → 261), used to order
        /// items with the same timestamp; -1 when there is none.
        /// </summary>
        private static long NameOrder(string name)
        {
            // Only runs of three or more digits count, so "IMG_12.JPG" gives -1. The value comes
            // from the first such run, and a run too long to fit in a long also gives -1.
            var m = Regex.Match(name, @"(\d{3,})");
            return m.Success && long.TryParse(m.Groups[1].Value, out var n) ? n : -1;
        }

        #endregion

        #region Panel switching

        private void ShowPanel(UIElement panel)
        {
            // This is worked out before any visibility changes, so the animation runs only when
            // the target panel was hidden.
            bool switching =
                (panel == ConnectPanel ? ConnectPanel.Visibility != Visibility.Visible :
                 panel == LoadingPanel ? LoadingPanel.Visibility != Visibility.Visible :
                                         GalleryList.Visibility != Visibility.Visible);

            ConnectPanel.Visibility = panel == ConnectPanel ? Visibility.Visible : Visibility.Collapsed;
            LoadingPanel.Visibility = panel == LoadingPanel ? Visibility.Visible : Visibility.Collapsed;
            GalleryList.Visibility = panel == GalleryList ? Visibility.Visible : Visibility.Collapsed;

            if (panel != GalleryList)
            {
                SegmentBar.Visibility = Visibility.Collapsed;
                SearchHost.Visibility = Visibility.Collapsed;
                ExportBtn.Visibility = Visibility.Collapsed;
                SelectionBar.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                FilterBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The indicator is positioned at Loaded priority, after layout, when the tab sizes
                // are known.
                Dispatcher.BeginInvoke(new Action(UpdateSegIndicator), DispatcherPriority.Loaded);
            }

            // Animate in
            if (switching)
            {
                if (panel is FrameworkElement fe)
                    AnimatePanelIn(fe);
            }

            // The seg bar may have moved to the top row — re-evaluate
            // once layout has settled.
            Dispatcher.BeginInvoke(new Action(UpdateHeaderLayout), DispatcherPriority.Loaded);
        }

        // React to the window being resized by the user — keeps the layout
        // adaptive instead of freezing it at startup.
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateHeaderLayout();

        // A header part changed size → re-evaluate synchronously so nothing
        // renders in a transitional layout.
        private void HeaderPart_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateHeaderLayout();

        // Keep the tab bar inside the title row whenever there is room.
        private void UpdateHeaderLayout()
        {
            if (SegmentBar.Visibility != Visibility.Visible)
            {
                HostSegmentBar(top: true);
                return;
            }

            // Measure the bar's real width instead of estimating it.
            SegmentBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measuring with infinite space gives the bar's natural width. For example, a 280 px
            // bar needs 312 px of free header width.
            double segWidth = SegmentBar.DesiredSize.Width + 32;   // 2×16 divider margins

            // The free width is the header row minus the device area and the actions. At or above
            // the needed width, the bar stays in the top row.
            double available = HeaderRow.ActualWidth - DeviceArea.ActualWidth - HeaderActions.ActualWidth;
            HostSegmentBar(available >= segWidth);
        }

        // The same bar lives in exactly one row so the gallery keeps its
        // height. Only reparents when the location actually changes.
        private void HostSegmentBar(bool top)
        {
            var host = top ? SegHostTop : SegHostBottom;
            if (SegmentBar.Parent != host)
            {
                (top ? SegHostBottom : SegHostTop).Children.Remove(SegmentBar);
                host.Children.Add(SegmentBar);
                // Moving the bar changes its position, so the indicator is positioned again after
                // layout.
                Dispatcher.BeginInvoke(new Action(UpdateSegIndicator), DispatcherPriority.Loaded);
            }

            SegHostBottom.Visibility = !top && SegmentBar.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void AnimatePanelIn(FrameworkElement panel)
        {
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            panel.BeginAnimation(OpacityProperty, fadeIn);

            // Slide up
            var slide = new TranslateTransform(0, 12);
            panel.RenderTransform = slide;
            var slideAnim = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The transform is cleared once the slide ends, so no offset stays behind for later
            // layout.
            slideAnim.Completed += (_, _) => { panel.RenderTransform = null; };
            slide.BeginAnimation(TranslateTransform.YProperty, slideAnim);
        }

        private void SetStatusDot(bool connected)
        {
            StatusDot.SetResourceReference(
                Shape.FillProperty,
                connected ? "SuccessBrush" : "ControlBorderBrush");
        }

        #endregion
    }
}
