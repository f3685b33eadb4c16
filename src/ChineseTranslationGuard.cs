/*
 * Decides whether text aimed at a Chinese target still reads as Japanese or Korean. Other targets
 * and empty text are never rejected. Short quoted spans are blanked first, so quoted foreign names
 * do not count, but only when the rest of the text is clearly Han. Each sentence is then checked
 * for an exact greeting, a kana share with a Japanese phrase, or a Hangul share.
 */
using System.Text.RegularExpressions;
using System.Text;

namespace Jalvavel.Subtitle;

internal static class ChineseTranslationGuard {
  private static readonly string[] JapanesePhrases={"です","ます","でした","ました","ません","ください","だった","ですね","だよ","だね","でしょう","だろう","という","について","によって","による","ので","して","され","これは","それは","あれは","こと","もの","でき","ため","こんにちは","こんばんは","おはよう","ありがとう","すみません","ございます","そして","しかし","ただし"};
  private static readonly string[] JapanesePredicates={"です","ます","でした","ました","ません","ください","だった","という","について","している","しています","なって","入って","見えて","どういう"};
  private static readonly string[] KoreanPhrases={"습니다","합니다","입니다","세요","어요","아요","해요","있다","한다","안녕","감사"};
  internal static bool Rejects(string target,string text)
  {
    var normalized=target.ToLowerInvariant().Replace('_','-');
    if(normalized!="zh"&&normalized!="zh-cn"&&normalized!="zh-tw")return false;
    if(text.Length==0)return false;
    var neutral=Regex.Replace(text,"“[^”]*”|‘[^’]*’|「[^」]*」|『[^』]*』|《[^》]*》|\"[^\"]*\"",match=>{var inner=match.Value[1..^1];var innerScripts=new Scripts(inner).Count();
      // A quote is kept if its inner text has over 24 runes, over 12 kana plus Hangul, sentence
      // punctuation or a Japanese predicate. Otherwise it becomes a space.
      return inner.EnumerateRunes().Count()>24||innerScripts.Kana+innerScripts.Hangul>12||Regex.IsMatch(inner,"[.。！？!?;；\\n\\r]")||JapanesePredicates.Any(inner.Contains)?match.Value:" ";
    });
    var unquoted=new Scripts(neutral).Count();
    // The blanked text is used only when it has at least 4 Han and no kana or Hangul.
    if(unquoted.Han>=4&&unquoted.Kana==0&&unquoted.Hangul==0)text=neutral;
    foreach(var sentence in Regex.Split(text,"[.。！？!?;；\\n\\r]"))
    {
      var content=sentence.Trim();
      var scripts=new Scripts(content).Count();
      // Max(1, …) avoids dividing by zero for a sentence without letters.
      var denominator=Math.Max(1,scripts.Letters);
      if(new[]{"はい","いいえ","こんにちは","こんばんは","おはようございます","ありがとうございます"}.Contains(content))return true;
      // For example, 10 letters with 4 kana, 2 of them hiragana, plus "です" gives a share of 0.4,
      // so the text is rejected.
      if(scripts.Kana>=4&&scripts.Hiragana>=2&&(double)scripts.Kana/denominator>=.25&&JapanesePhrases.Any(content.Contains))return true;
      if(scripts.Hangul>=4&&((double)scripts.Hangul/denominator>=.55||((double)scripts.Hangul/denominator>=.25&&KoreanPhrases.Any(content.Contains))))return true;
    }
    return false;
  }
  private sealed class Scripts {private string content;public int Han,Hiragana,Kana,Hangul,Letters;
    public Scripts(string text)=>content=text;
    /// <summary>
    /// Hiragana counts toward both Hiragana and Kana. The other kana ranges add only to Kana.
    /// Counts accumulate, so each instance is counted once.
    /// </summary>
    public Scripts Count(){foreach(var rune in content.EnumerateRunes()){int c=rune.Value;if(Rune.IsLetter(rune))Letters++;if((c>=0x20000&&c<=0x2FA1F)||(c>=0x30000&&c<=0x323AF)||(c>=0x4E00&&c<=0x9FFF)||(c>=0xF900&&c<=0xFAFF)||(c>=0x3400&&c<=0x4DBF))Han++;if(c is >=0x3041 and <=0x3096){Hiragana++;Kana++;}if((c is >=0x30A1 and <=0x30FA)||(c is >=0x31F0 and <=0x31FF)||(c is >=0xFF66 and <=0xFF9D))Kana++;if((c is >=0x1100 and <=0x11FF)||(c is >=0x3130 and <=0x318F)||(c is >=0xAC00 and <=0xD7A3))Hangul++;}return this;}
  }
}
