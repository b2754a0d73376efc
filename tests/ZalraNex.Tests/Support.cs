/*
 * Shared test setup: a headless Avalonia app that starts the real App, a per-test Sandbox, and
 * small UI helpers. The Sandbox redirects XDG_CONFIG_HOME, writes a config file that the app reads
 * when a window opens, and calls Engine.Locate. Tests must therefore create the Sandbox before
 * opening a window or calling Engine. It also generates clips by running FFmpeg and reads back
 * what the app saved. Ui adds button presses, polling with a timeout, and a way to run code with
 * another user's disk permissions.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZalraNex.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraNex.Tests;

public static class TestApp
{
    /// <summary>
    /// Real Skia drawing (UseHeadlessDrawing false) lets bitmaps such as the preview frame actually
    /// decode and render.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Uma pasta temporária por teste: a config do usuário (XDG_CONFIG_HOME), a pasta de saída e os clipes.</summary>
sealed class Sandbox
{
    /// <summary>
    /// Each Sandbox gets a new unique temp folder, so clips, config and outputs never collide
    /// between tests.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("zalranex-").FullName;
    public string Out => Path.Combine(Root, "out");
    string ConfigFile => Path.Combine(Root, "cfg", "NordaVik", "Conversor", "config.json");

    public Sandbox(object? config = null)
    {
        // The environment variable is process-wide, which is why test parallelization is disabled
        // in the assembly attributes.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "cfg"));
        // Any anonymous object becomes the saved config. OutputFolder is always overwritten, so
        // outputs land in this sandbox.
        var json = JsonSerializer.SerializeToNode(config ?? new { })!.AsObject();
        json["OutputFolder"] = Out;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile, json.ToJsonString());
        // Locating again after the environment change makes Engine pick up the current PATH.
        Engine.Locate();
    }

    /// <summary>
    /// Reads the file fresh on each call, so it shows what the app last wrote. It throws if the key
    /// was never saved.
    /// </summary>
    public JsonElement Saved(string key) => JsonDocument.Parse(File.ReadAllText(ConfigFile)).RootElement.GetProperty(key);

    /// <summary>Clipe de teste feito pelo FFmpeg a partir das fontes lavfi.</summary>
    public string Clip(string name, double seconds = 1, string size = "320x240", bool audio = true, string filter = "")
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The filter text is appended inside the lavfi source, so it must begin with a comma, as
        // in ",noise=...".
        var args = new List<string> { "-f", "lavfi", "-i", $"testsrc2=s={size}:r=25:d={seconds}{filter}" };
        // The sine source lasts as long as the video, and -shortest trims any remainder.
        if (audio) args.AddRange(["-f", "lavfi", "-i", $"sine=d={seconds}", "-c:a", "aac"]);
        Ffmpeg([.. args, "-c:v", "libx264", "-pix_fmt", "yuv420p", "-shortest", path]);
        return path;
    }

    public string Write(string name, string text)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // -y allows regenerating a path, and the error log level leaves only real errors in stderr
        // for the assertion message.
        foreach (var a in (string[])["-hide_banner", "-loglevel", "error", "-y", .. args]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading stderr to the end before waiting keeps FFmpeg from blocking on a full pipe.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    public MainWindow Open(params string[] args)
    {
        // The arguments act like command-line paths passed to the app.
        var w = new MainWindow(args);
        w.Show();
        return w;
    }
}

static class Ui
{
    public static void Press(this Control c) => c.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static string? Text(this MainWindow w, string name) => w.Get<TextBlock>(name).Text;

    /// <summary>
    /// Polls every 50 ms and fails with "tempo esgotado" once the limit in seconds (90 by default)
    /// passes.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 90)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "tempo esgotado");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Linux libc call that changes only the filesystem user id of the calling thread.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    static extern uint setfsuid(uint uid);

    /// <summary>Roda com as permissões de disco do usuário nobody, nesta thread (como root, toda pasta se lê).</summary>
    public static void AsOrdinaryUser(Action action)
    {
        // setfsuid returns the previous id, which the finally block restores even if the action
        // throws.
        var before = setfsuid(65534);
        try { action(); }
        finally { setfsuid(before); }
    }

    /// <summary>
    /// Encoder detection runs in the background. This waits until the header leaves its placeholder
    /// text, whether FFmpeg was found or not.
    /// </summary>
    public static Task EncoderFound(this MainWindow w) => Until(() => w.Text("EncoderText") != "Detectando GPU...");
}
