/*
 * Drives the real MainWindow headlessly through named controls and checks the observable results.
 * It covers adding videos by arguments and drops, removing rows, the theme, bitrate and resolution
 * choices, watermark placement, the preview frame, conversion, cancellation and persistence. Each
 * test builds a Sandbox first, so the window reads that sandbox's config and writes outputs to its
 * Out folder. Tests that convert first await EncoderFound, because the convert button depends on
 * encoder detection finishing. The last test touches only App resources.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Xunit;

namespace ZalraNex.Tests;

public class WindowTests
{
    /// <summary>
    /// Takes a snapshot of the list items, so later changes need a new call.
    /// </summary>
    static List<VideoItem> Rows(MainWindow w) => w.Get<ListBox>("VideoList").Items.Cast<VideoItem>().ToList();

    /// <summary>
    /// Finds a toggle by its Tag text. Single throws if the tag is missing or appears twice.
    /// </summary>
    static ToggleButton Option(MainWindow w, string grid, string tag) =>
        w.Get<UniformGrid>(grid).Children.Cast<ToggleButton>().Single(b => (string)b.Tag! == tag);

    [AvaloniaFact]
    public void Start_lists_each_video_of_the_paths_once()
    {
        var box = new Sandbox();
        var a = box.Clip("pasta/a.mp4");
        box.Clip("pasta/sub/b.mkv");
        box.Write("pasta/notas.txt", "não é vídeo");

        // A folder plus the same file twice: the folder is searched into subfolders, the .txt is
        // skipped, and the duplicate appears once.
        var w = box.Open(Path.Combine(box.Root, "pasta"), a, a);

        Assert.Equal(["a.mp4", "b.mkv"], Rows(w).Select(r => r.Name).Order());
        Assert.Equal(0, w.Get<ListBox>("VideoList").SelectedIndex);
        Assert.Equal("2", w.Text("CountText"));
        Assert.True(w.Get<Border>("CountChip").IsVisible);
        Assert.False(w.Get<Panel>("EmptyHint").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Header_shows_the_encoder_or_that_FFmpeg_is_missing()
    {
        var box = new Sandbox();
        var w = box.Open();
        await w.EncoderFound();
        Assert.Equal("CPU (x264)", w.Text("EncoderText"));
        Assert.True(w.Get<Button>("ConvertButton").IsEnabled);
        w.Close();

        // A PATH holding only the empty sandbox root means no ffmpeg can be found.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", box.Root);
        try
        {
            w = box.Open();
            await w.EncoderFound();
            Assert.Equal("FFmpeg não encontrado", w.Text("EncoderText"));
            Assert.False(w.Get<Button>("ConvertButton").IsEnabled);
            w.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Restores PATH and locates again so later tests find FFmpeg.
            Engine.Locate();
        }
    }

    [AvaloniaFact]
    public async Task Dropped_files_are_added_except_while_converting()
    {
        var box = new Sandbox();
        var w = box.Open();
        var zone = w.Get<Panel>("DropZone");
        // Builds a drop with one storage item, a folder or a file depending on what exists on
        // disk, and raises Drop on the zone.
        void Drop(string path)
        {
            var data = new DataObject();
            data.Set(DataFormats.Files, new[] { Directory.Exists(path)
                ? w.StorageProvider.TryGetFolderFromPathAsync(new Uri(path)).Result!
                : (Avalonia.Platform.Storage.IStorageItem)w.StorageProvider.TryGetFileFromPathAsync(new Uri(path)).Result! });
            zone.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, zone, default, KeyModifiers.None));
        }

        Drop(box.Clip("a.mp4"));
        Assert.Equal(["a.mp4"], Rows(w).Select(r => r.Name));

        await w.EncoderFound();
        w.Get<Button>("ConvertButton").Press();
        // This drop arrives while converting, so the list must still hold one row after
        // cancelling.
        Drop(box.Clip("b.mp4"));
        w.Get<Button>("CancelButton").Press();
        await Ui.Until(() => w.Get<Button>("ConvertButton").IsEnabled);
        Assert.Single(Rows(w));

        // uma pasta com uma subpasta que o usuário não pode ler: os vídeos do resto entram
        var folder = Path.GetDirectoryName(box.Clip("pasta/b.mp4"))!;
        box.Clip("pasta/fechada/c.mp4");
        // The subfolder gets no permissions at all, while root and the folder get mode 755 so that
        // others can still enter them.
        File.SetUnixFileMode(Path.Combine(folder, "fechada"), UnixFileMode.None);
        foreach (var dir in new[] { box.Root, folder })
            File.SetUnixFileMode(dir, (UnixFileMode)0b111_101_101);
        // As root every folder is readable, so the drop runs as nobody. b is then added, c in the
        // locked folder is skipped, and a stays.
        Ui.AsOrdinaryUser(() => Drop(folder));
        Assert.Equal(["a.mp4", "b.mp4"], Rows(w).Select(r => r.Name));
        w.Close();
    }

    [AvaloniaFact]
    public void Rows_are_removed_by_button_Delete_key_and_Limpar()
    {
        var box = new Sandbox();
        var w = box.Open(box.Clip("a.mp4"), box.Clip("b.mp4"), box.Clip("c.mp4"));
        var list = w.Get<ListBox>("VideoList");

        // Each row has one button, the remove button, so pressing it in row 0 removes a.
        list.ContainerFromIndex(0)!.GetLogicalDescendants().OfType<Button>().Single().Press();
        Assert.Equal(["b.mp4", "c.mp4"], Rows(w).Select(r => r.Name));

        list.SelectedIndex = 1;
        // With index 1 selected, Delete removes c and leaves b.
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Delete });
        Assert.Equal(["b.mp4"], Rows(w).Select(r => r.Name));
        Assert.Equal("1", w.Text("CountText"));

        w.Get<Button>("ClearButton").Press();
        Assert.Empty(Rows(w));
        Assert.True(w.Get<Panel>("EmptyHint").IsVisible);
        Assert.False(w.Get<Border>("CountChip").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void Theme_button_switches_and_saves_the_theme()
    {
        var box = new Sandbox();
        var w = box.Open();
        // Dark is what a fresh config gives.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

        w.Get<Button>("ThemeButton").Press();
        Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
        Assert.False(box.Saved("DarkTheme").GetBoolean());

        w.Get<Button>("ThemeButton").Press();
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        w.Close();
    }

    [AvaloniaFact]
    public void Bitrate_choice_shows_the_split_and_an_unknown_one_falls_back()
    {
        // 3000 is not one of the offered values, so the 2500 option is checked instead.
        var box = new Sandbox(new { MaxKbps = 3000 });
        var w = box.Open();
        Assert.True(Option(w, "BitrateGrid", "2500").IsChecked);

        Option(w, "BitrateGrid", "3500").Press();
        // Pressing 3500 updates the split text and saves the value right away.
        Assert.Equal("Máx. 3500 no total · vídeo 3237 + áudio 128", w.Text("BitrateInfo"));
        Assert.Equal(3500, box.Saved("MaxKbps").GetInt32());
        Assert.False(Option(w, "BitrateGrid", "2500").IsChecked);
        w.Close();
    }

    [AvaloniaFact]
    public void Resolution_suggestion_switches_to_1080()
    {
        // 5500 kbps with 720p is enough for the window to suggest 1080p.
        var box = new Sandbox(new { MaxKbps = 5500, Resolution = 720 });
        var w = box.Open();
        Assert.True(w.Get<Border>("ResSuggest").IsVisible);
        Assert.Equal("Com 5500 kbps dá para aproveitar o 1080p.", w.Text("ResSuggestText"));

        w.Get<Button>("ResSuggestButton").Press();
        Assert.True(Option(w, "ResGrid", "1080").IsChecked);
        Assert.False(Option(w, "ResGrid", "720").IsChecked);
        Assert.False(w.Get<Border>("ResSuggest").IsVisible);
        // Accepting also resizes the preview canvas to the 1080p width.
        Assert.Equal(1920, w.Get<Grid>("PreviewCanvas").Width);
        Assert.Equal(1080, box.Saved("Resolution").GetInt32());
        w.Close();
    }

    [AvaloniaFact]
    public async Task Watermark_is_placed_in_the_preview_and_required_when_on()
    {
        var box = new Sandbox();
        var png = Path.Combine(box.Root, "logo.png");
        Sandbox.Ffmpeg("-f", "lavfi", "-i", "color=red:s=64x32", "-frames:v", "1", png);
        // The first sandbox only produced the PNG. The second one points its config at that file
        // and becomes the active config.
        box = new Sandbox(new { WatermarkPath = png, WatermarkPercent = 20, Corner = Corner.TopLeft });
        var w = box.Open();
        var wm = w.Get<Image>("PreviewWm");
        w.Get<ToggleSwitch>("WmSwitch").IsChecked = true;
        Assert.Equal("logo.png", w.Text("WmFileText"));
        Assert.True(wm.IsVisible);
        Assert.Equal((HorizontalAlignment.Left, VerticalAlignment.Top), (wm.HorizontalAlignment, wm.VerticalAlignment));
        // 256 equals 20 percent of 1280.
        Assert.Equal(256, wm.Width);

        w.Get<ToggleButton>("CornerBR").Press();
        Assert.Equal((HorizontalAlignment.Right, VerticalAlignment.Bottom), (wm.HorizontalAlignment, wm.VerticalAlignment));
        Assert.Equal((int)Corner.BottomRight, box.Saved("Corner").GetInt32());
        w.Close();

        var notImage = box.Write("logo2.png", "texto");
        // A text file named .png with the watermark on must be reported as invalid and block
        // conversion.
        box = new Sandbox(new { WatermarkPath = notImage, Watermark = true });
        w = box.Open(box.Clip("a.mp4"));
        Assert.Equal("Imagem inválida", w.Text("WmFileText"));
        await w.EncoderFound();
        w.Get<Button>("ConvertButton").Press();
        Assert.Equal("Escolha a imagem PNG da marca d'água ou desligue a marca d'água.", w.Text("StatusText"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Selected_video_shows_a_frame_in_the_preview()
    {
        var box = new Sandbox();
        var w = box.Open(box.Clip("a.mp4"));
        await Ui.Until(() => w.Get<Image>("PreviewFrame").Source is Bitmap);
        // The 320x240 clip yields a 960x720 frame, scaled up with its 4:3 shape kept.
        Assert.Equal(new PixelSize(960, 720), ((Bitmap)w.Get<Image>("PreviewFrame").Source!).PixelSize);
        Assert.False(w.Get<TextBlock>("PreviewHint").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Converter_makes_an_mp4_under_the_limit_for_each_video()
    {
        var box = new Sandbox(new { MaxKbps = 2500, Resolution = 720 });
        var w = box.Open();
        await w.EncoderFound();
        w.Get<Button>("ConvertButton").Press();
        // With an empty list, pressing convert only sets a message.
        Assert.Equal("Adicione vídeos à lista primeiro.", w.Text("StatusText"));
        w.Close();

        // Two real clips, one without audio, and one fake video, so the batch must finish with
        // both successes and an error.
        w = box.Open(box.Clip("Canção.mp4", 2), box.Clip("b.mov", 2, audio: false), box.Write("quebrado.mp4", "não é vídeo"));
        await w.EncoderFound();
        w.Get<Button>("ConvertButton").Press();
        // Real encodes are slow, so this waits up to 300 s for the final status.
        await Ui.Until(() => w.Text("StatusText")!.StartsWith("Pronto"), 300);

        Assert.StartsWith("Pronto: 2 convertido(s), 1 com erro", w.Text("StatusText"));
        var rows = Rows(w);
        Assert.All(rows.Take(2), r => Assert.Matches(@"^Concluído · média \d+ / pico \d+ kbps$", r.Status));
        Assert.Equal("Erro (clique 2x)", rows[2].Status);
        foreach (var name in new[] { "Cancao_720p_2500k.mp4", "b_720p_2500k.mp4" })
            Assert.InRange(new FileInfo(Path.Combine(box.Out, name)).Length * 8 / 1000.0 / 2, 100, 2500);
        // Exactly two files, so the failed input leaves nothing in the output folder.
        Assert.Equal(2, Directory.GetFiles(box.Out).Length);

        var list = w.Get<ListBox>("VideoList");
        list.SelectedIndex = 2;
        // Double-tapping the selected error row shows the full error in the status bar.
        list.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        Assert.StartsWith("Erro em quebrado.mp4: ", w.Text("StatusText"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Cancelar_stops_FFmpeg_and_leaves_no_output()
    {
        var box = new Sandbox(new { Resolution = 1080 });
        // A 20-second clip at 1080p keeps FFmpeg busy long enough to cancel in the middle.
        var w = box.Open(box.Clip("longo.mp4", 20, "640x360", audio: false));
        await w.EncoderFound();
        w.Get<Button>("ConvertButton").Press();
        // A percent in the row status shows that encoding is under way.
        await Ui.Until(() => Rows(w)[0].Status.EndsWith('%'));
        w.Get<Button>("CancelButton").Press();
        await Ui.Until(() => w.Text("StatusText") == "Conversão cancelada.");
        Assert.Equal("Cancelado", Rows(w)[0].Status);
        // FFmpeg must be gone within 5 s, and no partial file may remain.
        await Ui.Until(() => System.Diagnostics.Process.GetProcessesByName("ffmpeg").Length == 0, 5);
        Assert.Empty(Directory.GetFiles(box.Out));
        w.Close();
    }

    [AvaloniaFact]
    public void What_a_window_saves_the_next_one_loads()
    {
        var box = new Sandbox();
        var w = box.Open();
        Option(w, "BitrateGrid", "4500").Press();
        Option(w, "ResGrid", "1080").Press();
        w.Get<Slider>("WmSize").Value = 30;
        w.Get<ToggleButton>("CornerTL").Press();
        w.Close();

        // A new window on the same sandbox reads the config written by the first one.
        w = box.Open();
        Assert.True(Option(w, "BitrateGrid", "4500").IsChecked);
        Assert.True(Option(w, "ResGrid", "1080").IsChecked);
        Assert.Equal(30, w.Get<Slider>("WmSize").Value);
        Assert.True(w.Get<ToggleButton>("CornerTL").IsChecked);
        w.Close();
    }

    [AvaloniaFact]
    public void RemoveDataTemplateByKey_removes_it_from_the_merged_dictionaries()
    {
        var dictionary = new ResourceDictionary { ["modelo"] = new object() };
        Application.Current!.Resources.MergedDictionaries.Add(dictionary);
        ((App)Application.Current).RemoveDataTemplateByKeyFromAppResources("modelo");
        Assert.False(dictionary.ContainsKey("modelo"));
        // Removes the test dictionary again so later tests see the original resources.
        Application.Current.Resources.MergedDictionaries.Remove(dictionary);
    }
}
