namespace ZalraNex;

/// <summary>Codificador de vídeo do FFmpeg e como aparece na interface.</summary>
public sealed record Encoder(string Codec, string Label, bool IsGpu);

/// <summary>Metadata do arquivo de origem, lida por <see cref="Engine.ProbeAsync"/>.</summary>
public sealed record VideoInfo(int Width, int Height, double Duration, double Fps, bool HasAudio);

/// <summary>Canto do vídeo onde fica a marca d'água.</summary>
public enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>O que o usuário escolheu para a conversão.</summary>
public sealed class ConvertOptions
{
    public int MaxKbps { get; init; }
    public int Height { get; init; }
    public string? WatermarkPath { get; init; }
    public int WatermarkPercent { get; init; }
    public Corner Corner { get; init; }
    public string OutputFolder { get; init; } = "";
}
