using System.Text;

namespace CylaTix.Core;

/// <summary>
/// Someone's own vocabulary, counted: how often each word and each pair of neighbouring
/// words occurs in their texts, which all-caps words they use, and how each word is usually
/// spelled.
///
/// Counts by word *form* (lowercase vs. capitalized) decide display casing — the cased form
/// that actually occurs most often is the one shown. A word whose uses are nearly always
/// capitalized outside sentence-start is a proper noun.
/// </summary>
public sealed class PersonalCorpus
{
    /// <summary>
    /// All keys are lowercase words except the acronym keys, which keep their capitals.
    /// </summary>
    private readonly Dictionary<string, int> _unigrams = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _bigrams = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _acronyms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _displayForms = new(StringComparer.Ordinal);
    /// <summary>
    /// Key is "before|first second"; only bigrams in the map phrases get these counts.
    /// </summary>
    private readonly Dictionary<string, int> _phraseLeft = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _phraseRight = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _caseLower = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _caseCapped = new(StringComparer.Ordinal);

    public static readonly PersonalCorpus Empty = new();

    public IReadOnlyDictionary<string, int> Unigrams => _unigrams;
    public IReadOnlyDictionary<string, int> Bigrams => _bigrams;
    public IReadOnlyDictionary<string, int> Acronyms => _acronyms;

    /// <summary>
    /// Counts a corpus once. <paramref name="mapPhrases"/> selects the bigrams whose
    /// neighbour contexts are counted (see <see cref="PhraseLeftCount"/>); without it no
    /// contexts are counted.
    /// </summary>
    public static PersonalCorpus Build(
        IEnumerable<string> texts, ISet<string>? mapPhrases = null)
    {
        var corpus = new PersonalCorpus();
        // With no phrase set given, an empty set means no context is counted and the phrase
        // lookups return 0.
        var countPhrase = mapPhrases ?? new HashSet<string>(StringComparer.Ordinal);
        var spellings = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        // Materialised because the texts are walked twice, once for counts and once for casing.
        var listed = texts.ToList();
        foreach (var text in listed)
        {
            var tokens = Tokenize(text);
            var kept = new List<string?>();
            foreach (var token in tokens)
            {
                var lower = token.ToLowerInvariant();
                if (token.Any(char.IsDigit))
                {
                    // A null slot keeps word positions, so no bigram or context crosses a number.
                    kept.Add(null);
                    continue;              // years, amounts, versions: not vocabulary
                }
                kept.Add(lower);
                corpus._unigrams[lower] = corpus._unigrams.GetValueOrDefault(lower) + 1;
                if (!spellings.TryGetValue(lower, out var counts))
                    spellings[lower] = counts = new Dictionary<string, int>(StringComparer.Ordinal);
                counts[token] = counts.GetValueOrDefault(token) + 1;
                // Two to six characters, all upper, and with at least one cased letter. "NASA"
                // counts; "A" and "NATIONAL" do not.
                if (token.Length >= 2 && token.Length <= 6 && token == token.ToUpperInvariant()
                    && token != token.ToLowerInvariant())
                    corpus._acronyms[token] = corpus._acronyms.GetValueOrDefault(token) + 1;
            }
            for (var i = 0; i < kept.Count; i++)
            {
                // A bigram needs both neighbours present and non-null.
                if (kept[i] is not { } current || i + 1 >= kept.Count || kept[i + 1] is not { } next)
                    continue;
                var bigram = current + " " + next;
                corpus._bigrams[bigram] = corpus._bigrams.GetValueOrDefault(bigram) + 1;
                if (!countPhrase.Contains(bigram))
                    continue;
                if (i > 0 && kept[i - 1] is { } before)
                {
                    var key = before + "|" + bigram;
                    corpus._phraseLeft[key] = corpus._phraseLeft.GetValueOrDefault(key) + 1;
                }
                if (i + 2 < kept.Count && kept[i + 2] is { } after)
                {
                    var key = bigram + "|" + after;
                    corpus._phraseRight[key] = corpus._phraseRight.GetValueOrDefault(key) + 1;
                }
            }
        }
        // Counts 3 "Paris" against 1 "paris" display "Paris"; a 2 to 2 tie displays "paris".
        foreach (var (lower, counts) in spellings)
            corpus._displayForms[lower] = counts
                .OrderByDescending(x => x.Value)
                .ThenBy(x => x.Key == lower ? 0 : 1)      // lowercase wins a tie
                .Select(x => x.Key).First();
        // Casing runs as its own pass because it needs sentence boundaries, which the token list
        // drops.
        foreach (var text in listed)
            CountCasing(text, corpus);
        return corpus;
    }

    /// <summary>
    /// Counts, per word, whether it was written all lowercase or capitalized (first letter
    /// upper, the rest lower) — but only where capitalization means something: not at a
    /// sentence start, and not for words holding digits. Other mixed casings are not counted.
    /// </summary>
    public static void CountCasing(string text, PersonalCorpus corpus)
    {
        var atSentenceStart = true;
        var current = new StringBuilder();
        // Every word clears the start flag, even a number or one that is not counted, so only the
        // first word after a boundary is skipped.
        void Flush()
        {
            if (current.Length == 0)
                return;
            var word = current.ToString();
            current.Clear();
            var wasStart = atSentenceStart;
            atSentenceStart = false;
            if (word.Any(char.IsDigit))
                return;
            if (wasStart)
                return;                          // no information at sentence start
            var lower = word.ToLowerInvariant();
            if (word == lower)
            {
                corpus._caseLower[lower] = corpus._caseLower.GetValueOrDefault(lower) + 1;
            }
            else if (char.IsUpper(word[0]) && word[1..] == lower[1..])
            {
                corpus._caseCapped[lower] = corpus._caseCapped.GetValueOrDefault(lower) + 1;
            }
        }
        foreach (var character in text)
        {
            if (char.IsLetterOrDigit(character) || character == '\'' || character == '\u2019')
            {
                current.Append(character);
                continue;
            }
            Flush();
            // Opening quotes, brackets and bullets also start a sentence, so a capital after them
            // carries no information. A line break counts as a boundary.
            if ("\n.!?…:。！？\"“”‘([•".Contains(character))
                atSentenceStart = true;
        }
        Flush();
    }

    public int LowercaseCount(string w) => _caseLower.GetValueOrDefault(w.ToLowerInvariant());
    public int CappedCount(string w) => _caseCapped.GetValueOrDefault(w.ToLowerInvariant());
    public int Unigram(string w) => _unigrams.GetValueOrDefault(w.ToLowerInvariant());
    /// <summary>
    /// Both words are lowercased to match the keys written in Build.
    /// </summary>
    public int Bigram(string a, string b) => _bigrams.GetValueOrDefault(a.ToLowerInvariant() + " " + b.ToLowerInvariant());
    /// <summary>
    /// Case-sensitive, matching the uppercase keys stored in Build.
    /// </summary>
    public int AcronymCount(string w) => _acronyms.GetValueOrDefault(w);

    /// <summary>
    /// How often <paramref name="left"/> is the word immediately before the bigram
    /// *<paramref name="phrase"/>*. 0 for a bigram never counted in context at build time
    /// (only map phrases are tracked) and for the empty corpus.
    /// </summary>
    public int PhraseLeftCount(string left, string phrase)
        => _phraseLeft.GetValueOrDefault(left.ToLowerInvariant() + "|" + phrase.ToLowerInvariant());

    /// <summary>
    /// How often *<paramref name="right"/>* is the word immediately after the bigram
    /// *<paramref name="phrase"/>* (see <see cref="PhraseLeftCount"/>).
    /// </summary>
    public int PhraseRightCount(string phrase, string right)
        => _phraseRight.GetValueOrDefault(phrase.ToLowerInvariant() + "|" + right.ToLowerInvariant());

    /// <summary>The most frequent spelling seen for this word, or the word unchanged.</summary>
    public string DisplayForm(string w) => _displayForms.TryGetValue(w.ToLowerInvariant(), out var form) ? form : w;

    /// <summary>Approximate heap held by the unigram, bigram and acronym keys of this corpus.</summary>
    public int ApproximateBytes
    {
        get
        {
            var total = 0;
            // The 8 is a fixed per-entry allowance on top of the UTF-8 key length; "word" counts 4
            // + 8 = 12.
            foreach (var key in _unigrams.Keys) total += Encoding.UTF8.GetByteCount(key) + 8;
            foreach (var key in _bigrams.Keys) total += Encoding.UTF8.GetByteCount(key) + 8;
            foreach (var key in _acronyms.Keys) total += Encoding.UTF8.GetByteCount(key) + 8;
            return total;
        }
    }

    public static List<string> Tokenize(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var character in text)
        {
            // Apostrophes, straight and curly, stay inside a word, so "don't" is one token. Any
            // other character ends it.
            if (char.IsLetterOrDigit(character) || character == '\'' || character == '\u2019')
            {
                current.Append(character);
            }
            else if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
            words.Add(current.ToString());
        return words;
    }
}
