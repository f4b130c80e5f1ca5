/*
 * Handles exporting device media to a folder or a ZIP, the settings overlay, and the window's
 * keyboard shortcuts. Export_Click or OpenExportDialog stores an optional single item in
 * _exportSingle, then ExportTargets picks what to export and the config panel is filled.
 * StartExport_Click reads the dialog options and runs a background loop that calls
 * _svc.TryExportItem per item. A Progress created on the UI thread carries status back to the
 * window, and ShowExportDone shows the result. Shared state is _exportFolder, _exportSingle,
 * _exporting and _exportCts. The settings handlers write App.Settings and save it, and
 * _settingsLoading stops them reacting while SettingsBtn_Click fills the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Transfero
{
    public partial class MainWindow : Window
    {
        private void Export_Click(object sender, RoutedEventArgs e) => OpenExportDialog(null);

        /// <summary>« x fichiers » : la sélection si elle existe, sinon ce qui est affiché.</summary>
        private List<MediaItem> ExportTargets()
        {
            // A single item stored by OpenExportDialog wins. It stays stored until the export
            // finishes or the overlay closes, so StartExport_Click gets the same target.
            if (_exportSingle != null) return new List<MediaItem> { _exportSingle };
            // Selection is read from _all, not from the shown list, so selected items hidden by
            // the current filter still count.
            var selected = _all.Where(i => i.IsSelected).ToList();
            return selected.Count > 0 ? selected : CurrentList();
        }

        private void OpenExportDialog(MediaItem single)
        {
            if (_demoMode) { Toast(Loc.T("demo.noExport"), ToastKind.Info); return; }
            if (!_svc.IsConnected) { Toast(Loc.T("toast.reconnectExport"), ToastKind.Warning); return; }
            // Must be set before ExportTargets, which reads it.
            _exportSingle = single;

            var targets = ExportTargets();
            if (targets.Count == 0) { Toast(Loc.T("empty.noResults"), ToastKind.Info); return; }
            int videoCount = targets.Count(i => i.IsVideo);
            int photoCount = targets.Count - videoCount;
            // Counted over _all to pick the scope label; it can differ from the target count only
            // in the single-item case.
            int selCount = _all.Count(i => i.IsSelected);

            // N0 groups digits in the current culture, e.g. 1234 shows as "1,234" in English.
            ExportSummary.Text = single != null ? Loc.T("export.title1", single.Name) : Loc.T("export.title", targets.Count.ToString("N0"));
            string scope = single != null ? single.Name
                         : Loc.T(selCount > 0 ? "export.scope.selection" : "export.scope.shown");
            ExportBreakdown.Text = Loc.T("export.breakdown", photoCount.ToString("N0"), videoCount.ToString("N0"), scope);
            DestText.Text = _exportFolder;
            ShowExportStep(ExportConfigPanel);
            FadeIn(ExportOverlay);
        }

        /// <summary>Bascule entre les trois panneaux de l'overlay (config / progression / bilan).</summary>
        private void ShowExportStep(UIElement step)
        {
            ExportConfigPanel.Visibility = step == ExportConfigPanel ? Visibility.Visible : Visibility.Collapsed;
            ExportProgressPanel.Visibility = step == ExportProgressPanel ? Visibility.Visible : Visibility.Collapsed;
            ExportDonePanel.Visibility = step == ExportDonePanel ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ExportBackdrop_Click(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals the overlay only when the click lands on the dimmed backdrop
            // itself, not on a panel inside it; while exporting the click is ignored.
            if (ReferenceEquals(e.OriginalSource, ExportOverlay) && !_exporting) ExportOverlay.Visibility = Visibility.Collapsed;
        }

        private void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Choose the export destination" };
            if (Directory.Exists(_exportFolder)) dlg.InitialDirectory = _exportFolder;
            if (dlg.ShowDialog(this) == true)
            {
                // Changes the folder for this session only; ChooseDefaultFolder_Click is the one
                // that saves it to settings.
                _exportFolder = dlg.FolderName;
                DestText.Text = _exportFolder;
            }
        }

        private async void StartExport_Click(object sender, RoutedEventArgs e)
        {
            var targets = ExportTargets();
            if (targets.Count == 0) return;
            // Captured once, so a folder change during the run does not move later files.
            string root = _exportFolder;
            // CreateDirectory does nothing if the folder already exists; any failure aborts before
            // the export state is touched.
            try { Directory.CreateDirectory(root); }
            catch { Toast("Cannot create the destination folder — choose another one.", ToastKind.Error); return; }

            bool byType = StructType.IsChecked == true;
            bool byMonth = StructMonth.IsChecked == true;
            string format = FmtJpeg.IsChecked == true ? "jpg" : FmtPng.IsChecked == true ? "png" : "orig";
            bool skipLive = SkipLiveCheck.IsChecked == true;
            bool asZip = ZipCheck.IsChecked == true;
            // Incremental mode compares files on disk, so it is switched off when writing into a
            // ZIP.
            bool incremental = IncrementalCheck.IsChecked == true && !asZip;
            // UniquePath adds " (1)", " (2)"… if an archive of that minute already exists, so a
            // second export in the same minute does not overwrite the first.
            string zipPath = asZip ? UniquePath(Path.Combine(root, $"iPhone Export {DateTime.Now:yyyy-MM-dd HH.mm}.zip")) : "";

            // Photos dont une vidéo porte le même nom (Live Photos) — pour « Ignorer les Live ».
            var photoBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys come from every photo in _all, not only the targets. For example, a photo in
            // folder A with base name X adds "A|X", and any video with folder A and base name X is
            // then skipped even if that photo is not being exported.
            if (skipLive)
                foreach (var i in _all.Where(i => !i.IsVideo)) photoBases.Add(i.FolderPath + "|" + i.BaseName);

            // Thumbnail loading is cancelled here and restarted in the outer finally if the device
            // is still connected.
            _thumbCts?.Cancel();                 // libère la caméra / la planche de contacts
            ThumbPill.Visibility = Visibility.Collapsed;
            // While true, the backdrop click, Escape and ApplyExportDefaults leave the export
            // dialog alone.
            _exporting = true;
            _exportCts = new CancellationTokenSource();
            var ct = _exportCts.Token;

            ShowExportStep(ExportProgressPanel);
            ExportProgress.Value = 0;
            ExportProgress.Maximum = targets.Count;
            ExportCountText.Text = $"0 / {targets.Count:N0}";
            ExportStatus.Text = Loc.T("preview.loading");
            ExportDetailText.Text = "";
            CancelExportBtn.IsEnabled = true;

            // These locals are written inside Task.Run and read after the await, once the task has
            // finished.
            int done = 0, skipped = 0, failed = 0, already = 0;
            ulong bytesDone = 0, totalBytes = 0;
            bool deviceLost = false;
            // The total includes items later skipped or already present, since bytesDone also
            // advances for those.
            foreach (var t in targets) totalBytes += t.Size;
            var sw = Stopwatch.StartNew();
            // Progress captures the UI synchronization context here, so each Report from the
            // worker runs this lambda on the UI thread.
            var progress = new Progress<(int i, string label, ulong bytes)>(p =>
            {
                if (ExportProgressPanel.Visibility != Visibility.Visible) return;    // export lancé des réglages : overlay masqué
                ExportProgress.Value = p.i;
                // Labels over 46 characters are cut to 43 plus an ellipsis.
                string lbl = p.label.Length > 46 ? p.label[..43] + "…" : p.label;
                ExportStatus.Text = lbl;
                ExportCountText.Text = $"{p.i} / {targets.Count:N0}";
                TimeSpan el = sw.Elapsed;
                // Remaining time scales elapsed time by bytes left over bytes done. For example,
                // 10 s elapsed with 100 MB of 400 MB done gives 10 × (4 − 1) = 30 s. Below 256 KiB
                // done the estimate is too noisy, so elapsed time is shown instead.
                double remain = p.bytes > 256 * 1024 ? el.TotalSeconds * ((double)totalBytes / Math.Max(1.0, p.bytes) - 1) : el.TotalSeconds;
                // Guards the division result so the text never shows NaN or infinity.
                if (double.IsNaN(remain) || double.IsInfinity(remain)) remain = 0;
                ExportDetailText.Text = $"{FmtSize(p.bytes)} / {FmtSize(totalBytes)} · {FmtDur(el.TotalSeconds)} écoulées · ~{FmtDur(remain)} restantes";
            });

            try
            {
                await Task.Run(() =>
                {
                    // Names are made unique within the run in incremental mode too: the first item
                    // of a name keeps the plain name, so an earlier copy is still found and
                    // compared, and a second item of that name gets "(1)" instead of overwriting
                    // the first or being skipped as already there.
                    HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    ZipArchive zip = null;
                    // The ZIP is written straight to its file, one entry after another, so its
                    // size is not bound by memory; the finally below writes the central directory.
                    try
                    {
                        if (asZip)
                        {
                            // File.Create overwrites, but zipPath already went through UniquePath.
                            zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
                        }
                        for (int idx = 0; idx < targets.Count; idx++)
                        {
                            // Checked before each item; the OperationCanceledException leaves
                            // Task.Run and lands in the outer catch that shows the cancelled
                            // summary.
                            ct.ThrowIfCancellationRequested();
                            MediaItem it = targets[idx];
                            IProgress<(int i, string label, ulong bytes)> p = progress;
                            // Reports idx, the number of items finished so far, before this item
                            // starts.
                            p.Report((idx, it.Name, bytesDone));
                            try
                            {
                                // continue still runs the finally below, so skipped items advance
                                // bytes and the counter.
                                if (skipLive && it.IsVideo && photoBases.Contains(it.FolderPath + "|" + it.BaseName)) { skipped++; continue; }
                                // A video keeps its own extension, since only photos are
                                // converted. For a photo, forced jpg or png wins; otherwise .heic
                                // becomes .jpg only when format is not "orig", which with the
                                // choices above never happens, so originals keep their extension.
                                string ext = it.IsVideo ? it.Extension : format == "jpg" ? ".jpg" : format == "png" ? ".png"
                                    : it.Extension == ".heic" && format != "orig" ? ".jpg" : it.Extension;
                                // In ZIP mode path is the entry name, unique in the archive, that
                                // TryExportItem writes.
                                string path = asZip ? UniqueEntryName(used, it.BaseName + ext) : null;
                                // Layout is Videos/Photos when byType is set, otherwise a yyyy-MM
                                // folder from the item date when byMonth is set, otherwise the
                                // root itself.
                                if (!asZip)
                                {
                                    string folder = Path.Combine(root, byType ? (it.IsVideo ? "Videos" : "Photos") : byMonth ? it.Date.ToString("yyyy-MM") : "");
                                    string fileName = it.BaseName + ext;
                                    // The used set holds bare file names, so uniqueness is tracked
                                    // across every folder of the run, not per folder.
                                    path = Path.Combine(folder, UniqueEntryName(used, fileName));
                                    // Called for every item; it does nothing once the folder
                                    // exists.
                                    Directory.CreateDirectory(folder);
                                }

                                // A file counts as already exported when it exists with exactly
                                // the item's size; contents are not compared.
                                if (incremental && File.Exists(path) && (ulong)new FileInfo(path).Length == it.Size) { already++; continue; }

                                // WaitOne(0) polls the token without blocking. A "Cancelled"
                                // string, whether from here or returned by TryExportItem, is
                                // turned into an OperationCanceledException.
                                string err = ct.WaitHandle.WaitOne(0)
                                    ? "Cancelled"
                                    : _svc.TryExportItem(it, format, path, ct, zip, progress, bytesDone, totalBytes);
                                // TryExportItem returns null on success and an error text
                                // otherwise.
                                if (err == null) done++;
                                else if (err == "Cancelled") throw new OperationCanceledException(ct);
                                else
                                {
                                    failed++;
                                    // A failed item's partial file is removed from disk; in ZIP
                                    // mode nothing is removed from the archive.
                                    if (!asZip && File.Exists(path)) try { File.Delete(path); } catch (Exception ex) { Trace.WriteLine($"export cleanup: {ex.Message}"); }
                                }
                                // An error while the device is gone ends the loop instead of
                                // failing every remaining item; demo mode has no device, so it is
                                // excluded.
                                if (err != null && !_svc.IsConnected && !_demoMode) { deviceLost = true; break; }
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { failed++; Trace.WriteLine($"export item: {ex.Message}"); if (!_svc.IsConnected) { deviceLost = true; break; } }
                            finally
                            {
                                // Runs for done, skipped, already-present, failed and cancelled
                                // items alike, so the bar reaches idx + 1 even when the loop
                                // breaks or throws.
                                bytesDone += it.Size;
                                p.Report((idx + 1, it.Name, bytesDone));
                            }
                        }
                    }
                    finally
                    {
                        // Disposing the archive writes its index and closes the file; this also
                        // runs on cancel, so a partial ZIP is still saved.
                        zip?.Dispose();                                // referme le ZIP (index écrit en fin de flux)
                    }
                }, ct);

                // On a device loss the summary still shows partial counts; the error toast is
                // added after it.
                ShowExportDone(false, done, skipped, failed, already, bytesDone, asZip ? zipPath : null);
                if (deviceLost) Toast(Loc.T("export.aborted"), ToastKind.Error);
            }
            catch (OperationCanceledException)
            {
                // The counters hold what finished before cancellation, and a partial ZIP is still
                // named because the inner finally closed it.
                ShowExportDone(true, done, skipped, failed, already, bytesDone, asZip ? zipPath : null);
            }
            finally
            {
                // Runs on success, cancel and any other exception, so the export flag and single
                // target are always reset.
                _exporting = false;
                _exportSingle = null;
                if (_svc.IsConnected) StartThumbnailLoader(true);
            }
        }

        private void ShowExportDone(bool cancelled, int done, int skipped, int failed, int already, ulong bytes, string zipFile = null)
        {
            // Skipped and already-present items do not make the result unclean; only cancellation
            // or failures do.
            bool clean = !cancelled && failed == 0;
            ExportDoneBadge.SetResourceReference(Border.BackgroundProperty, clean ? "SuccessBrush" : "WarningBrush");
            ExportDoneGlyph.Text = clean ? "\uE73E" : "\uE7BA";
            // Cancellation takes priority over failures when picking the title.
            ExportDoneTitle.Text = Loc.T(cancelled ? "export.cancelled" : failed > 0 ? "export.finished" : "export.complete");
            // History is recorded only when at least one file was written; the location is the ZIP
            // path when there is one, otherwise the folder.
            if (done > 0) App.Settings.RecordExport(done, bytes, zipFile ?? _exportFolder);
            var parts = new List<string> { Loc.T(done == 1 ? "export.doneFile" : "export.doneFiles", done.ToString("N0")) };
            if (already > 0) parts.Add(Loc.T("export.alreadyThere", already.ToString("N0")));
            if (skipped > 0) parts.Add(Loc.T("export.skipped", skipped.ToString("N0")));
            if (failed > 0) parts.Add(Loc.T("export.failedN", failed.ToString("N0")));
            // Parts are joined with " · ", e.g. 12 done and 3 failed gives two parts. The ZIP name
            // and folder follow on their own lines.
            ExportDoneText.Text = string.Join(" · ", parts) + (zipFile != null ? "\n" + Loc.T("export.zipFile", Path.GetFileName(zipFile)) : "") + "\n" + Loc.T("export.folder", _exportFolder);

            // rebond du badge (ElasticEase)
            var scale = new ScaleTransform(0.5, 0.5);
            // A fresh ScaleTransform each time restarts the bounce from half size.
            ExportDoneBadge.RenderTransform = scale;
            ExportDoneBadge.RenderTransformOrigin = new Point(0.5, 0.5);
            var grow = new DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(420))
            { EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 6 } };
            // One animation drives both axes so the badge scales evenly.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);

            ShowExportStep(ExportDonePanel);
            if (cancelled) Toast(Loc.T("toast.exportCancelled"), ToastKind.Info);
            else if (failed > 0) Toast(Loc.T("toast.exportPartial", done.ToString("N0"), failed.ToString("N0")), ToastKind.Warning);
            else Toast(Loc.T("toast.exportDone", done.ToString("N0")), ToastKind.Success);
        }

        /// <summary>Renvoie un nom d'entrée ZIP unique en cas de collision.</summary>
        private static string UniqueEntryName(HashSet<string> used, string name)
        {
            // HashSet.Add returns false when the name is taken, so a free name is reserved and
            // returned in one step.
            if (used.Add(name)) return name;
            // For a name with no extension, ext is empty and baseName is the whole name.
            string ext = Path.GetExtension(name), baseName = name[..^ext.Length];
            // For example, with "IMG.jpg" taken the loop tries "IMG (1).jpg", then "IMG (2).jpg",
            // and reserves the first free one.
            for (int n = 1; ; n++)
            {
                string candidate = $"{baseName} ({n}){ext}";
                if (used.Add(candidate)) return candidate;
            }
        }

        /// <summary>Renvoie un chemin de fichier qui n'existe pas encore : ajoute « (1) », « (2)… » si besoin.</summary>
        private static string UniquePath(string path)
        {
            // Unlike UniqueEntryName, this only checks the disk and reserves nothing, so two calls
            // can return the same path.
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path)!, baseName = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int n = 1; ; n++)
            {
                string candidate = Path.Combine(dir, $"{baseName} ({n}){ext}");
                if (!File.Exists(candidate)) return candidate;
            }
        }

        private void CancelExport_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once; the loop stops only at its next cancellation check.
            CancelExportBtn.IsEnabled = false;
            _exportCts?.Cancel();
        }

        private void CloseExport_Click(object sender, RoutedEventArgs e)
        {
            // Closing during an export cancels it; the overlay hides now while StartExport_Click
            // finishes in the background.
            if (_exporting) _exportCts?.Cancel();                // l'export s'annule puis ferme son overlay
            _exportSingle = null;
            ExportOverlay.Visibility = Visibility.Collapsed;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The quotes keep a path with spaces as one argument.
            if (Directory.Exists(_exportFolder))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _exportFolder + "\"") { UseShellExecute = true });
        }

        // ---- Paramètres
        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // The Checked handlers below return early while this is true, so filling the controls
            // does not apply or save anything.
            _settingsLoading = true;
            ThemeLightRadio.IsChecked = ThemeManager.IsLight;
            ThemeDarkRadio.IsChecked = !ThemeManager.IsLight;
            LangEnRadio.IsChecked = Loc.Lang == "en";
            LangFrRadio.IsChecked = Loc.Lang == "fr";
            LangArRadio.IsChecked = Loc.Lang == "ar";

            DefFolderText.Text = _exportFolder;
            DefOrgSingle.IsChecked = App.Settings.DefaultOrganize == "Single";
            DefOrgType.IsChecked = App.Settings.DefaultOrganize == "Type";
            DefOrgMonth.IsChecked = App.Settings.DefaultOrganize == "Month";
            // An unknown or missing saved value falls back to the by-type layout.
            if (DefOrgSingle.IsChecked != true && DefOrgType.IsChecked != true && DefOrgMonth.IsChecked != true) DefOrgType.IsChecked = true;
            DefHeicCheck.IsChecked = App.Settings.DefaultConvertHeic;
            DefSkipLiveCheck.IsChecked = App.Settings.DefaultSkipLive;
            _settingsLoading = false;

            BuildExportHistory();
            FadeIn(SettingsOverlay);
        }

        private void BuildExportHistory()
        {
            ExportHistoryPanel.Children.Clear();
            if (App.Settings.ExportHistory.Count == 0)
            {
                var empty = new TextBlock { Text = Loc.T("settings.noExports"), FontSize = 12 };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                ExportHistoryPanel.Children.Add(empty);
                return;
            }

            // Shows at most the first ten records, in the order the history stores them.
            foreach (var rec in App.Settings.ExportHistory.Take(10))
            {
                var date = new TextBlock
                {
                    Text = Loc.T("export.historyLine", rec.Time.ToString("d MMM yyyy · HH:mm", Loc.Culture), rec.Files.ToString("N0"), FmtSize(rec.Bytes)),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 3)
                };
                date.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

                var loc = new TextBlock
                {
                    Text = rec.Location,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 0, 0, 8),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                loc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

                ExportHistoryPanel.Children.Add(date);
                ExportHistoryPanel.Children.Add(loc);
            }
        }

        private void SettingsBackdrop_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the backdrop itself closes the overlay, and it goes through
            // SettingsClose_Click so settings are saved.
            if (ReferenceEquals(e.OriginalSource, SettingsOverlay)) SettingsClose_Click(this, new RoutedEventArgs());
        }

        private void SettingsClose_Click(object sender, RoutedEventArgs e)
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            // Saves on every close so any setting changed in the overlay persists.
            App.Settings.Save();
        }

        private void Appearance_Checked(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            // Both radios share this handler; any sender other than the light radio means dark.
            ApplyTheme(sender == ThemeLightRadio);
        }

        private void Language_Checked(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            // Each language radio carries its language code in Tag.
            string lang = (string)((RadioButton)sender).Tag;
            // Re-checking the current language does nothing.
            if (lang == Loc.Lang) return;

            // The window content dims to 0.35 and fades back in while the texts switch.
            if (Content is FrameworkElement root)
                root.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            Loc.Apply(lang);
            App.Settings.Language = lang;
            App.Settings.Save();
            // Languages written right to left flip the whole window layout.
            ApplyFlowDirection();

            // Cached sections hold text in the old language and would be reused otherwise.
            _listMemo.Clear();                                 // les sections doivent se reconstruire dans la nouvelle langue
            if (_all.Count > 0)
            {
                // The counts text is rebuilt so it is in the new language.
                int photos = _all.Count(i => !i.IsVideo), videos = _all.Count - photos;
                _countsText = Loc.T("status.counts", photos.ToString("N0"), videos.ToString("N0"));
                // The device line keeps the state it showed before: counts, disconnected, or
                // waiting when nothing is loaded.
                if (_svc.IsConnected || _demoMode) DeviceSubText.Text = _countsText;
                else if (_wasDisconnected) DeviceSubText.Text = Loc.T("status.disconnected");
                RebuildGallery();
            }
            else if (!_svc.IsConnected) DeviceSubText.Text = Loc.T("status.waiting");
            if (_demoMode) DeviceNameText.Text = Loc.T("demo.name");

            UpdateSelectionUI();
            // Runs at Loaded priority, after layout has measured the new texts.
            Dispatcher.BeginInvoke(new Action(UpdateSegIndicator), DispatcherPriority.Loaded);
        }

        private void ApplyFlowDirection() =>
            FlowDirection = Loc.IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            // Anything other than Single or Month is saved as Type.
            App.Settings.DefaultOrganize = DefOrgSingle.IsChecked == true ? "Single" : DefOrgMonth.IsChecked == true ? "Month" : "Type";
            App.Settings.DefaultConvertHeic = DefHeicCheck.IsChecked == true;
            App.Settings.DefaultSkipLive = DefSkipLiveCheck.IsChecked == true;
            App.Settings.Save();
            // Leaves the export dialog's controls alone while an export is running.
            if (!_exporting)
                ApplyExportDefaults();
        }

        // Also run at start-up, so the export dialog opens on the saved defaults.
        private void ApplyExportDefaults()
        {
            StructSingle.IsChecked = App.Settings.DefaultOrganize == "Single";
            StructType.IsChecked = App.Settings.DefaultOrganize == "Type";
            StructMonth.IsChecked = App.Settings.DefaultOrganize == "Month";
            // The HEIC default forces JPEG for every photo, not only HEIC files; when it is off,
            // Original is chosen. PNG is never set from the defaults.
            if (App.Settings.DefaultConvertHeic) FmtJpeg.IsChecked = true; else FmtOriginal.IsChecked = true;
            SkipLiveCheck.IsChecked = App.Settings.DefaultSkipLive;
        }

        private void ChooseDefaultFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Choose the default export folder" };
            if (Directory.Exists(_exportFolder)) dlg.InitialDirectory = _exportFolder;
            if (dlg.ShowDialog(this) == true)
            {
                _exportFolder = dlg.FolderName;
                // Unlike ChooseFolder_Click, this choice is saved and reused on later starts.
                App.Settings.DefaultExportFolder = _exportFolder;
                App.Settings.Save();
                DefFolderText.Text = _exportFolder;
            }
        }

        // ---- Clavier : Échap ferme l'overlay au premier plan · Échap efface la recherche / désélectionne
        //      · Ctrl+A tout sélectionner · Ctrl+E exporter · Ctrl+F focus recherche · flèches dans la lightbox
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Overlays are checked from front to back. A visible overlay gets only its own keys
            // and returns, so gallery shortcuts never run behind it.
            if (PreviewOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { ClosePreview_Click(this, new RoutedEventArgs()); e.Handled = true; }
                else if (e.Key == Key.Left) { MovePreview(-1); e.Handled = true; }
                else if (e.Key == Key.Right) { MovePreview(1); e.Handled = true; }
                return;
            }
            if (ExportOverlay.Visibility == Visibility.Visible)
            {
                // Escape cannot close the export overlay mid-export; Cancel must be used.
                if (e.Key == Key.Escape && !_exporting) { CloseExport_Click(this, new RoutedEventArgs()); e.Handled = true; }
                return;
            }
            if (SettingsOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { SettingsClose_Click(this, new RoutedEventArgs()); e.Handled = true; }
                return;
            }
            if (AlbumOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { AlbumOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
                return;
            }
            if (DeviceOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { DeviceOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
                return;
            }
            // The gallery shortcuts below apply only while the gallery list is visible.
            if (GalleryList.Visibility != Visibility.Visible) return;

            bool typing = Keyboard.FocusedElement is TextBox;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (e.Key == Key.Escape)
            {
                // second Escape clears the selection; a search is always dismissed first
                if (typing || _search.Length > 0) ClearSearch(); else ClearSel_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (ctrl && !(typing && e.Key == Key.A))
            {
                switch (e.Key)
                {
                    case Key.A: SelectAll_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.E: Export_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.F: SearchBox.Focus(); e.Handled = true; break;
                }
            }
        }
    }
}
