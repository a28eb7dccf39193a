/*
 * Lists the selectable output languages with their English display names, and maps an ID back to
 * its name, falling back to the ID itself.
 */
namespace CylaTix.Core;

/// <summary>
/// The engine's complete output-language menu.
/// </summary>
public static class TranslationTargets
{
    public readonly record struct Target(string Id, string EnglishName);

    public static readonly Target[] All =
    {
        new("en", "English"),
        new("zh-Hans", "Chinese (Simplified)"),
        new("zh-Hant", "Chinese (Traditional)"),
        new("ja", "Japanese"),
        new("ko", "Korean"),
        new("es", "Spanish"),
        new("fr", "French"),
        new("de", "German"),
        new("it", "Italian"),
        new("pt", "Portuguese"),
        new("nl", "Dutch"),
        new("ru", "Russian"),
        new("uk", "Ukrainian"),
        new("pl", "Polish"),
        new("tr", "Turkish"),
        new("ar", "Arabic"),
        new("hi", "Hindi"),
        new("th", "Thai"),
        new("vi", "Vietnamese"),
        new("id", "Indonesian"),
        new("da", "Danish"),
        new("sv", "Swedish"),
        new("nb", "Norwegian"),
    };

    public static string Name(string id)
    {
        var match = All.FirstOrDefault(t => t.Id == id);
        // With no match, FirstOrDefault yields a default Target whose Id is null, so the length
        // test picks the fallback: Name("xx") returns "xx".
        return match.Id is { Length: > 0 } ? match.EnglishName : id;
    }
}
