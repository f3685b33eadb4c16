/*
 * Tests the settings store through a temporary application-data folder, and the target-language
 * rules that the settings dialog and the live session rely on.
 */
using System.IO;

namespace Jalvavel.Subtitle.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SaveThenLoadKeepsTheValuesAndACorruptFileLoadsTheDefaults()
    {
        // The temporary folder becomes the configuration root through XDG_CONFIG_HOME, so Save and
        // Load never touch the real user settings.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            var settings = new AppSettings { SessionToken = "token", Targets = ["en", "ja"], Source = AudioSource.Both, WindowOpacity = .6, TranslationMode = "complete" };
            SettingsStore.Save(settings);
            var loaded = SettingsStore.Load();
            Assert.Equal(("token", AudioSource.Both, .6, "complete"), (loaded.SessionToken, loaded.Source, loaded.WindowOpacity, loaded.TranslationMode));
            Assert.Equal(["en", "ja"], loaded.Targets);

            // Save must have written exactly one .json file below the folder, or Single fails the
            // test; overwriting that file with broken JSON checks that Load falls back to defaults
            // instead of throwing.
            File.WriteAllText(Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Single(), "{ not json");
            var defaults = SettingsStore.Load();
            Assert.Equal(("", AudioSource.System, "realtime"), (defaults.SessionToken, defaults.Source, defaults.TranslationMode));
        }
        finally
        {
            // Restoring the previous value, which removes the variable when it was unset, keeps
            // later tests off this folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ValidateAcceptsOneToFourDistinctKnownCodes()
    {
        // Duplicates are dropped and first-seen order is kept, so three codes give two.
        Assert.Equal(["en", "zh-TW"], Languages.Validate(["en", "zh-TW", "en"]));
        // An unknown code, an empty list and five codes all fail with the same message.
        foreach (var codes in new string[][] { ["xx"], [], ["zh", "en", "ja", "ko", "fr"] })
            Assert.Equal("LANGUAGE_UNSUPPORTED", Assert.Throws<InvalidOperationException>(() => Languages.Validate(codes)).Message);
    }
}
