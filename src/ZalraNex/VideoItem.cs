/*
 * Represents one queued video file and raises PropertyChanged when its status text, progress,
 * failure flag or completion flag changes, so bound UI updates live. Output, Error and Info are
 * plain properties that raise no notification.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace ZalraNex;

/// <summary>
/// Uma linha da lista. Implementa INotifyPropertyChanged pra o template do
/// ListBox reagir às mudanças em tempo real (progresso, status, resultado).
/// </summary>
public sealed class VideoItem : INotifyPropertyChanged
{
    public required string Path { get; init; }
    /// <summary>
    /// Computed from Path on each read, e.g. C:\v\a.mp4 gives a.mp4.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);

    private string _status = "Aguardando";
    public string Status { get => _status; set => Set(ref _status, value); }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private bool _failed;
    public bool Failed { get => _failed; set => Set(ref _failed, value); }

    private bool _done;
    public bool Done { get => _done; set => Set(ref _done, value); }

    public string? Output { get; set; }
    public string? Error { get; set; }

    public VideoInfo? Info { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Skips the event when the value is unchanged, comparing with object.Equals. CallerMemberName
    /// fills in the calling property's name, e.g. "Progress".
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
