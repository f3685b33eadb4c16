/*
 * Tests Loc: each interface language reads its own string table, unknown languages use the Chinese
 * one, unknown keys come back unchanged, and caption placeholders fall back from a locale tag to its
 * primary language and from an unknown language to English. These are the only tests that change
 * the global Loc.Language, and they restore it.
 */
namespace Jalvavel.Subtitle.Tests;

[Collection("Loc")]
public class LocTests
{
    [Fact]
    public void TGivesEachLanguageItsOwnTextAndReturnsUnknownKeys()
    {
        string saved = Loc.Language;
        try
        {
            var texts = new[] { "zh", "en", "ja" }.Select(language => { Loc.Language = language; return Loc.T("understood"); }).ToArray();
            Assert.Equal(3, texts.Distinct().Count());
            Assert.DoesNotContain("understood", texts);
            Loc.Language = "fr";
            Assert.Equal(texts[0], Loc.T("understood"));
            Assert.Equal("no_such_key_for_tests", Loc.T("no_such_key_for_tests"));
        }
        finally { Loc.Language = saved; }
    }

    [Fact]
    public void CaptionPlaceholderFallsBackToPrimaryLanguageThenEnglish()
    {
        string zh = Loc.CaptionPlaceholder("zh"), en = Loc.CaptionPlaceholder("en");
        Assert.NotEqual(zh, en);
        Assert.Equal(zh, Loc.CaptionPlaceholder("zh_TW"));
        Assert.Equal(zh, Loc.CaptionPlaceholder("ZH-Hant"));
        Assert.Equal(en, Loc.CaptionPlaceholder("xx"));
        Assert.Equal(en, Loc.CaptionPlaceholder(""));
    }
}
