using System.Text;

namespace CylaTix.Core;

/// <summary>
/// Counts "words" in a transcript, robust to scripts with no whitespace
/// delimiters (Japanese, Chinese, Korean).
///
/// CJK rule: each ideograph, kana, or hangul syllable counts as one word.
/// Everything else uses whitespace splitting.
/// </summary>
public static class WordCounter
{
    /// <summary>CJK-aware word count for dictation transcripts.</summary>
    public static int Count(string text)
    {
        // Empty text is 0 words; text of only spaces falls through and also counts 0.
        if (text.Length == 0) return 0;

        int cjkCount = 0;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // A surrogate that is not half of a pair (at the very end, before a character that is
            // not a low surrogate, or a stray low one) is taken alone as its own code unit and
            // then copied through unchanged.
            int cp = char.IsSurrogatePair(text, i)
                ? char.ConvertToUtf32(text, i)
                : text[i];
            if (char.IsSurrogatePair(text, i)) i++; // skip low surrogate

            if (IsCjkWordCharacter(cp))
            {
                cjkCount++;
                // Each CJK word character counts once and becomes a space, so CJK glued to Latin
                // still splits, e.g. "OK了吗" counts 2 + 1 = 3.
                sb.Append(' ');
            }
            else if (IsCjkPunctuation(cp))
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(cp > 0xFFFF ? char.ConvertFromUtf32(cp) : ((char)cp).ToString());
            }
        }

        // A null separator array splits on all Unicode whitespace, not only spaces.
        int whitespaceCount = sb.ToString()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Length;

        return cjkCount + whitespaceCount;
    }

    public static bool IsCjkWordCharacter(int codePoint)
    {
        // Hiragana, Katakana (without the middle dot) and its Phonetic Extensions,
        // CJK Unified Ideographs with Ext A, Compatibility Ideographs, planes 2–3,
        // Hangul Syllables.
        return (codePoint >= 0x3040 && codePoint <= 0x309F)
            || (codePoint >= 0x30A0 && codePoint <= 0x30FF && codePoint != 0x30FB)
            || (codePoint >= 0x31F0 && codePoint <= 0x31FF)
            || (codePoint >= 0x4E00 && codePoint <= 0x9FFF)   // CJK Unified
            || (codePoint >= 0x3400 && codePoint <= 0x4DBF)   // Ext A
            || (codePoint >= 0xF900 && codePoint <= 0xFAFF)   // Compatibility Ideographs
            || (codePoint >= 0x20000 && codePoint <= 0x3FFFF) // Planes 2–3
            || (codePoint >= 0xAC00 && codePoint <= 0xD7A3);  // Hangul Syllables
    }

    public static bool IsCjkPunctuation(int codePoint)
    {
        // CJK Symbols and Punctuation plus fullwidth forms up to U+FF65 separate words without
        // counting; the katakana middle dot is here because it is excluded above.
        return (codePoint >= 0x3000 && codePoint <= 0x303F)
            || (codePoint >= 0xFF01 && codePoint <= 0xFF65)
            || codePoint == 0x30FB;
    }
}
