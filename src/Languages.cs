/*
 * The target languages that captions can be translated into, each with its own name. Validate
 * accepts one to four distinct known codes and otherwise throws "LANGUAGE_UNSUPPORTED", the code
 * the captioning service uses for the same fault.
 */
namespace Jalvavel.Subtitle;

public sealed record Language(string Code, string Name);

public static class Languages
{
    public static readonly Language[] Targets =
    [
        new("zh", "简体中文"), new("zh-TW", "繁體中文"), new("en", "English"), new("ja", "日本語"),
        new("ko", "한국어"), new("fr", "Français"), new("de", "Deutsch"), new("es", "Español")
    ];

    public static Language Get(string code) => Targets.First(language => language.Code == code);

    public static string[] Validate(IEnumerable<string> codes)
    {
        string[] distinct = codes.Distinct().ToArray();
        if (distinct.Length is < 1 or > 4 || distinct.Any(code => Targets.All(language => language.Code != code)))
            throw new InvalidOperationException("LANGUAGE_UNSUPPORTED");
        return distinct;
    }
}
