/*
 * Tests ChineseTranslationGuard: under a zh, zh-CN or zh-TW target, Japanese and Korean sentences
 * (and bare Japanese greetings) are rejected, a quoted Japanese sentence is still seen, while
 * Chinese text with a short quoted Japanese name is accepted; other targets are never rejected.
 */
namespace Jalvavel.Subtitle.Tests;

public class ChineseTranslationGuardTests
{
    private const string Japanese = "これは日本語の文章です。";
    private const string Korean = "안녕하세요, 만나서 반갑습니다.";

    [Fact]
    public void RejectsJapaneseAndKoreanUnderChineseTargets()
    {
        foreach (string target in new[] { "zh", "zh-CN", "zh_TW" })
        {
            Assert.True(ChineseTranslationGuard.Rejects(target, Japanese));
            Assert.True(ChineseTranslationGuard.Rejects(target, Korean));
            Assert.True(ChineseTranslationGuard.Rejects(target, "はい。"));
            Assert.True(ChineseTranslationGuard.Rejects(target, "老师上课时说「これはペンです」"));
        }
    }

    [Fact]
    public void AcceptsChineseWithAShortQuotedJapaneseName()
    {
        Assert.False(ChineseTranslationGuard.Rejects("zh", "我们看了「もののけ姫」。"));
        Assert.False(ChineseTranslationGuard.Rejects("zh", "今天天气很好。"));
        Assert.False(ChineseTranslationGuard.Rejects("zh", ""));
    }

    [Fact]
    public void NeverRejectsOtherTargets()
    {
        foreach (string target in new[] { "ja", "ko", "en", "" })
        {
            Assert.False(ChineseTranslationGuard.Rejects(target, Japanese));
            Assert.False(ChineseTranslationGuard.Rejects(target, Korean));
        }
    }
}
