/*
 * Converts a video file into an H.264 MP4 by running an external FFmpeg binary, and keeps the
 * measured bitrate under a user ceiling. `Locate` must succeed first, because every launch goes
 * through `Psi`, which reads the `FFmpegPath` that `Locate` sets. `ProbeAsync` parses FFmpeg's
 * stderr into a `VideoInfo`, and `DetectEncoderAsync` picks an encoder by test-encoding a tiny
 * synthetic clip. `ConvertVerifiedAsync` repeatedly builds arguments with `BuildArgs`, encodes
 * with `ConvertAsync` and reads real sample sizes back with `MeasureMp4`, lowering the video rate
 * until the average and the worst one-second window fit. `SafeName` and `OutputPathFor` derive an
 * output file name that does not collide with an existing file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraNex;

/// <summary>Detecção de hardware e conversão via FFmpeg.</summary>
public static partial class Engine
{
    /// <summary>
    /// The fixed AAC rate is used both as the `-b:a` argument and in the budget arithmetic of
    /// `VideoKbps` and the retry scaling, so changing it moves both.
    /// </summary>
    public const int AudioKbps = 128;
    /// <summary>
    /// `Locate` is the only writer; `Psi` passes it with a null-forgiving operator, so it must be
    /// set before any FFmpeg run.
    /// </summary>
    public static string? FFmpegPath { get; private set; }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The fallback encoder, returned when no hardware test passes and switched to by
    /// `ConvertVerifiedAsync` when a GPU encode fails or keeps overshooting.
    /// </summary>
    public static readonly Encoder Cpu = new("libx264", "CPU (x264)", false);

    /// <summary>Localiza o binário do FFmpeg (junto ao app, no PATH ou no winget).</summary>
    public static string? Locate()
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        // The list order is the priority: the app's `ffmpeg` subfolder, then the app folder, then
        // each PATH entry in order, then WinGet locations; the first file that exists wins.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg", exe),
            Path.Combine(AppContext.BaseDirectory, exe),
        };
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator))
            if (!string.IsNullOrWhiteSpace(dir)) candidates.Add(Path.Combine(dir.Trim(), exe));
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            candidates.Add(Path.Combine(local, "Microsoft", "WinGet", "Links", exe));
            var pkgs = Path.Combine(local, "Microsoft", "WinGet", "Packages");
            if (Directory.Exists(pkgs))
                foreach (var d in Directory.GetDirectories(pkgs, "Gyan.FFmpeg*"))
                    candidates.AddRange(Directory.GetFiles(d, exe, SearchOption.AllDirectories));
        }
        // Yields null when no candidate exists, and it overwrites any earlier value either way.
        FFmpegPath = candidates.FirstOrDefault(File.Exists);
        return FFmpegPath;
    }

    static ProcessStartInfo Psi(IEnumerable<string> args)
    {
        // Both streams are redirected, so every caller must drain both; a full pipe buffer would
        // stall FFmpeg.
        var psi = new ProcessStartInfo(FFmpegPath!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8, StandardOutputEncoding = Encoding.UTF8,
        };
        // `ArgumentList` passes each item as its own argument, so paths with spaces need no manual
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Executa o FFmpeg e devolve (código, stderr) ao terminar.</summary>
    static async Task<(int exit, string stderr)> RunAsync(IEnumerable<string> args, CancellationToken ct = default)
    {
        using var p = Process.Start(Psi(args))!;
        // The stderr read starts before waiting, and stdout is drained and discarded, so neither
        // pipe can fill and block the process.
        var err = p.StandardError.ReadToEndAsync(ct);
        _ = p.StandardOutput.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { TryKill(p); throw; }
        return (p.ExitCode, await err);
    }

    /// <summary>
    /// Any error from `Kill` is swallowed, for example when the process exits between the check and
    /// the call.
    /// </summary>
    static void TryKill(Process p) { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } }

    /// <summary>Escolhe o melhor codificador disponível testando-os de fato.</summary>
    public static async Task<Encoder> DetectEncoderAsync()
    {
        // Candidates are tried in list order (NVENC, AMF, Quick Sync off macOS), and the first one
        // that encodes successfully is chosen.
        var candidates = new List<Encoder>();
        if (OperatingSystem.IsMacOS()) candidates.Add(new("h264_videotoolbox", "GPU Apple (VideoToolbox)", true));
        else
        {
            candidates.Add(new("h264_nvenc", "GPU NVIDIA (NVENC)", true));
            candidates.Add(new("h264_amf", "GPU AMD (AMF)", true));
            candidates.Add(new("h264_qsv", "GPU Intel (Quick Sync)", true));
        }
        foreach (var enc in candidates)
        {
            // Encodes half a second of synthetic 640x360 black video into the null muxer with the
            // same nv12 format `BuildArgs` uses for GPUs; exit code 0 shows the encoder and its
            // driver actually work.
            var (code, _) = await RunAsync(new[]
            {
                "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=black:s=640x360:r=30:d=0.5",
                "-pix_fmt", "nv12", "-c:v", enc.Codec, "-b:v", "1000k", "-f", "null", "-",
            });
            if (code == 0) return enc;
        }
        return Cpu;
    }

    /// <summary>Lê a metadata do arquivo de origem.</summary>
    public static async Task<VideoInfo> ProbeAsync(string file)
    {
        // With only `-i`, FFmpeg prints the stream info to stderr without producing output, so the
        // exit code is ignored and only the text is parsed.
        var (_, err) = await RunAsync(new[] { "-hide_banner", "-i", file });
        // Takes the first video stream line; width and height come from the first `WxH` with 2 to
        // 5 digits followed by a comma or whitespace.
        var v = VideoStreamRx().Match(err);
        if (!v.Success) throw new Exception("Arquivo sem faixa de vídeo ou formato não reconhecido.");
        int w = int.Parse(v.Groups["w"].Value);
        int h = int.Parse(v.Groups["h"].Value);
        var rot = RotationRx().Match(err);
        // The angle is truncated to an integer; 90, -90 or 270 swap width and height (for example
        // 90 % 180 == 90), while 0 or 180 leave them.
        if (rot.Success && Math.Abs((int)double.Parse(rot.Groups[1].Value, Inv)) % 180 == 90) (w, h) = (h, w);
        double duration = 0;
        var dur = DurationRx().Match(err);
        // A missing duration leaves 0, which disables progress reports in `ConvertAsync` and makes
        // `GrabFrameAsync` seek to 0.
        if (dur.Success) duration = TimeSpan.Parse(dur.Groups[1].Value, Inv).TotalSeconds;
        double fps = 30;
        // The fps search is limited to the video stream's own line, so another stream's text
        // cannot supply it; in "..., 29.97 fps, 29.97 tbr" it finds 29.97.
        var line = err[v.Index..];
        var eol = line.IndexOf('\n');
        if (eol >= 0) line = line[..eol];
        var fp = FpsRx().Match(line);
        if (fp.Success) fps = double.Parse(fp.Groups[1].Value, Inv);
        // Out-of-range or missing rates fall back to 30, which matters because fps sets the GOP
        // length in `BuildArgs`.
        if (fps <= 0 || fps > 240) fps = 30;
        // Any audio stream sets the flag, though `BuildArgs` maps only the first one.
        var hasAudio = AudioRx().IsMatch(err);
        return new VideoInfo(w, h, duration, fps, hasAudio);
    }

    /// <summary>Extrai um frame de amostra do início do vídeo (para a pré-visualização).</summary>
    public static async Task<byte[]?> GrabFrameAsync(string file, double duration)
    {
        // Seeks to the smaller of 5 s and a third of the duration: 9 s seeks to 3, 60 s to 5. The
        // invariant culture keeps the decimal separator a dot.
        var seek = Math.Min(5, duration / 3).ToString("0.###", Inv);
        var psi = Psi(new[]
        {
            "-hide_banner", "-loglevel", "error", "-ss", seek, "-i", file,
            "-frames:v", "1", "-vf", "scale=trunc(iw*sar/2)*2:ih,setsar=1,scale=960:-2",
            "-f", "image2pipe", "-c:v", "png", "pipe:1",
        });
        // Cleared because the PNG bytes are read raw from `BaseStream`, not as text.
        psi.StandardOutputEncoding = null;
        using var p = Process.Start(psi)!;
        // stderr is drained in the background so FFmpeg cannot block writing warnings.
        _ = p.StandardError.ReadToEndAsync();
        using var ms = new MemoryStream();
        await p.StandardOutput.BaseStream.CopyToAsync(ms);
        await p.WaitForExitAsync();
        // Returns null when FFmpeg fails or writes nothing, so the caller gets no preview.
        return p.ExitCode == 0 && ms.Length > 0 ? ms.ToArray() : null;
    }

    /// <summary>Faixa útil de vídeo (o que não é áudio).</summary>
    public static int VideoKbps(int maxKbps) => (int)Math.Floor((maxKbps - AudioKbps) * 0.96);

    /// <summary>
    /// Rounds to the nearest even number, minimum 2: 89.6 gives 90, and 1 gives 2.
    /// </summary>
    static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);

    /// <summary>Resolução de saída pelo padrão de mercado: toda Full HD é 1920x1080; o resto cai para HD.</summary>
    public static (int w, int h) OutputSize(int height) => height < 1080 ? (1280, 720) : (1920, 1080);

    /// <summary>Resolução que costuma ser a escolha certa para o teto informado.</summary>
    public static int SuggestedHeight(int maxKbps) => maxKbps > 3500 ? 1080 : 720;

    /// <summary>Monta os argumentos do FFmpeg para uma tentativa de conversão.</summary>
    public static List<string> BuildArgs(string input, string output, VideoInfo info,
                                         ConvertOptions o, Encoder enc, int vk)
    {
        // GPU encoders receive nv12 and libx264 receives yuv420p, applied by the final format
        // filter.
        var pixFmt = enc.IsGpu ? "nv12" : "yuv420p";
        // A two-second GOP: 29.97 fps gives 60 frames, with a floor of 1.
        int gop = Math.Max(1, (int)Math.Round(info.Fps * 2));
        var listArgs = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-y", "-i", input };
        // Heights under 1080 give 1280x720; anything else gives 1920x1080.
        var (outW, outH) = OutputSize(o.Height);
        // Squares the pixels, fits the frame inside the output size keeping its aspect, then pads
        // it centered with black; a 1440x1080 source becomes 1440x1080 plus 240-pixel bars on each
        // side of a 1920x1080 frame.
        string fc = $"[0:v]scale=trunc(iw*sar/2)*2:ih,setsar=1," +
                    $"scale={outW}:{outH}:force_original_aspect_ratio=decrease:force_divisible_by=2:flags=lanczos," +
                    $"pad={outW}:{outH}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1";
        if (o.WatermarkPath is not null)
        {
            // The watermark becomes input 1, which is why the overlay refers to `[1:v]`.
            listArgs.AddRange(new[] { "-i", o.WatermarkPath });
            int wmW = Even(outW * o.WatermarkPercent / 100d);
            // The margin is 3% of output height: 1080 gives 32 and 720 gives 22.
            var m = (int)Math.Round(outH * 0.03);
            string pos = o.Corner switch
            {
                Corner.TopLeft => $"{m}:{m}",
                Corner.TopRight => $"W-w-{m}:{m}",
                Corner.BottomLeft => $"{m}:H-h-{m}",
                _ => $"W-w-{m}:H-h-{m}",
            };
            // The base chain is labeled `[base]`; the watermark keeps its alpha through rgba and
            // its aspect through the -1 height.
            fc += $"[base];[1:v]format=rgba,scale={wmW}:-1:flags=lanczos[wm];[base][wm]overlay={pos}:format=auto";
        }
        // Appended to either the base chain or the overlay output, and labeled `[v]` so it can be
        // mapped.
        fc += $",format={pixFmt}[v]";
        listArgs.AddRange(new[] { "-filter_complex", fc, "-map", "[v]" });

        // Only the first audio stream is kept, as 128 kbps AAC, 48 kHz stereo.
        if (info.HasAudio)
            listArgs.AddRange(new[] { "-map", "0:a:0", "-c:a", "aac", "-b:a", $"{AudioKbps}k", "-ar", "48000", "-ac", "2" });
        else
            listArgs.Add("-an");

        listArgs.AddRange(new[] { "-c:v", enc.Codec, "-profile:v", "high" });
        var br = $"{vk}k";
        // The buffer is half the target, minimum 100k: 2000k gives 1000k and 150k gives 100k, so
        // short-term rate swings stay small.
        var buf = $"{Math.Max(100, vk / 2)}k";
        // Every branch sets `-b:v` and `-maxrate` to the same value; the default branch covers
        // libx264 and any other codec, and adds `nal-hrd=cbr`.
        switch (enc.Codec)
        {
            case "h264_nvenc":
                listArgs.AddRange(new[] { "-preset", "p5", "-rc", "cbr", "-b:v", br, "-maxrate", br, "-bufsize", buf });
                break;
            case "h264_amf":
                listArgs.AddRange(new[]
                {
                    "-usage", "transcoding", "-quality", "quality", "-rc", "cbr",
                    "-enforce_hrd", "1", "-b:v", br, "-maxrate", br, "-bufsize", buf,
                });
                break;
            case "h264_qsv":
                listArgs.AddRange(new[] { "-preset", "medium", "-b:v", br, "-maxrate", br, "-bufsize", buf });
                break;
            case "h264_videotoolbox":
                listArgs.AddRange(new[] { "-b:v", br, "-maxrate", br, "-bufsize", buf });
                break;
            default:
                listArgs.AddRange(new[] { "-preset", "medium", "-b:v", br, "-maxrate", br, "-bufsize", buf, "-x264-params", "nal-hrd=cbr" });
                break;
        }

        listArgs.AddRange(new[]
        {
            "-g", gop.ToString(Inv), "-movflags", "+faststart", "-progress", "pipe:1", output,
        });
        return listArgs;
    }

    /// <summary>Converte e confere a taxa medida no arquivo (GOP de 2 s pode fugir do alvo) e
    /// reconverte com folga maior até dar dentro do limite.</summary>
    public static async Task<(double avg, double peak, Encoder usedEncoder)> ConvertVerifiedAsync(
        string input, string output, VideoInfo info, ConvertOptions o, Encoder enc,
        IProgress<double> progress, IProgress<string> status, CancellationToken ct)
    {
        // A 2500 ceiling gives (2500 - 128) * 0.96 = 2277 kbps of video budget.
        var budget = VideoKbps(o.MaxKbps);
        var current = enc;
        // The start factor scales the budget by encoder: NVENC at 0.9 starts at 2049, AMF at 0.75
        // starts at 1707, and libx264 uses the full budget.
        var vk = (int)(budget * StartFactor(current));
        int gpuTries = 0;
        // There are at most seven attempts, each a full encode that overwrites the output.
        for (int attempt = 1; attempt <= 7; attempt++)
        {
            try
            {
                await ConvertAsync(input, output, info, o, current, vk, progress, ct);
            }
            catch (Exception) when (current.IsGpu && !ct.IsCancellationRequested)
            {
                // A GPU failure that is not a cancellation switches to the CPU at full budget for
                // the rest of the loop and re-encodes within the same attempt; failures of that
                // re-encode, or of a CPU encode, propagate.
                current = Cpu;
                vk = budget;
                status.Report("Usando a CPU...");
                await ConvertAsync(input, output, info, o, current, vk, progress, ct);
            }
            // The measurement covers every track, audio included, so it is compared against the
            // whole ceiling.
            var (avg, peak) = MeasureMp4(output);
            var over = Math.Max(avg, peak);
            // Only passes when both the average and the one-second peak are within the ceiling.
            if (over <= o.MaxKbps) return (avg, peak, current);
            status.Report($"Acima do limite ({over:0} kbps), ajustando...");
            // Scales the video rate by allowed over measured, both net of audio, times 0.97: vk
            // 2049 measured at 2800 against 2500 gives 2049 * 2372 / 2672 * 0.97 = 1764.
            var next = (int)(vk * (o.MaxKbps - AudioKbps) / Math.Max(1, over - AudioKbps) * 0.97);
            // `gpuTries` only increments while on the GPU, which allows two GPU adjustments when
            // the overshoot is under double the ceiling; otherwise the loop moves to the CPU at
            // full budget.
            if (current.IsGpu && ++gpuTries < 3 && over < o.MaxKbps * 2) vk = next; // ajusta ainda na GPU
            else if (current.IsGpu) { current = Cpu; vk = budget; }
            else vk = next;
        }
        throw new Exception($"Não foi possível manter o vídeo abaixo de {o.MaxKbps} kbps.");
    }

    static double StartFactor(Encoder e) => e.Codec switch { "libx264" => 1.0, "h264_amf" => 0.75, _ => 0.9 };

    /// <summary>Roda o FFmpeg acompanhando o progresso dado pelo -progress.</summary>
    public static async Task ConvertAsync(string input, string output, VideoInfo info,
                                          ConvertOptions o, Encoder enc, int videoKbps,
                                          IProgress<double> progress, CancellationToken ct)
    {
        using var p = Process.Start(Psi(BuildArgs(input, output, info, o, enc, videoKbps)))!;
        // erro drenado agora: o buffer do stderr enche com avisos longos e o ffmpeg congela
        var errTask = p.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            string? line;
            // Progress is `out_time_us` over the duration, clamped to 0..1: 15000000 µs of a 60 s
            // video reports 0.25. Non-numeric values fail `TryParse` and are skipped.
            while ((line = await p.StandardOutput.ReadLineAsync(ct)) != null)
                if (line.StartsWith("out_time_us=") && info.Duration > 0
                    && long.TryParse(line.AsSpan(12), out long us))
                    progress.Report(Math.Clamp(us / 1e6 / info.Duration, 0, 1));
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException) { TryKill(p); throw; }
        // stderr is only awaited on failure; its text becomes the exception message, or the exit
        // code is used when it is empty.
        if (p.ExitCode != 0)
        {
            var err = (await errTask).Trim();
            throw new Exception(string.IsNullOrEmpty(err) ? $"FFmpeg terminou com código {p.ExitCode}." : err);
        }
    }

    /// <summary>Mede a taxa real do vídeo no MP4 recém-produzido: média e "pior janela".</summary>
    public static (double avgKbps, double peakKbps) MeasureMp4(string path)
    {
        using var s = File.OpenRead(path);
        // Only top-level boxes are scanned, so moov is found before or after mdat; its payload is
        // loaded whole, and offsets into `b` are relative to it.
        var moov = FindBox(s, 0, s.Length, "moov") ?? throw new Exception("MP4 inválido (sem moov).");
        s.Position = moov.start;
        var b = new byte[moov.end - moov.start];
        s.ReadExactly(b);
        // Maps each whole-second bucket to the bytes of all tracks' samples whose decode time
        // falls in that second.
        var window = new Dictionary<long, long>();
        double duration = 0;
        long total = 0;
        foreach (var trak in Children(b, 0, b.Length).Where(b => b.Type == "trak"))
        {
            var mdia = Children(b, trak.Start, trak.End).FirstOrDefault(b => b.Type == "mdia");
            if (mdia.Type is null) continue;
            var mdhd = Children(b, mdia.Start, mdia.End).FirstOrDefault(b => b.Type == "mdhd");
            var minf = Children(b, mdia.Start, mdia.End).FirstOrDefault(b => b.Type == "minf");
            var stbl = minf.Type is null ? default : Children(b, minf.Start, minf.End).FirstOrDefault(b => b.Type == "stbl");
            if (mdhd.Type is null || stbl.Type is null) continue;
            var ver = b[mdhd.Start];
            // The mdhd version byte decides the layout: version 1 has 64-bit times, putting the
            // timescale at offset 20 instead of 12.
            uint ts = ver == 1 ? U32(b, mdhd.Start + 20) : U32(b, mdhd.Start + 12);
            var stsz = Children(b, stbl.Start, stbl.End).FirstOrDefault(b => b.Type == "stsz");
            var stts = Children(b, stbl.Start, stbl.End).FirstOrDefault(b => b.Type == "stts");
            if (stsz.Type is null || stts.Type is null || ts == 0) continue;
            // In stsz, a nonzero size at offset 4 applies to all samples, the count is at 8, and
            // per-sample sizes start at 12. In stts, the entry count is at 4 and (count, delta)
            // pairs start at 8.
            var uniform = U32(b, stsz.Start + 4);
            var n = U32(b, stsz.Start + 8);
            var runs = U32(b, stts.Start + 4);
            long tick = 0;
            int seen = 0;
            for (int r = 0; r < runs; r++)
            {
                uint count = U32(b, stts.Start + 8 + r * 8);
                uint delta = U32(b, stts.Start + 12 + r * 8);
                // `seen < n` stops once stsz's sample count is reached, even if stts lists more.
                for (uint k = 0; k < count && seen < n; k++, seen++)
                {
                    long size = uniform != 0 ? uniform : U32(b, stsz.Start + 12 + seen * 4);
                    // Floors the decode time to seconds: with timescale 90000, tick 135000 falls
                    // in bucket 1.
                    long bucket = tick / ts;
                    window[bucket] = window.GetValueOrDefault(bucket) + size;
                    total += size;
                    tick += delta;
                }
            }
            // The result uses the longest track's duration.
            duration = Math.Max(duration, tick / (double)ts);
        }
        if (duration <= 0) return (0, 0);
        // descarta a última janela (quadros residuais, de tamanho diferente)
        long lastFull = (long)Math.Floor(duration - 0.5);
        var peak = window.Where(kv => kv.Key <= lastFull).Select(kv => kv.Value * 8.0 / 1000).DefaultIfEmpty(0).Max();
        return (total * 8.0 / 1000 / duration, peak);
    }

    /// <summary>
    /// Reads a big-endian 32-bit value.
    /// </summary>
    static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

    /// <summary>
    /// Lists sibling boxes in `b[start..end)` as payload ranges: size 1 means a 64-bit size
    /// follows, and size 0 extends to the end. It stops at the first box that is too small or
    /// overruns.
    /// </summary>
    static IEnumerable<(string Type, int Start, int End)> Children(byte[] b, int start, int end)
    {
        int p = start;
        while (p + 8 <= end)
        {
            long size = U32(b, p);
            var type = Encoding.ASCII.GetString(b, p + 4, 4);
            int header = 8;
            if (size == 1) { size = (long)U32(b, p + 8) << 32 | U32(b, p + 12); header = 16; }
            else if (size == 0) size = end - p;
            if (size < header || p + size > end) yield break;
            yield return (type, p + header, (int)(p + size));
            p += (int)size;
        }
    }

    /// <summary>
    /// Does the same walk on the stream but reads only headers and seeks past payloads, so large
    /// boxes such as mdat are never loaded.
    /// </summary>
    static (long start, long end)? FindBox(Stream s, long start, long end, string type)
    {
        var head = new byte[16];
        long pos = start;
        while (pos + 8 <= end)
        {
            s.Position = pos;
            s.ReadExactly(head, 0, 8);
            long size = U32(head, 0);
            var t = Encoding.ASCII.GetString(head, 4, 4);
            int header = 8;
            if (size == 1) { s.ReadExactly(head, 8, 8); size = (long)U32(head, 8) << 32 | U32(head, 12); header = 16; }
            else if (size == 0) size = end - pos;
            if (size < header) return null;
            if (t == type) return (pos + header, pos + size);
            pos += size;
        }
        return null;
    }

    /// <summary>Nome de arquivo seguro (remove acentos e caracteres inválidos).</summary>
    public static string SafeName(string name)
    {
        // FormD splits accented letters into a base plus a combining mark, and the marks are
        // dropped: "Vídeo Ação" becomes "Video_Acao".
        var norm = name.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in norm)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            else if (char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-')
                sb.Append(ch);
            else
                sb.Append('_');
        // Runs of underscores collapse and edge underscores or hyphens are trimmed; if nothing is
        // left, the name becomes "video".
        var s = MultiUnderscoreRx().Replace(sb.ToString(), "_").Trim('_', '-');
        return s.Length == 0 ? "video" : s;
    }

    /// <summary>Caminho de saída sem sobrescrever arquivo existente.</summary>
    public static string OutputPathFor(string input, string folder, int maxKbps, int height)
    {
        Directory.CreateDirectory(folder);
        // For example "clip_720p_2500k.mp4", then "clip_720p_2500k_2.mp4", "_3" and so on while a
        // file with that name exists.
        var baseName = $"{SafeName(Path.GetFileNameWithoutExtension(input))}_{height}p_{maxKbps}k";
        var path = Path.Combine(folder, baseName + ".mp4");
        int i = 2;
        while (File.Exists(path)) path = Path.Combine(folder, $"{baseName}_{i++}.mp4");
        return path;
    }

    [GeneratedRegex(@"Stream #\d+:\d+.*?: Video: .*?, (?<w>\d{2,5})x(?<h>\d{2,5})[,\s]")]
    private static partial Regex VideoStreamRx();
    [GeneratedRegex(@"rotation of (-?[\d.]+) degrees")]
    private static partial Regex RotationRx();
    [GeneratedRegex(@"Duration: (\d+:\d+:\d+(?:\.\d+)?)")]
    private static partial Regex DurationRx();
    [GeneratedRegex(@"([\d.]+) fps")]
    private static partial Regex FpsRx();
    [GeneratedRegex(@"Stream #\d+:\d+.*?: Audio:")]
    private static partial Regex AudioRx();
    [GeneratedRegex(@"_+")]
    private static partial Regex MultiUnderscoreRx();
}
