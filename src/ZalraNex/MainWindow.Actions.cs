/*
 * Handles the window's user actions: collecting video files into the list, previewing one frame of
 * the selected video, choosing the output folder, and running the batch conversion. Files from the
 * picker or from drag-and-drop all go through AddPaths, which keeps only known video extensions
 * and skips paths already in the list. A counter token makes sure only the latest preview request
 * updates the image. ConvertAllAsync converts queued items one at a time through Engine. While it
 * runs, a non-null conversionCancel marks the window as busy, and the handlers that edit the list
 * check it first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace ZalraNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lowercase extensions, compared with the lowercased extension in AddPaths; the picker also
    /// turns each one into a "*.ext" filter pattern.
    /// </summary>
    private static readonly string[] VideoExt =
    [
        ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".flv", ".webm", ".m4v",
        ".mpg", ".mpeg", ".ts", ".3gp", ".mts", ".m2ts", ".vob"
    ];

    /// <summary>
    /// When FFmpeg has not been found, the preview is left untouched. Otherwise it uses the first
    /// selected item, or the first item in the list when nothing is selected.
    /// </summary>
    private async Task UpdatePreviewFrameAsync()
    {
        if (Engine.FFmpegPath == null)
        {
            return;
        }

        var it = VideoList.SelectedItems?.Cast<VideoItem>().FirstOrDefault() ?? _items.FirstOrDefault();
        // The counter is bumped before the null check, so even clearing the preview cancels
        // pending requests. After the awaits, a result is shown only if no newer call has started,
        // so a slow probe for an earlier selection cannot overwrite the current preview.
        var token = ++_previewToken;
        if (it == null)
        {
            PreviewFrame.Source = null;
            PreviewHint.IsVisible = true;
            return;
        }

        try
        {
            // The probe result is cached on the item, so later previews and the conversion reuse
            // it.
            it.Info ??= await Engine.ProbeAsync(it.Path);
            var frame = await Engine.GrabFrameAsync(it.Path, it.Info.Duration);
            if (token != _previewToken)
            {
                return;
            }

            PreviewFrame.Source = frame == null ? null : new Bitmap(new MemoryStream(frame));
            PreviewHint.IsVisible = frame == null;
            UpdateWatermark();
        }
        catch
        {
            // Errors reset the preview only when this is still the latest request.
            if (token == _previewToken)
            {
                PreviewFrame.Source = null;
                PreviewHint.IsVisible = true;
            }
        }
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // Case-insensitive set of paths already listed, so a file added twice, in any casing or
        // twice within one drop, appears only once.
        var known = _items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var countBefore = _items.Count;
        foreach (var path in paths)
        {
            IEnumerable<string> files;
            if (Directory.Exists(path))
            {
                // Folders are scanned recursively and unreadable subfolders are skipped;
                // AttributesToSkip = 0 also includes hidden and system files, which the default
                // options would exclude.
                files = Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
            }
            else if (File.Exists(path))
            {
                files = [path];
            }
            else
            {
                // A path that is neither an existing folder nor an existing file adds nothing.
                files = [];
            }

            foreach (var file in files)
            {
                // The extension is checked first, so non-video files never enter the known set.
                // For example, "Clip.MP4" lowercases to ".mp4" and is accepted.
                if (VideoExt.Contains(Path.GetExtension(file).ToLowerInvariant()) && known.Add(file))
                {
                    _items.Add(new VideoItem { Path = file });
                }
            }
        }

        // Selecting the first item only when the list started empty triggers a preview through the
        // selection-changed handler.
        if (countBefore == 0 && _items.Count > 0)
        {
            VideoList.SelectedIndex = 0;
        }
    }

    private async Task PickVideosAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Adicionar vídeos",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Vídeos") { Patterns = VideoExt.Select(e => "*" + e).ToList() },
                FilePickerFileTypes.All
            ]
        });
        // Picked entries with no local path give null and are dropped by OfType<string>.
        AddPaths(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private async Task PickOutputAsync()
    {
        var start = await StorageProvider.TryGetFolderFromPathAsync(settings.OutputFolder);
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Salvar vídeos convertidos em",
            SuggestedStartLocation = start
        });
        var folder = folders.FirstOrDefault()?.TryGetLocalPath();
        // If the dialog was cancelled or gave no local path, the saved folder stays unchanged.
        if (folder == null)
        {
            return;
        }

        settings.OutputFolder = folder;
        OutputText.Text = folder;
        settings.Save();
    }

    private void OnRemoveItem(object sender, RoutedEventArgs e)
    {
        // Removal is ignored while a conversion is running.
        if (conversionCancel == null && sender is Control { Tag: VideoItem item })
        {
            _items.Remove(item);
        }
    }

    private void OnItemDoubleTapped()
    {
        var item = VideoList.SelectedItems?.Cast<VideoItem>().FirstOrDefault();
        if (item == null)
        {
            return;
        }

        // If the converted file exists, the file manager opens with it selected; otherwise a
        // failed item shows the last line of its error.
        if (item.Output != null && File.Exists(item.Output))
        {
            OpenInExplorer(item.Output, true);
            return;
        }

        if (item.Error != null)
        {
            StatusText.Text = "Erro em " + item.Name + ": " + LastLine(item.Error);
        }
    }

    private static void OpenInExplorer(string path, bool select)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows, "/select," highlights the file inside its folder; a plain quoted
                // path opens the folder itself.
                Process.Start("explorer.exe", select ? "/select,\"" + path + "\"" : "\"" + path + "\"");
            }
            else
            {
                // Elsewhere, the shell opens the containing directory when selecting, or the path
                // itself. Any failure to launch is swallowed.
                Process.Start(new ProcessStartInfo(select ? Path.GetDirectoryName(path) : path) { UseShellExecute = true });
            }
        }
        catch
        {
        }
    }

    private static string LastLine(string s)
    {
        // Returns the trimmed last non-empty line, so "a\nInvalid data\n" gives "Invalid data". If
        // there are no non-empty lines, it returns the whole string.
        return s.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? s;
    }

    private void SetBusy(bool busy)
    {
        ConvertButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        // Convert and Cancel are switched opposite to the input controls, so only Cancel works
        // during a run.
        foreach (var control in new Control[]
                 {
                     AddButton, ClearButton, BitrateGrid, ResGrid, ResSuggestButton, WmSwitch, WmPanel,
                     OutputPickButton, CornerTL, CornerTR, CornerBL, CornerBR
                 })
        {
            control.IsEnabled = !busy;
        }

        if (!busy)
        {
            UpdateWatermark();
        }
    }

    private async Task ConvertAllAsync()
    {
        // _encoder stays null until GPU detection finishes.
        if (_encoder == null)
        {
            StatusText.Text = "Aguarde a detecção da GPU...";
            return;
        }

        if (_items.Count == 0)
        {
            StatusText.Text = "Adicione vídeos à lista primeiro.";
            return;
        }

        var watermark = WmSwitch.IsChecked.GetValueOrDefault();
        // With the watermark on, the saved image path must exist on disk.
        if (watermark && (settings.WatermarkPath == null || !File.Exists(settings.WatermarkPath)))
        {
            StatusText.Text = "Escolha a imagem PNG da marca d'água ou desligue a marca d'água.";
            return;
        }

        // Only unfinished items are queued. If every item is already done, all of them are reset
        // and the whole list is converted again.
        var queue = _items.Where(i => !i.Done).ToList();
        if (queue.Count == 0)
        {
            foreach (var item in _items)
            {
                item.Done = false;
                item.Status = "Aguardando";
                item.Progress = 0;
            }

            queue = _items.ToList();
        }

        // Options are read once, so every item in the batch uses the same values.
        var opts = new ConvertOptions
        {
            MaxKbps = settings.MaxKbps,
            Height = settings.Resolution,
            WatermarkPath = watermark ? settings.WatermarkPath : null,
            WatermarkPercent = (int)WmSize.Value,
            Corner = settings.Corner,
            OutputFolder = settings.OutputFolder
        };
        settings.Save();
        // From here until the end of the loop, conversionCancel is non-null. This blocks remove,
        // drop, clear and the Delete key.
        conversionCancel = new CancellationTokenSource();
        SetBusy(true);
        foreach (var item in queue)
        {
            item.Status = "Na fila";
            item.Progress = 0;
            item.Failed = false;
            item.Error = null;
        }

        var ok = 0;
        var failed = 0;
        var sw = Stopwatch.StartNew();
        for (var n = 0; n < queue.Count; n++)
        {
            var it = queue[n];
            // After a cancel, the remaining items are not converted; the loop keeps going only to
            // set them back to "Aguardando".
            if (conversionCancel.IsCancellationRequested)
            {
                it.Status = "Aguardando";
                continue;
            }

            StatusText.Text = $"Convertendo {n + 1} de {queue.Count}: {it.Name}";
            string? output = null;
            try
            {
                it.Status = "Analisando...";
                it.Info ??= await Engine.ProbeAsync(it.Path);
                // The output path is computed before conversion, so both catch blocks can delete a
                // partial file.
                output = Engine.OutputPathFor(it.Path, opts.OutputFolder, opts.MaxKbps, opts.Height);
                var idx = n;
                var progress = new Progress<double>(p =>
                {
                    it.Progress = p;
                    it.Status = $"{p:P0}";
                    // Overall progress is (index + fraction) / count. For example, the third of
                    // four items at 50% gives (2 + 0.5) / 4 = 0.625.
                    TotalProgress.Value = (idx + p) / queue.Count;
                });
                var status = new Progress<string>(s => it.Status = s);
                // Returns the measured average and peak bitrate and the encoder actually used,
                // which is shown in the tooltip.
                var (average, peak, usedEncoder) = await Engine.ConvertVerifiedAsync(
                    it.Path, output, it.Info, opts, _encoder, progress, status, conversionCancel.Token);
                it.Output = output;
                it.Progress = 1;
                it.Done = true;
                it.Status = $"Concluído · média {average:0} / pico {peak:0} kbps";
                // The tooltip goes on the item's row if it has one; otherwise it goes on the list.
                Control tipTarget = VideoList.ContainerFromItem(it) ?? VideoList;
                ToolTip.SetTip(tipTarget, output + "\nCodificado por: " + usedEncoder.Label);
                ok++;
            }
            catch (OperationCanceledException)
            {
                it.Status = "Cancelado";
                it.Progress = 0;
                // output is null if the failure happened before a path was chosen, so there is
                // nothing to delete.
                if (output != null)
                {
                    TryDelete(output);
                }
            }
            catch (Exception ex)
            {
                if (output != null)
                {
                    TryDelete(output);
                }

                it.Error = ex.Message;
                it.Failed = true;
                it.Progress = 0;
                // The status tells the user to double-click; OnItemDoubleTapped then shows the
                // last line of the error.
                it.Status = "Erro (clique 2x)";
                failed++;
            }
        }

        // Read before the source is disposed and cleared.
        var cancelled = conversionCancel.IsCancellationRequested;
        conversionCancel.Dispose();
        conversionCancel = null;
        SetBusy(false);
        // A finished run fills the bar; a cancelled run resets it to zero.
        TotalProgress.Value = cancelled ? 0 : 1;
        StatusText.Text = cancelled
            ? "Conversão cancelada."
            : $"Pronto: {ok} convertido(s){(failed > 0 ? $", {failed} com erro" : "")} em {sw.Elapsed:mm\\:ss}.";
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The empty hint and the count chip follow the item count on every change to the
        // collection.
        EmptyHint.IsVisible = _items.Count == 0;
        CountChip.IsVisible = _items.Count > 0;
        CountText.Text = _items.Count.ToString();
    }

    private void OnThemeButtonClick(object? sender, RoutedEventArgs e)
    {
        settings.DarkTheme = !settings.DarkTheme;
        ApplyTheme();
        settings.Save();
    }

    private void OnSuggestResolutionClick(object? sender, RoutedEventArgs e)
    {
        // The resolution is derived from the maximum bitrate, then the control is refreshed.
        settings.Resolution = Engine.SuggestedHeight(settings.MaxKbps);
        UpdateResolution();
        settings.Save();
    }

    private void OnWatermarkToggled(object? sender, RoutedEventArgs e)
    {
        settings.Watermark = WmSwitch.IsChecked.GetValueOrDefault();
        UpdateWatermark();
    }

    private void OnWatermarkSizeChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // This handler receives every property change of the slider; only Value changes are acted
        // on.
        if (e.Property == RangeBase.ValueProperty)
        {
            settings.WatermarkPercent = (int)WmSize.Value;
            UpdateWatermark();
        }
    }

    private async void OnPickWatermarkClick(object? sender, RoutedEventArgs e)
    {
        await PickWatermarkAsync();
    }

    private async void OnPickOutputClick(object? sender, RoutedEventArgs e)
    {
        await PickOutputAsync();
    }

    private void OnOpenOutputClick(object? sender, RoutedEventArgs e)
    {
        // The folder is created first, so the file manager always has something to open.
        Directory.CreateDirectory(settings.OutputFolder);
        OpenInExplorer(settings.OutputFolder, false);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // The drop is accepted as a copy only for file data and only when no conversion is
        // running.
        e.DragEffects = e.Data.Contains(DataFormats.Files) && conversionCancel == null
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (conversionCancel != null)
        {
            return;
        }

        // GetFiles can return null, which becomes an empty sequence.
        AddPaths(e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>() ?? Array.Empty<string>());
    }

    private async void OnAddClick(object? sender, RoutedEventArgs e)
    {
        await PickVideosAsync();
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        if (conversionCancel == null)
        {
            _items.Clear();
            TotalProgress.Value = 0;
        }
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Fire-and-forget; UpdatePreviewFrameAsync catches its own errors.
        _ = UpdatePreviewFrameAsync();
    }

    private void OnItemTapped(object? sender, TappedEventArgs e)
    {
        // A single tap uses the same logic as a double tap.
        OnItemDoubleTapped();
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && conversionCancel == null)
        {
            // The selection is copied first, because removing items changes SelectedItems while it
            // is being enumerated.
            foreach (var item in VideoList.SelectedItems.Cast<VideoItem>().ToList())
            {
                _items.Remove(item);
            }
        }
    }

    private async void OnConvertClick(object? sender, RoutedEventArgs e)
    {
        await ConvertAllAsync();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Signals the token passed to Engine. ConvertAllAsync also checks it before each item.
        conversionCancel?.Cancel();
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // A running conversion is told to stop and the settings are saved before the window
        // closes.
        conversionCancel?.Cancel();
        settings.Save();
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // The window is fitted to the screen before engine setup starts.
        FitToScreen();
        await InitEngineAsync();
    }
}
