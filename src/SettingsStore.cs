/*
 * Keeps the app's settings in one JSON file under the user's application-data folder. Load gives
 * the defaults when the file is missing or unreadable; Save writes the whole settings and lets its
 * errors reach the caller, which shows "save_failed".
 */
using System.IO;
using System.Text.Json;

namespace Jalvavel.Subtitle;

public sealed class AppSettings
{
    public string UiLanguage { get; set; } = "zh";
    public bool BillingNoticeAccepted { get; set; }
    public string SessionToken { get; set; } = "";
    public long SessionExpiresAt { get; set; }
    public string LastUsername { get; set; } = "";
    public string TranslationMode { get; set; } = Subtitle.TranslationMode.Realtime;
    public string[] Targets { get; set; } = ["zh"];
    public AudioSource Source { get; set; } = AudioSource.System;
    public string SourceLanguage { get; set; } = "auto";
    public double WindowOpacity { get; set; } = 1;
    public bool MinimalMode { get; set; }
    public bool ShowOriginal { get; set; } = true;
    public double FontSize { get; set; } = 24;
    public double TranslationFontSize { get; set; } = 22;
    public string MicrophoneId { get; set; } = "";
    public string OutputId { get; set; } = "";
    public bool Topmost { get; set; }
    public double Width { get; set; } = 1000;
    public double Height { get; set; } = 680;

    /// <summary>
    /// Targets is copied too, so an edited copy never changes the original's list.
    /// </summary>
    public AppSettings Copy()
    {
        var copy = (AppSettings)MemberwiseClone();
        copy.Targets = [.. Targets];
        return copy;
    }
}

public static class SettingsStore
{
    /// <summary>
    /// Read on every call, so the folder follows the environment the process runs in.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvavel.Subtitle", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}
