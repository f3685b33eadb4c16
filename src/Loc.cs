/*
 * Looks up interface strings and caption placeholders in XML resources embedded in the assembly.
 * Interface tables are loaded once per language folder and cached, while placeholders are re-read
 * on every call.
 */
using System.Reflection;
using System.Xml.Linq;

namespace Jalvavel.Subtitle;

public static class Loc {
  public static readonly string[] SupportedLanguages = ["zh", "en", "ja"];
  private static readonly Dictionary<string, Dictionary<string, string>> Tables = [];
  public static string Language { get; set; } = "zh";
  public static string CaptionPlaceholder(string target) {
    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jalvavel.Subtitle.Resources.caption-placeholders.xml")!;
    var root = XDocument.Load(stream).Root!;
    // Reduces a locale tag to its lowercase primary language: "zh_TW" becomes "zh-tw" and then
    // "zh", and an empty target yields "", which falls back to English.
    var code = target.Replace('_', '-').ToLowerInvariant().Split('-')[0];
    var values = root.Elements("string").ToDictionary(e => (string)e.Attribute("name")!, e => e.Value);
    // The "en" entry is read before the lookup, so it must exist even when the requested code is
    // found.
    return values.GetValueOrDefault(code, values["en"]);
  }
  public static string T(string key) {
    var folder = Language switch {
      "en" => "values-en",
      "ja" => "values-ja",
      _ => "values"
    };
    if (!Tables.TryGetValue(folder, out var table)) {
      using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Jalvavel.Subtitle.Resources.{folder}.strings.xml")!;
      var root = XDocument.Load(stream).Root!;
      table = root.Elements("string").ToDictionary(e => (string)e.Attribute("name")!, e => e.Value);
      Tables[folder] = table;
    }
    // Unknown keys return the key itself rather than throwing.
    return table.TryGetValue(key, out var value) ? value : key;
  }
}
