/*
 * Avalonia window code-behind that binds the bitrate, resolution, watermark, output-folder,
 * video-list and convert controls to one shared Settings object. The constructor loads the
 * settings, attaches every handler and adds any command-line paths to the list, while _loading
 * keeps UpdateWatermark from saving during setup. Bitrate, resolution and watermark changes write
 * into settings, refresh the toggle states and the scaled preview, and save. A non-null
 * conversionCancel marks a running conversion and blocks drops, clearing and deletion. After the
 * window opens it is fitted to the screen and the encoder is detected asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

namespace ZalraNex;

public partial class MainWindow : Window
{
    readonly Settings settings;
    readonly ObservableCollection<VideoItem> _items = new();
    /// <summary>
    /// Stays null until InitEngineAsync assigns it, and is never assigned if the engine cannot be
    /// located; the convert button is disabled in that case.
    /// </summary>
    Encoder _encoder = null!;
    /// <summary>
    /// Non-null only while a conversion runs; the cancel button and window closing both cancel
    /// through it.
    /// </summary>
    CancellationTokenSource? conversionCancel;
    /// <summary>
    /// True during construction so that initial control updates do not save settings repeatedly.
    /// </summary>
    bool _loading;
    int _previewToken;

    public MainWindow() : this(Array.Empty<string>()) { }

    public MainWindow(string[] args)
    {
        settings = Settings.Load();
        _loading = true;
        InitializeComponent();

        VideoList.ItemsSource = _items;
        // Keeps the empty hint, count chip and count text in step with every add, remove or clear.
        _items.CollectionChanged += (_, _) =>
        {
            EmptyHint.IsVisible = _items.Count == 0;
            CountChip.IsVisible = _items.Count > 0;
            CountText.Text = _items.Count.ToString();
        };

        ApplyTheme();
        ThemeButton.Click += (_, _) =>
        {
            settings.DarkTheme = !settings.DarkTheme;
            ApplyTheme();
            settings.Save();
        };

        // conversão
        foreach (var b in BitrateGrid.Children.Cast<ToggleButton>())
            b.Click += (_, _) => { settings.MaxKbps = int.Parse((string)b.Tag!); UpdateBitrate(); UpdateResolution(); settings.Save(); };
        // The first call also replaces a stored bitrate that matches no button with 2500.
        UpdateBitrate();

        foreach (var b in ResGrid.Children.Cast<ToggleButton>())
            b.Click += (_, _) => { settings.Resolution = int.Parse((string)b.Tag!); UpdateResolution(); settings.Save(); };
        // Adopts the height suggested for the current bitrate; UpdateResolution still limits it to
        // 720 or 1080.
        ResSuggestButton.Click += (_, _) => { settings.Resolution = Engine.SuggestedHeight(settings.MaxKbps); UpdateResolution(); settings.Save(); };

        // marca d'água
        WmSwitch.IsChecked = settings.Watermark;
        // Limited to the 5 to 40 percent range, so a stored 60 is shown as 40.
        WmSize.Value = Math.Clamp(settings.WatermarkPercent, 5, 40);
        LoadWatermarkImage(settings.WatermarkPath);
        // Handlers are attached after the initial values are set, so setting those values does not
        // fire them.
        WmSwitch.IsCheckedChanged += (_, _) => { settings.Watermark = WmSwitch.IsChecked == true; UpdateWatermark(); };
        WmSize.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) { settings.WatermarkPercent = (int)WmSize.Value; UpdateWatermark(); } };
        WmPickButton.Click += async (_, _) => await PickWatermarkAsync();
        foreach (var (btn, corner) in new[] { (CornerTL, Corner.TopLeft), (CornerTR, Corner.TopRight), (CornerBL, Corner.BottomLeft), (CornerBR, Corner.BottomRight) })
            btn.Click += (_, _) => { settings.Corner = corner; UpdateWatermark(); };
        // UpdateResolution also calls UpdateWatermark, so this one call syncs the canvas size,
        // corner buttons and watermark panel with the loaded settings.
        UpdateResolution();

        // pasta de saída
        OutputText.Text = settings.OutputFolder;
        OutputPickButton.Click += async (_, _) => await PickOutputAsync();
        // The folder is created first so that opening it does not fail when it does not exist yet.
        OutputOpenButton.Click += (_, _) => { Directory.CreateDirectory(settings.OutputFolder); OpenInExplorer(settings.OutputFolder, false); };

        // arrastar e soltar
        DropZone.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.Data.Contains(DataFormats.Files) && conversionCancel is null ? DragDropEffects.Copy : DragDropEffects.None);
        DropZone.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (conversionCancel is not null) return;
            // TryGetLocalPath gives null for non-local items and OfType<string> drops those nulls,
            // so only local paths are added.
            AddPaths(e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>() ?? Array.Empty<string>());
        });
        AddButton.Click += async (_, _) => await PickVideosAsync();
        // Only allowed while idle; it also resets the overall progress bar.
        ClearButton.Click += (_, _) => { if (conversionCancel is null) { _items.Clear(); TotalProgress.Value = 0; } };

        VideoList.SelectionChanged += (_, _) => UpdatePreviewFrameAsync();
        VideoList.DoubleTapped += (_, _) => OnItemDoubleTapped();
        VideoList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete && conversionCancel is null)
                foreach (var it in VideoList.SelectedItems.Cast<VideoItem>().ToList())
                    _items.Remove(it);
        };

        // converter
        ConvertButton.Click += async (_, _) => await ConvertAllAsync();
        CancelButton.Click += (_, _) => conversionCancel?.Cancel();

        Closing += (_, e) =>
        {
            if (conversionCancel is not null) conversionCancel.Cancel();
            // Settings are saved on close even if a conversion was cancelled at the same moment.
            settings.Save();
        };

        AddPaths(args);
        _loading = false;
        // Fitting and engine detection run after the window has opened, not inside the
        // constructor.
        Opened += async (_, _) => { FitToScreen(); await InitEngineAsync(); };
    }

    // cabe na tela (em janela sem maximizar) e, na dúvida, abre já maximizada
    void FitToScreen()
    {
        // Falls back to the primary screen; with no screen at all the size is left as is.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        var wa = screen.WorkingArea;
        double scale = screen.Scaling;
        // The working area is in device pixels, so dividing by scaling gives window units. For
        // example, 1920×1040 at 1.5 gives 1228.8 × 651.7 available after the 96% and 94% margins.
        double w = wa.Width / scale * 0.96, h = wa.Height / scale * 0.94;

        if (Width <= w && Height <= h) return;
        // When even the reduced area is smaller than the minimum size, the window is maximized
        // instead.
        if (w < MinWidth || h < MinHeight) { WindowState = WindowState.Maximized; return; }

        Width = Math.Min(Width, w);
        Height = Math.Min(Height, h);
        // Position is in device pixels, so Width is scaled back before centring: (1920 − 1228.8 ×
        // 1.5) / 2 = 38 pixels from the left.
        Position = new PixelPoint(wa.X + (int)((wa.Width - Width * scale) / 2), wa.Y + (int)((wa.Height - Height * scale) / 2));
    }

    async Task InitEngineAsync()
    {
        // Without the engine the encoder chip turns red, converting is disabled and detection is
        // skipped.
        if (Engine.Locate() is null)
        {
            EncoderText.Text = "FFmpeg não encontrado";
            EncoderDot.Fill = Brushes.IndianRed;
            ConvertButton.IsEnabled = false;
            StatusText.Text = "FFmpeg não encontrado. Reinstale o NordaVik Conversor.";
            return;
        }
        _encoder = await Engine.DetectEncoderAsync();
        EncoderText.Text = _encoder.Label;
        EncoderDot.Fill = _encoder.IsGpu ? Brushes.LimeGreen : Brushes.Orange;
        ToolTip.SetTip(EncoderChip, _encoder.IsGpu
            ? "A conversão usa a placa de vídeo (mais rápida)."
            : "Nenhuma GPU compatível encontrada: a conversão usa o processador.");

        // The preview frame is refreshed once the encoder is known.
        UpdatePreviewFrameAsync();
    }

    void ApplyTheme()
    {
        Application.Current!.RequestedThemeVariant = settings.DarkTheme ? ThemeVariant.Dark : ThemeVariant.Light;
        // The icon shows the other theme: a sun while dark, a moon while light.
        ThemeIcon.Data = (Geometry)Application.Current!.FindResource(settings.DarkTheme ? "IconSun" : "IconMoon")!;
    }

    void UpdateBitrate()
    {
        foreach (var b in BitrateGrid.Children.Cast<ToggleButton>())
            b.IsChecked = (string)b.Tag! == settings.MaxKbps.ToString();

        // If no button's Tag equals the stored bitrate, it falls back to 2500 and runs again to
        // mark that button.
        if (BitrateGrid.Children.Cast<ToggleButton>().All(b => b.IsChecked != true))
        {
            settings.MaxKbps = 2500;
            UpdateBitrate();
            return;
        }

        BitrateInfo.Text = $"Máx. {settings.MaxKbps} no total · vídeo {Engine.VideoKbps(settings.MaxKbps)} + áudio {Engine.AudioKbps}";
        ToolTip.SetTip(BitrateInfo, $"O arquivo convertido nunca passa de {settings.MaxKbps} kbps, nem em um único segundo.");
    }

    void UpdateResolution()
    {
        // Only 720 and 1080 are accepted; any other value becomes 720.
        if (settings.Resolution != 720 && settings.Resolution != 1080) settings.Resolution = 720;

        foreach (var b in ResGrid.Children.Cast<ToggleButton>())
            b.IsChecked = (string)b.Tag! == settings.Resolution.ToString();

        int suggested = Engine.SuggestedHeight(settings.MaxKbps);
        // The suggestion is shown only when it differs from the chosen resolution.
        ResSuggest.IsVisible = suggested != settings.Resolution;
        ResSuggestText.Text = suggested == 720
            ? $"Com {settings.MaxKbps} kbps a imagem fica mais nítida em 720p."
            : $"Com {settings.MaxKbps} kbps dá para aproveitar o 1080p.";
        ResSuggestButton.Content = $"Usar {suggested}p";

        // The canvas takes the output frame size so that watermark width and margin scale against
        // the real video.
        var (w, h) = Engine.OutputSize(settings.Resolution);
        PreviewCanvas.Width = w;
        PreviewCanvas.Height = h;
        UpdateWatermark();
    }

    void LoadWatermarkImage(string? path)
    {
        // The old image is cleared first so that a failed load leaves no stale preview.
        PreviewWm.Source = null;
        if (path is null || !File.Exists(path))
        {
            settings.WatermarkPath = null;
            WmFileText.Text = "Nenhuma imagem";
            return;
        }
        // A Bitmap that cannot be decoded throws; the catch clears the stored path and reports an
        // invalid image.
        try
        {
            PreviewWm.Source = new Bitmap(path);
            settings.WatermarkPath = path;
            WmFileText.Text = Path.GetFileName(path);
        }
        catch
        {
            settings.WatermarkPath = null;
            WmFileText.Text = "Imagem inválida";
        }
    }

    async Task PickWatermarkAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Marca d'água (PNG com fundo transparente)",
            FileTypeFilter = new[] { new FilePickerFileType("Imagem PNG") { Patterns = new[] { "*.png" } } },
        });
        // A cancelled picker or a file with no local path leaves everything unchanged.
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
        LoadWatermarkImage(path);
        // Choosing an image also switches the watermark on.
        WmSwitch.IsChecked = true;
        UpdateWatermark();
    }

    // mantém o destaque dos cantos e o tamanho do logo coerentes com o vídeo final
    void UpdateWatermark()
    {
        // Visibility follows the switch control itself rather than settings.Watermark.
        bool on = WmSwitch.IsChecked == true;
        WmPanel.IsVisible = on;
        WmSizeText.Text = $"{(int)WmSize.Value}%";

        foreach (var (btn, corner) in new[] { (CornerTL, Corner.TopLeft), (CornerTR, Corner.TopRight), (CornerBL, Corner.BottomLeft), (CornerBR, Corner.BottomRight) })
        {
            btn.IsChecked = corner == settings.Corner;
            btn.IsVisible = on;
        }
        PreviewWm.IsVisible = on && PreviewWm.Source is not null;

        // Width is a percentage of the canvas width and the margin is 3% of its height: on a
        // 1280×720 canvas at 15% that is 192 wide with a margin of 22.
        double wmW = Math.Round(PreviewCanvas.Width * WmSize.Value / 100d);
        double margin = Math.Round(PreviewCanvas.Height * 0.03);
        PreviewWm.Width = wmW;
        PreviewWm.HorizontalAlignment = settings.Corner is Corner.TopLeft or Corner.BottomLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        PreviewWm.VerticalAlignment = settings.Corner is Corner.TopLeft or Corner.TopRight ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        PreviewWm.Margin = new Thickness(margin);

        // Saving is skipped during construction, while _loading is true.
        if (!_loading) settings.Save();
    }
}
