/*
 * Maps locale and target IDs to a single written-language code, then uses that code to decide
 * whether translation should run and to choose the short badge or native-script label for a
 * language.
 */
namespace CylaTix.Core;

/// <summary>
/// Decides whether Reflective Mode's layer applies and renders each language
/// into its own script. A direction whose target and source share a written
/// language passes through untranslated.
/// </summary>
public static class TranslationGate
{
    public const string NoTargetNotice =
        "Translation needs a target language. Pick one from the tray's Translate as You Speak menu.";

    public static string WrittenLanguageCode(string localeID)
    {
        // Underscores become hyphens and case is dropped, so "zh_TW" and "ZH-tw" both reach the
        // prefix checks as "zh-tw".
        var tag = localeID.Replace('_', '-').ToLowerInvariant();
        // Traditional-script tags are tested before the bare "zh" prefix below, which would
        // otherwise claim them as Simplified.
        if (tag.StartsWith("zh-hant") || tag.StartsWith("zh-tw") || tag.StartsWith("zh-hk")
            || tag.StartsWith("zh-mo") || tag.StartsWith("yue"))
        {
            return "zh-Hant";
        }

        if (tag.StartsWith("zh"))
        {
            return "zh-Hans";
        }

        // Only the first subtag survives: "pt-BR" gives "pt"; an empty ID gives an empty subtag,
        // which falls back to "en".
        var language = tag.Split('-')[0];
        return language.Length == 0 ? "en" : language;
    }

    public static bool Applies(bool modeOn, string targetID, string sourceLocaleID)
    {
        // An empty target returns false here; otherwise it would normalize to "en" and be compared
        // as English.
        if (!modeOn || targetID.Length == 0)
        {
            return false;
        }

        return WrittenLanguageCode(targetID) != WrittenLanguageCode(sourceLocaleID);
    }

    public static string BadgeCode(string id)
    {
        return WrittenLanguageCode(id) switch
        {
            "zh-Hans" => "ZH",
            "zh-Hant" => "ZHT",
            var code => code.ToUpperInvariant(),
        };
    }

    public static string NativeSymbol(string id)
    {
        return WrittenLanguageCode(id) switch
        {
            "zh-Hans" => "中",
            "zh-Hant" => "繁",
            "ja" => "日",
            "ko" => "한",
            "ru" => "РУ",
            _ => BadgeCode(id),
        };
    }
}
