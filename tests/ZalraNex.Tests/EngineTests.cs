/*
 * Tests the static Engine against real FFmpeg runs. It covers probing source metadata, measuring
 * an MP4's average and worst-second bitrate, converting again until under a limit, building the
 * exact FFmpeg argument list, and picking an output name. Each test gets its own Sandbox, which
 * points the config at a temp folder and calls Engine.Locate before any Engine call. Clips are
 * generated on the fly, so FFmpeg must be on PATH.
 */
using Xunit;

namespace ZalraNex.Tests;

public class EngineTests
{
    readonly Sandbox box = new();

    [Fact]
    public async Task Probe_reads_size_rotation_duration_fps_and_audio()
    {
        // A 2-second 320x240 clip at 25 fps with a sine track, so every field of the expected
        // record is known in advance.
        var clip = box.Clip("a.mp4", 2);
        Assert.Equal(new VideoInfo(320, 240, 2, 25, true), await Engine.ProbeAsync(clip));

        var rotated = Path.Combine(box.Root, "rot.mp4");
        // Copies the stream and only tags it with a 90-degree rotation, so the pixels are
        // unchanged and the swapped size must come from the rotation tag.
        Sandbox.Ffmpeg("-i", clip, "-c", "copy", "-metadata:s:v:0", "rotate=90", rotated);
        var turned = await Engine.ProbeAsync(rotated);
        Assert.Equal((240, 320), (turned.Width, turned.Height));

        Assert.False((await Engine.ProbeAsync(box.Clip("mudo.mp4", audio: false))).HasAudio);

        var sound = Path.Combine(box.Root, "som.m4a");
        Sandbox.Ffmpeg("-f", "lavfi", "-i", "sine=d=1", sound);
        // An audio-only file has no video stream to probe, so probing must throw instead of
        // returning a record.
        await Assert.ThrowsAsync<Exception>(() => Engine.ProbeAsync(sound));
    }

    [Fact]
    public async Task MeasureMp4_gives_the_average_and_the_worst_second()
    {
        // um segundo de ruído (pesado) seguido de dois de imagem parada (leve)
        var path = Path.Combine(box.Root, "pico.mp4");
        // Noise makes the first second expensive to encode, and the flat gray two seconds cost
        // almost nothing, so the worst second stands far above the average.
        Sandbox.Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=320x240:r=25:d=1,noise=alls=80:allf=t+u",
            "-f", "lavfi", "-i", "color=gray:s=320x240:r=25:d=2", "-filter_complex", "[0:v][1:v]concat=n=2[v]",
            "-map", "[v]", "-c:v", "libx264", "-crf", "20", "-pix_fmt", "yuv420p", path);
        // Rate from file size in kbps. For example, 300000 bytes over 3 s gives 300000*8/1000/3 =
        // 800.
        var bySize = new FileInfo(path).Length * 8 / 1000.0 / (await Engine.ProbeAsync(path)).Duration;

        var (avg, peak) = Engine.MeasureMp4(path);

        // The file size also counts container bytes, so the measured stream average may fall below
        // the size-based rate but not above it.
        Assert.InRange(avg, bySize * 0.9, bySize);
        // With one heavy second out of three, the peak must land between 2.5 and 3 times the
        // average.
        Assert.InRange(peak, avg * 2.5, avg * 3);
    }

    [Fact]
    public async Task ConvertVerified_converts_again_until_under_the_limit()
    {
        // Noise at 640x360 is hard to compress, so the first encode at 2500 kbps overshoots and
        // forces at least one retry.
        var clip = box.Clip("ruido.mp4", 4, "640x360", audio: false, filter: ",noise=alls=80:allf=t+u");
        var statuses = new List<string>();
        var output = Path.Combine(box.Root, "saida.mp4");
        var o = new ConvertOptions { MaxKbps = 2500, Height = 720 };
        var (avg, peak, used) = await Engine.ConvertVerifiedAsync(clip, output, await Engine.ProbeAsync(clip), o,
            Engine.Cpu, new Progress<double>(), new Progress<string>(statuses.Add), CancellationToken.None);
        // The retry is only visible through the status text, so the status list is where the
        // second pass is checked.
        Assert.Contains(statuses, s => s.StartsWith("Acima do limite"));
        Assert.True(Math.Max(avg, peak) <= 2500);
        // The returned figures must equal a fresh measurement of the written file, not an
        // estimate.
        Assert.Equal((avg, peak), Engine.MeasureMp4(output));
        Assert.Same(Engine.Cpu, used);
    }

    [Fact]
    public void BuildArgs_places_the_watermark_and_sets_the_rate_of_each_encoder()
    {
        var info = new VideoInfo(1920, 1080, 10, 30, false);
        // Each corner maps to an overlay position with a 22-pixel margin, where W/H are the video
        // size and w/h the logo size.
        foreach (var (corner, pos) in new[] { (Corner.TopLeft, "22:22"), (Corner.TopRight, "W-w-22:22"), (Corner.BottomLeft, "22:H-h-22"), (Corner.BottomRight, "W-w-22:H-h-22") })
        {
            var o = new ConvertOptions { MaxKbps = 2500, Height = 720, WatermarkPath = "logo.png", WatermarkPercent = 10, Corner = corner };
            // The 1080p source is scaled to 720p, 1280 wide, and 10% of that width gives the
            // 128-pixel logo in the filter below.
            var args = Engine.BuildArgs("in.mov", "out.mp4", info, o, Engine.Cpu, 2000);
            // The watermark is the last input, so its path follows the final -i.
            Assert.Equal("logo.png", args[args.LastIndexOf("-i") + 1]);
            Assert.EndsWith($"scale=128:-1:flags=lanczos[wm];[base][wm]overlay={pos}:format=auto,format=yuv420p[v]", args[args.IndexOf("-filter_complex") + 1]);
            // The info has HasAudio false, so audio is dropped with -an.
            Assert.Contains("-an", args);
        }

        var plain = new ConvertOptions { MaxKbps = 2500, Height = 1080 };
        foreach (var (codec, gpu, flags) in new[]
        {
            ("libx264", false, "-preset medium -b:v 2000k -maxrate 2000k -bufsize 1000k -x264-params nal-hrd=cbr -g"),
            ("h264_nvenc", true, "-preset p5 -rc cbr -b:v 2000k -maxrate 2000k -bufsize 1000k -g"),
            ("h264_amf", true, "-usage transcoding -quality quality -rc cbr -enforce_hrd 1 -b:v 2000k -maxrate 2000k -bufsize 1000k -g"),
            ("h264_qsv", true, "-preset medium -b:v 2000k -maxrate 2000k -bufsize 1000k -g"),
            ("h264_videotoolbox", true, "-b:v 2000k -maxrate 2000k -bufsize 1000k -g"),
        })
        {
            // The same info with audio on, at Height 1080, so scaling only caps the size and the
            // first audio track is mapped.
            var line = string.Join(" ", Engine.BuildArgs("in.mov", "out.mp4", info with { HasAudio = true }, plain, new Encoder(codec, codec, gpu), 2000));
            // Every encoder gets the 2000k target as both bitrate and maxrate, a 1000k buffer, and
            // a keyframe interval of 60 for this 30 fps source. Only the rate-control flags before
            // them differ.
            Assert.Contains($"-c:v {codec} -profile:v high {flags} 60 ", line);
            Assert.Contains($"scale=1920:1080:force_original_aspect_ratio=decrease", line);
            // GPU encoders are fed nv12 and x264 gets yuv420p. Audio is re-encoded to 128k AAC.
            Assert.Contains($",format={(gpu ? "nv12" : "yuv420p")}[v] -map [v] -map 0:a:0 -c:a aac -b:a 128k", line);
        }
    }

    [Fact]
    public void OutputPathFor_never_overwrites()
    {
        // The accents are stripped and the space becomes an underscore. Height and kbps are then
        // appended to the name.
        var first = Engine.OutputPathFor("/videos/Ação final.mov", box.Out, 3500, 1080);
        Assert.Equal(Path.Combine(box.Out, "Acao_final_1080p_3500k.mp4"), first);
        File.WriteAllText(first, "");
        var second = Engine.OutputPathFor("/videos/Ação final.mov", box.Out, 3500, 1080);
        // Once the name exists, a _2 suffix is tried, then _3, and so on, so earlier outputs are
        // never overwritten.
        Assert.Equal(Path.Combine(box.Out, "Acao_final_1080p_3500k_2.mp4"), second);
        File.WriteAllText(second, "");
        Assert.EndsWith("_3.mp4", Engine.OutputPathFor("/videos/Ação final.mov", box.Out, 3500, 1080));
    }
}
