/*
 * Implements the gallery's export-to-PC action, the context-menu handlers and the device dashboard
 * overlay that opens from the sidebar device card. Opening the card refreshes device identity and
 * the visible-device list on a worker thread, then PopulateDeviceDashboard rebuilds every panel
 * from _svc.Identity, the loaded items in _all and the saved connection history. The storage ring
 * is drawn from three fractions kept in _ringPhotosFrac, _ringVideosFrac and _ringOtherFrac, which
 * UpdateRingArcs scales by the animated RingProgress. Buttons built in code close the overlay
 * before they change the gallery view, switch device or open a preview.
 */
using System;
using System.Collections.Concurrent;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace Transfero;

public partial class MainWindow : Window
{
    // ==========================================================
    // Export placement (copy the item to the PC before deleting it)
    // ==========================================================
    private async void SaveToPc_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a stale or unset preview index, so the click does nothing unless a
        // preview item is actually showing.
        if (_previewIndex < 0 || _previewIndex >= _previewList.Count)
        {
            return;
        }
        var item = _previewList[_previewIndex];

        if (IsDemoItem(item)) { Toast(Loc.T("demo.noExport"), ToastKind.Info); return; }
        if (!_svc.IsConnected)
        {
            Toast(Loc.T("toast.reconnectExport"), ToastKind.Warning);
            return;
        }

        // Disabling the button blocks a second click from starting a parallel download while this
        // async handler is awaiting.
        SaveToPcBtn.IsEnabled = false;
        try
        {
            var dir = _exportFolder;
            Directory.CreateDirectory(dir);
            // The destination comes from UniquePath applied to the export folder joined with the
            // item's device file name.
            var dest = UniquePath(System.IO.Path.Combine(dir, item.Name));
            // Thumbnail loading is paused for the download, and the finally block resumes it even
            // when the transfer throws, so the queue is never left stalled.
            PauseThumbQueue();
            try
            {
                // The transfer runs on a worker thread so the UI stays responsive; passing null as
                // the third argument supplies no progress callback.
                await Task.Run(() => _svc.DownloadToFile(item.DevicePath, dest, null));
            }
            finally
            {
                ResumeThumbQueue();
            }
            // Preserva la data del foto originale — sennò Esplora Risorse mostra
            // la data di oggi e ordina male la cartella di esportazione.
            if (item.Date != DateTime.MinValue)
            {
                // MinValue marks an item with no known date, so the timestamp is left alone; a
                // failure here is swallowed because the file itself is already saved.
                try { File.SetLastWriteTime(dest, item.Date); } catch { }
            }
            Toast(Loc.T("toast.saved", item.Name, dir), ToastKind.Success);
        }
        catch (Exception ex)
        {
            Log.Write("save", "Save to PC failed for " + item.Name, ex);
            Toast(Loc.T("toast.saveFailed"), ToastKind.Error);
        }
        finally
        {
            SaveToPcBtn.IsEnabled = true;
        }
    }
    /// <summary>Recupera l'elemento del context-menu dal DataContext (i handler sono condivisi).</summary>
    private static MediaItem? CtxItem(object sender) => (sender as FrameworkElement)?.DataContext as MediaItem;
    private void Ctx_Preview_Click(object sender, RoutedEventArgs e) { if (CtxItem(sender) is { } it) OpenPreview(it); }
    private void Ctx_Select_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the item's selection, then refreshes the selection UI so counts and buttons
        // match the new state.
        if (CtxItem(sender) is { } it) { it.IsSelected = !it.IsSelected; UpdateSelectionUI(); }
    }
    private void Ctx_ExportItem_Click(object sender, RoutedEventArgs e) { if (CtxItem(sender) is { } it) OpenExportDialog(it); }

    // ==========================================================
    // Device dashboard (clicking the device card in the sidebar)
    // ==========================================================

    /// <summary>Animatable proxy for the donut progress (0 → 1), consumed by the arc geometry.</summary>
    public double RingProgress { get => (double)GetValue(RingProgressProperty); set => SetValue(RingProgressProperty, value); }

    /// <summary>
    /// Uses binary units with a GB or MB label: 1,610,612,736 bytes gives gb = 1.5 and "1.5 GB",
    /// 13.2 GiB gives "13 GB" because values of 10 and above drop the decimal, and 524,288,000
    /// bytes is under one GiB and gives "500 MB".
    /// </summary>
    private static string FmtSize(ulong bytes)
    {
        double gb = bytes / 1_073_741_824.0;
        return gb >= 1 ? $"{(gb >= 10 ? $"{gb:0}" : $"{gb:0.0}")} GB" : $"{bytes / 1_048_576.0:0} MB";
    }

    // Clicking the card opens the dashboard. With no device connected it only shows a hint
    // (when the gallery is visible) and opens nothing.
    private async void DeviceArea_Click(object sender, MouseButtonEventArgs e)
    {
        // The offline hint is a toast only while the gallery list is visible; in every offline
        // case the method returns before the overlay opens.
        if (!_svc.IsConnected) { if (GalleryList.Visibility == Visibility.Visible) Toast(Loc.T("toast.dashboardOffline"), ToastKind.Info); return; }
        FadeIn(DeviceOverlay);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Both axes animate from 0.95 to 1.0 with the same easing, so the card grows evenly as the
        // overlay fades in.
        DeviceCardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
        DeviceCardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
        // Refresh the device info and the list of visible devices.
        await Task.Run(() => { _svc.RefreshIdentity(); _svc.ListVisibleDevices(); });
        // The await can take a while, so this re-checks that the user has not closed the overlay
        // and the device is still connected before it fills in stale or missing data.
        if (DeviceOverlay.Visibility != Visibility.Visible || !_svc.IsConnected) return; // closed or disconnected meantime
        PopulateDeviceDashboard();
    }

    /// <summary>
    /// Every panel is cleared before it is refilled, so calling this again rebuilds the dashboard
    /// rather than appending duplicate rows.
    /// </summary>
    private void PopulateDeviceDashboard()
    {
        // ----- identity card -----
        var ident = _svc.Identity;
        DevName.Text = ident.Name;
        var meta = new List<string>();
        // Model is preferred over manufacturer, and only one of the two is shown; the firmware
        // entry is added after it and the parts are joined with a dot separator.
        if (ident.Model.Length > 0) meta.Add(ident.Model);
        else if (ident.Manufacturer.Length > 0) meta.Add(ident.Manufacturer);
        if (ident.FirmwareVersion.Length > 0) meta.Add(Loc.T("device.ios", ident.FirmwareVersion));
        DevModel.Text = meta.Count > 0 ? string.Join("  ·  ", meta) : Loc.T("device.notReported");

        if (ident.BatteryPercent is { } batt)
        {
            DevBatteryPill.Visibility = Visibility.Visible;
            DevBatteryText.Text = Loc.T("device.battery", batt.ToString());
            // The fill is 16 units wide at 100%, so 50% gives 8; the 1.5 minimum keeps a sliver
            // visible at 0%. Below 20% a second colour is used.
            DevBatteryFill.Width = Math.Max(1.5, 16.0 * batt / 100.0);
            DevBatteryFill.Background = new SolidColorBrush(batt < 20 ? Color.FromRgb(0xFF, 0x9F, 0x0A) : Color.FromRgb(0x34, 0xC7, 0x59));
        }
        else DevBatteryPill.Visibility = Visibility.Collapsed;

        DevSerial.Text = ident.Serial.Length > 0 ? Loc.T("device.serial", ident.Serial) : "";
        DevSerial.Visibility = ident.Serial.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // ----- storage -----
        ulong photoBytes = 0, videoBytes = 0;
        // Photo and video totals come from the items loaded in _all, not from the device, so they
        // cover only media the app has listed.
        foreach (var it in _all) { if (it.IsVideo) videoBytes += it.Size; else photoBytes += it.Size; }
        ulong total = ident.StorageTotal, free = ident.StorageFree;
        StorageLegend.Children.Clear();
        if (total > 0)
        {
            // Both subtractions are clamped at zero so inconsistent figures cannot underflow the
            // unsigned values. Example: total 128 GB, free 28 GB, photos 40 GB, videos 20 GB gives
            // used 100 GB, other 40 GB and pctUsed round(78.1) = 78.
            ulong used = total > free ? total - free : 0;
            ulong photoPlusVideo = photoBytes + videoBytes;
            ulong other = used > photoPlusVideo ? used - photoPlusVideo : 0;
            int pctUsed = (int)Math.Round(100.0 * used / total);
            RingPercent.FontSize = 24; RingPercent.Text = $"{pctUsed}%";
            RingCaption.Text = FmtSize(used);
            StorageAvailText.Text = Loc.T("device.available", FmtSize(free), FmtSize(total));
            // These fractions are relative to total capacity, so the three arcs together cover
            // only the used part of the ring and the rest stays empty as free space.
            _ringPhotosFrac = (double)photoBytes / total; _ringVideosFrac = (double)videoBytes / total; _ringOtherFrac = (double)other / total;
            LegendRow("AccentBrush", Loc.T("device.photos"), FmtSize(photoBytes));
            LegendRow("PurpleBrush", Loc.T("device.videos"), FmtSize(videoBytes));
            LegendRow(null, Loc.T("device.other"), FmtSize(other));
            LegendRow("StrokeBrush", Loc.T("device.free"), FmtSize(free));
        }
        else
        {
            // The phone doesn't report storage: show the media we've found.
            ulong shown = photoBytes + videoBytes;
            RingPercent.FontSize = shown > 0 ? 17 : 24;
            RingPercent.Text = shown > 0 ? FmtSize(shown) : "—";
            RingCaption.Text = shown > 0 ? Loc.T("device.mediaLabel") : "";
            StorageAvailText.Text = Loc.T("device.notReported");
            // With no capacity reported the fractions are taken over the media total instead, so
            // photos and videos together fill the whole ring and the "other" arc stays empty.
            _ringPhotosFrac = shown > 0 ? (double)photoBytes / shown : 0; _ringVideosFrac = shown > 0 ? (double)videoBytes / shown : 0; _ringOtherFrac = 0;
            LegendRow("AccentBrush", Loc.T("device.photos"), FmtSize(photoBytes));
            LegendRow("PurpleBrush", Loc.T("device.videos"), FmtSize(videoBytes));
        }
        // RingProgress is animated from 0 to 1 on every populate, so the arcs regrow from the top
        // each time the dashboard opens.
        BeginAnimation(RingProgressProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(900)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        // ----- health + recommendations -----
        ulong dupBytes = DuplicateSavings(out int dupCount);
        // Without a reported capacity freeFrac is taken as 1, so low storage can never trigger
        // "attention" and the health rating then rests on battery and duplicates.
        double freeFrac = total > 0 ? (double)free / total : 1;
        // Attention wins if storage is reported with under 7% free or the battery is under 15%;
        // otherwise it is Excellent with more than 18% free and under 2,000,000,000 bytes of
        // duplicate savings; everything else is Good. Example: 10% free, battery 80 gives Good.
        var (hKey, hBrush) = (total > 0 && freeFrac < 0.07) || (ident.BatteryPercent is not null && ident.BatteryPercent < 15)
            ? ("device.healthAttention", "WarningBrush")
            : (freeFrac > 0.18 && dupBytes < 2_000_000_000UL) ? ("device.healthExcellent", "SuccessBrush")
            : ("device.healthGood", "AccentBrush");
        HealthBadge.Text = Loc.T(hKey);
        HealthBadge.SetResourceReference(TextBlock.ForegroundProperty, hBrush);

        RecoPanel.Children.Clear();
        ulong bigVideoBytes = 0;
        // Only videos of at least 100,000,000 bytes each count toward the large-video total, and
        // the card appears once that total reaches 1,000,000,000 bytes.
        foreach (var it in _all) if (it.IsVideo && it.Size >= 100_000_000UL) bigVideoBytes += it.Size;
        if (bigVideoBytes >= 1_000_000_000UL)
            RecoCard("\uE714", Loc.T("device.recoLargeVideos", FmtSize(bigVideoBytes)), "Large");
        if (dupCount > 0)
            RecoCard("\uE8C8", Loc.T("device.recoDuplicates", dupCount.ToString("N0"), FmtSize(dupBytes)), "Duplicates");
        if (total > 0 && freeFrac < 0.15)
            RecoCard("\uE7BA", Loc.T("device.recoStorageFull", ((int)Math.Round(100 * (1 - freeFrac))).ToString()), "Large");
        // The title and panel are hidden together when no rule produced a card, so an empty
        // heading never shows.
        bool hasReco = RecoPanel.Children.Count > 0;
        RecoTitle.Visibility = hasReco ? Visibility.Visible : Visibility.Collapsed;
        RecoPanel.Visibility = hasReco ? Visibility.Visible : Visibility.Collapsed;

        // ----- top 5 largest files -----
        TopFilesPanel.Children.Clear();
        // Take(5) gives fewer rows when fewer items are loaded, and none at all with an empty
        // _all, in which case the section is hidden below.
        foreach (var it in _all.OrderByDescending(i => i.Size).Take(5)) TopFileRow(it);
        bool hasTop = TopFilesPanel.Children.Count > 0;
        TopFilesTitle.Visibility = hasTop ? Visibility.Visible : Visibility.Collapsed;
        TopFilesPanel.Visibility = hasTop ? Visibility.Visible : Visibility.Collapsed;

        // ----- connected devices -----
        DevicesPanel.Children.Clear();
        var devices = _svc.LastSeenDevices;
        // The device list appears only with two or more visible devices; with one or none the
        // panel stays empty and hidden.
        if (devices.Count > 1)
        {
            string currentId = _svc.CurrentDeviceId;
            foreach (var d in devices)
            {
                bool isCurrent = d.Id == currentId;
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                if (isCurrent)
                {
                    var tag = new TextBlock { Text = Loc.T("device.current"), FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                    tag.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                    DockPanel.SetDock(tag, Dock.Right);
                    row.Children.Add(tag);
                }
                else
                {
                    var switchBtn = new Button { Style = (Style)FindResource("GhostButton"), Content = Loc.T("device.switchTo"), Padding = new Thickness(14, 4, 14, 4) };
                    // The lambda captures the loop variable d, which C# makes fresh on each
                    // foreach iteration, so each button switches to its own device.
                    switchBtn.Click += (_, _) => SwitchDevice(d.Id);
                    DockPanel.SetDock(switchBtn, Dock.Right);
                    row.Children.Add(switchBtn);
                }
                var nameTb = new TextBlock { Text = d.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                row.Children.Add(nameTb);
                DevicesPanel.Children.Add(row);
            }
        }
        bool showDevices = devices.Count > 1;
        DevicesTitle.Visibility = showDevices ? Visibility.Visible : Visibility.Collapsed;
        DevicesPanel.Visibility = showDevices ? Visibility.Visible : Visibility.Collapsed;

        // ----- connection history -----
        ConnHistoryPanel.Children.Clear();
        // Takes the first five entries in the order they are stored in settings; entries from
        // today show only the time, and older ones show a culture-formatted date and time.
        foreach (var cr in App.Settings.ConnectionHistory.Take(5))
        {
            string when = cr.Time.Date == DateTime.Today
                ? Loc.T("device.today", cr.Time.ToString("HH:mm"))
                : cr.Time.ToString("d MMM yyyy · HH:mm", Loc.Culture);
            var hp = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var whenTb = new TextBlock { Text = when, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            whenTb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            DockPanel.SetDock(whenTb, Dock.Right);
            hp.Children.Add(whenTb);
            var nameTb = new TextBlock { Text = cr.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            hp.Children.Add(nameTb);
            ConnHistoryPanel.Children.Add(hp);
        }
    }

    /// <summary>Adds a row to the storage legend (colour swatch · name · size).</summary>
    private void LegendRow(string? brushKey, string label, string value)
    {
        var sw = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // SetResourceReference binds dynamically, so the swatch follows theme changes; with a null
        // key a fixed brush is used instead and will not change with the theme.
        if (brushKey != null) sw.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
        else sw.Fill = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
        var name = new TextBlock { Text = label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var vol = new TextBlock { Text = value, FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        vol.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
        // The value is docked right before the inner panel is added, so the swatch and name take
        // the remaining width on the left.
        DockPanel.SetDock(vol, Dock.Right);
        row.Children.Add(vol);
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(sw); inner.Children.Add(name);
        row.Children.Add(inner);
        StorageLegend.Children.Add(row);
    }

    /// <summary>A recommendation card with an action button that takes the user to the matching collection.</summary>
    private void RecoCard(string glyph, string text, string reviewCollection)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "PurpleBrush");
        var msg = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        msg.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var btn = new Button { Style = (Style)FindResource("GhostButton"), Content = Loc.T("device.review"), Padding = new Thickness(14, 4, 14, 4), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // The overlay is collapsed before the collection changes so the user lands straight on the
        // filtered gallery.
        btn.Click += (_, _) => { DeviceOverlay.Visibility = Visibility.Collapsed; SetCollection(reviewCollection); };
        var row = new DockPanel();
        DockPanel.SetDock(btn, Dock.Right);
        row.Children.Add(btn);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(msg);
        var card = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8), Child = row };
        card.SetResourceReference(Border.BackgroundProperty, "GlassBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "StrokeBrush");
        RecoPanel.Children.Add(card);
    }

    /// <summary>A row in the top-5 largest files: icon, name, size — click opens the preview.</summary>
    private void TopFileRow(MediaItem item)
    {
        var icon = new TextBlock { Text = item.IsVideo ? "\uE714" : "\uE8B9", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var name = new TextBlock { Text = item.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var size = new TextBlock { Text = item.SizeLabel, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        size.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var row = new DockPanel();
        DockPanel.SetDock(size, Dock.Right);
        row.Children.Add(size);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(name);
        var btn = new Button { Style = (Style)FindResource("GhostButton"), Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 4) };
        btn.Click += (_, _) =>
        {
            DeviceOverlay.Visibility = Visibility.Collapsed;
            // When the item is hidden by the current search, collection or filter, the view is
            // reset to show everything first so the preview opens on an item present in the
            // gallery.
            if (!CurrentList().Contains(item))
            {
                // the item is not in the current view: show everything
                SearchBox.Text = ""; _search = ""; _collection = "";
                // Assigning IsChecked a value it already has raises no Checked event, so the else
                // branch rebuilds directly when the radio is already on.
                if (FilterAllRadio.IsChecked != true) FilterAllRadio.IsChecked = true;   // → RebuildGallery
                else RebuildGallery();
            }
            OpenPreview(item);
        };
        TopFilesPanel.Children.Add(btn);
    }

    /// <summary>Geometry of one donut arc segment given a fraction of the circle (0..1), or null if empty.</summary>
    private static Geometry? ArcGeometry(double startFrac, double endFrac)
    {
        double frac = endFrac - startFrac;
        // Segments under 0.2% of the circle return null so tiny or zero values draw nothing
        // instead of a speck.
        if (frac <= 0.002) return null;             // ~0 bytes → no segment
        // WPF draws nothing for an arc whose start and end points coincide, so a full circle is
        // clamped to 99.9% to stay visible.
        endFrac = Math.Min(endFrac, startFrac + 0.999);
        const double r = 61.5, cx = 75, cy = 75;
        // Subtracting 90 degrees moves the zero fraction to the top of the circle, and with screen
        // y pointing down increasing angles run clockwise.
        double a0 = (startFrac * 360.0 - 90.0) * Math.PI / 180.0;
        double a1 = (endFrac * 360.0 - 90.0) * Math.PI / 180.0;
        var p0 = new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0));
        var p1 = new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(p0, isFilled: false, isClosed: false);
            // Two arcs join any pair of points, so isLargeArc must be set once the span passes
            // half the circle; frac is taken before the clamp, so a full ring counts as large.
            ctx.ArcTo(p1, new Size(r, r), 0, isLargeArc: frac > 0.5, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes the geometry immutable, which lets WPF skip change tracking for it.
        geo.Freeze();
        return geo;
    }

    /// <summary>Redraws the three donut arcs according to the animated progress.</summary>
    private void UpdateRingArcs()
    {
        double p = RingProgress;
        // The segments are laid end to end and scaled by progress: with p = 0.5 and photos at 0.3,
        // the photo arc spans 0 to 0.15 and videos start there.
        double a1 = _ringPhotosFrac * p, a2 = _ringVideosFrac * p, a3 = _ringOtherFrac * p;
        ArcPhotos.Data = ArcGeometry(0, a1);
        ArcVideos.Data = ArcGeometry(a1, a1 + a2);
        ArcOther.Data = ArcGeometry(a1 + a2, a1 + a2 + a3);
    }

    private void DeviceBackdrop_Click(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource equals the overlay only when the click lands on the backdrop itself, so
        // clicks inside the dashboard card do not close it.
        if (ReferenceEquals(e.OriginalSource, DeviceOverlay)) DeviceOverlay.Visibility = Visibility.Collapsed;
    }

    private void DeviceClose_Click(object sender, RoutedEventArgs e)
        => DeviceOverlay.Visibility = Visibility.Collapsed;

    private void SwitchDevice(string deviceId)
    {
        // The preferred device is recorded before disconnecting and polling, so the new polling
        // cycle can pick it up.
        DeviceOverlay.Visibility = Visibility.Collapsed;
        _svc.PreferredDeviceId = deviceId;
        _thumbCts?.Cancel();      // cancella i thumbnail in coda per il dispositivo precedente
        _svc.Disconnect();
        SetStatusDot(false);
        DeviceSubText.Text = Loc.T("status.connecting");
        PollDeviceAsync();
    }

    /// <summary>Opens the export dialog preset for a whole-device backup.</summary>
    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        DeviceOverlay.Visibility = Visibility.Collapsed;
        // clear selection and show all items
        foreach (var it in _all) it.IsSelected = false;
        SearchBox.Text = ""; _search = ""; _collection = "";
        if (FilterAllRadio.IsChecked != true) FilterAllRadio.IsChecked = true;  // → RebuildGallery
        else RebuildGallery();
        // Runs after the gallery reset so the selection UI reflects the cleared state.
        UpdateSelectionUI();
        // preset: incremental by month, original format (lossless)
        StructMonth.IsChecked = true;
        IncrementalCheck.IsChecked = true;
        FmtOriginal.IsChecked = true;
        OpenExportDialog(null);   // null → whole device
    }
}
