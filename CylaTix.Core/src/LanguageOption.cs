namespace CylaTix.Core;

/// <summary>One supported dictation locale: its id (e.g. "en-US") and the name shown to the user.</summary>
public sealed record LanguageOption(string LocaleId, string DisplayName);
