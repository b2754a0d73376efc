/*
 * Holds the user's conversion and appearance preferences with their defaults, and persists them as
 * indented JSON in config.json under the roaming application-data folder. Load never throws: any
 * read or parse failure, or a null result, yields a default instance. Save likewise drops any
 * failure silently.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ZalraNex;

public sealed class Settings
{
    public int MaxKbps { get; set; } = 2500;
    public int Resolution { get; set; } = 720;
    public bool Watermark { get; set; }
    public int WatermarkPercent { get; set; } = 15;
    public Corner Corner { get; set; } = Corner.BottomRight;
    public string? WatermarkPath { get; set; }
    public bool DarkTheme { get; set; } = true;
    public string OutputFolder { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "NordaVik Convertidos");

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NordaVik", "Conversor", "config.json");

    public static Settings Load()
    {
        try
        {
            // Properties absent from the JSON keep the initializer defaults above.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch
        {
            return new Settings();
        }
    }

    public void Save()
    {
        try
        {
            // The folder must exist before WriteAllText, which does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}
