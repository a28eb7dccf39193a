/*
 * Rewrites a dictated text by proposing word-level corrections drawn from the user's own corpus
 * counts and correction ledger, and returns the new text with one Verdict per edit. Adjudicate
 * splits the text into tokens with Scan. It then runs the weld lane (two adjacent tokens become
 * one word), the swap lane (one token becomes a homophone or a seeded word), and RunAdjacencyLanes
 * (learned-token, out-of-vocabulary, address, relevance and acronym lanes, then a contrast guard).
 * Every lane adds to one shared edit list and marks token indices in a shared claimed set, which
 * later lanes skip, so lane order decides precedence. The host sets the static KnownToChecker,
 * EstablishedTargets and LedgerUseCount, which the lanes read on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CylaTix.Core;

public static class InflectionAdjudicator
{
    /// <summary>
    /// One applied edit: From is the heard text (both words joined by a space for echo and weld
    /// edits), To is the replacement, Lane names the rule that fired (such as "swap", "weld-exact",
    /// "oov", "acronym-echo"), and Reason is the sentence shown to the user.
    /// </summary>
    public sealed record Verdict(string From, string To, string Lane, string Reason);
    /// <summary>
    /// Start and Length are character offsets into the scanned text. WallAfter marks a gap to the
    /// next token that holds punctuation or a line break, and it is forced true on the last token.
    /// WhitespaceOnlyGap marks a gap of spaces or tabs only. Lanes treat a wall as the edge of a
    /// dictation and never read context across it.
    /// </summary>
    public sealed class Token { public string Text = ""; public int Start; public int Length; public bool WallAfter; public bool WhitespaceOnlyGap; }

    // ── GATES ───────────────────────────────────────────────────────────────
    public static readonly HashSet<string> FillerWords = new(System.StringComparer.Ordinal) { "uh", "um", "er", "ah", "mm", "hmm", "mhm" };
    public static readonly HashSet<string> NumberWords = new(System.StringComparer.Ordinal)
    { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve",
      "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty", "thirty",
      "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "hundred", "thousand", "million", "billion", "oh" };
    /// <summary>
    /// An unseeded swap needs a candidate context of at least this many bigram hits.
    /// </summary>
    public const int SwapContextFloor = 4;
    /// <summary>
    /// The unseeded candidate's context must also be at least this multiple of max(1, heard
    /// context). For example, a heard context of 3 requires 12, and a heard context of 0 falls back
    /// to the floor of 4.
    /// </summary>
    public const int SwapMargin = 4;
    /// <summary>
    /// Minimum corpus unigram count for a candidate word in the out-of-vocabulary, address and
    /// relevance lanes, and for an address head.
    /// </summary>
    public const int OovMinFrequency = 3;
    /// <summary>
    /// Minimum corpus acronym count before an acronym can be proposed.
    /// </summary>
    public const int AcronymMinFrequency = 3;
    /// <summary>The host's spell checker (DictationController sets it to <see cref="TextCleaner.LivingVocabulary"/>), injected so the Relevance lane can refuse checker-KNOWN heard tokens without a Core→App dependency.</summary>
    public static System.Func<string, bool>? KnownToChecker;
    /// <summary>
    /// Relevance-lane lookup: each key is compared with the heard token, and its value is what gets
    /// written into the text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EstablishedTargets = new Dictionary<string, string>();
    public static readonly IReadOnlyDictionary<string, HashSet<string>> TechCollocationEvidence =
        new Dictionary<string, HashSet<string>>(System.StringComparer.Ordinal)
        {
            ["cache"] = new(System.StringComparer.Ordinal)
            {
                "aware", "hit", "hits", "line", "lines", "layer", "memory", "lookup", "lookups", "invalidation",
                "coherence", "eviction", "warm", "cold", "friendly", "size", "level", "levels", "flush", "store",
                "entry", "entries", "dataset", "datasets", "disk", "benchmark", "benchmarks", "miss", "misses",
            },
        };
    public static readonly HashSet<string> CacheLiveVoter = new(System.StringComparer.Ordinal)
        { "dataset", "datasets", "lookup", "lookups", "eviction", "invalidation", "coherence", "benchmark", "benchmarks" };
    /// <summary>
    /// Extra use counts for EstablishedTargets keys. The relevance lane takes the larger of this
    /// count and the corpus unigram count.
    /// </summary>
    public static IReadOnlyDictionary<string, int> LedgerUseCount = new Dictionary<string, int>();

    /// <summary>
    /// Scan splits the text into runs of letters, digits and straight or curly apostrophes. It then
    /// fills in each token's gap flags from the characters between it and the next token. For "Hi,
    /// there\nyou", "Hi" walls on the comma, "there" walls on the newline, and "you" walls because
    /// it is last.
    /// </summary>
    public static List<Token> Scan(string text)
    {
        var toks = new List<Token>();
        int s = -1;
        // The loop runs one step past the end, so i == text.Length counts as a non-word position
        // and the final word gets flushed.
        for (int i = 0; i <= text.Length; i++)
        {
            bool inWord = i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '\'' || text[i] == '\u2019');
            if (inWord) { if (s < 0) s = i; }
            else if (s >= 0) { toks.Add(new Token { Text = text.Substring(s, i - s), Start = s, Length = i - s }); s = -1; }
        }
        for (int i = 0; i + 1 < toks.Count; i++)
        {
            // Token boundaries are always non-word characters, so this gap is at least one
            // character long.
            string gap = text.Substring(toks[i].Start + toks[i].Length, toks[i + 1].Start - toks[i].Start - toks[i].Length);
            toks[i].WhitespaceOnlyGap = gap.All(c => char.IsWhiteSpace(c) && c != '\n' && c != '\r');
            toks[i].WallAfter = gap.Any(c => !char.IsWhiteSpace(c)) || gap.Any(c => c == '\n' || c == '\r');
        }
        // The last token borders the end of the text, so nothing is ever read to its right.
        if (toks.Count > 0) { toks[^1].WallAfter = true; toks[^1].WhitespaceOnlyGap = false; }
        return toks;
    }

    /// <summary>
    /// CommonMass accepts a common word, or a word whose part before its first apostrophe is
    /// common; "it's" is checked as "it". A leading apostrophe (apos == 0) is not stripped.
    /// </summary>
    public static bool CommonMass(string w)
    {
        if (CommonWords.Set.Contains(w)) return true;
        int apos = w.IndexOfAny(new[] { '\'', '\u2019' });
        return apos > 0 && CommonWords.Set.Contains(w[..apos]);
    }

    /// <param name="ledger">(heard, teaching) pairs, most recent first — includes phrase pairs</param>
    /// <param name="exclusions">heard tokens the user struck from this boost</param>
    /// <param name="ceilings">heard token → lexical-confidence ceiling; a live confidence above it overrides a seed</param>
    /// <param name="liveWordConfidence">the engine's live lexical confidence for the token at index <c>i</c>, or <c>null</c> when unavailable.</param>
    public static (string Text, List<Verdict> Verdicts) Adjudicate(
        string text, PersonalCorpus corpus, IReadOnlyList<(string Forward, string Reverse)>? ledger = null,
        ISet<string>? exclusions = null, IReadOnlyDictionary<string, double>? ceilings = null,
        Func<int, string, double?>? liveWordConfidence = null)
    {
        // A missing ledger becomes an empty list, so the lanes can enumerate seeds without null
        // checks.
        var seeds = ledger ?? System.Array.Empty<(string, string)>();
        var verdicts = new List<Verdict>();
        // With no corpus unigrams and no seeds there is nothing to compare against, so the text
        // comes back unchanged.
        if (string.IsNullOrEmpty(text) || (corpus.Unigrams.Count == 0 && seeds.Count == 0)) return (text, verdicts);
        var tokens = Scan(text);
        if (tokens.Count == 0) return (text, verdicts);
        // Exclusions are lowercased here because every lane compares them with lowercased token
        // text.
        var excluded = new HashSet<string>((exclusions ?? new HashSet<string>()).Select(e => e.ToLowerInvariant()), System.StringComparer.Ordinal);

        // CapitalizedLikeSource only ever raises the first letter, and only when the source begins
        // uppercase and the replacement begins lowercase. "There" → "their" yields "Their", and a
        // replacement that is already capitalised is kept as it is.
        string CapitalizedLikeSource(string replacement, string source)
        {
            if (source.Length > 0 && char.IsUpper(source[0]) && replacement.Length > 0 && char.IsLower(replacement[0]))
                return char.ToUpperInvariant(replacement[0]) + replacement[1..];
            return replacement;
        }

        string Lower(int i) => tokens[i].Text.ToLowerInvariant();
        bool HasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        // DigitWalled widens the span by one token on each side, so a word sitting next to a
        // number is also left alone.
        bool DigitWalled(int lo, int hi)
        {
            for (int x = Math.Max(0, lo - 1); x <= Math.Min(tokens.Count - 1, hi + 1); x++)
                if (HasDigit(x)) return true;
            return false;
        }
        // A neighbour behind a wall is returned as null, and Context then scores that side as 0.
        string? PrevWordInIntraDictation(int i) => i <= 0 || tokens[i - 1].WallAfter ? null : Lower(i - 1);
        string? NextWordInIntraDictation(int i) => i + 1 >= tokens.Count || tokens[i].WallAfter ? null : Lower(i + 1);
        // Seeded looks for a case-insensitive exact match of (from, to) in the ledger, scanning
        // the whole list on each call.
        bool Seeded(string from, string to) =>
            seeds.Any(s => s.Forward.ToLowerInvariant() == from.ToLowerInvariant() && s.Reverse.ToLowerInvariant() == to.ToLowerInvariant());
        // Context sums the corpus bigram counts of the word with its left and right neighbours
        // inside the same dictation.
        int Context(string w, string? left, string? right) =>
            (left == null ? 0 : corpus.Bigram(left, w)) + (right == null ? 0 : corpus.Bigram(w, right));
        // LiveAboveCeiling is true only when a ceiling is stored for the heard word and the engine
        // reports a live confidence more than 0.02 above it. With a ceiling of 0.80, a live 0.83
        // overrides the seed and a live 0.81 does not.
        bool LiveAboveCeiling(string heardKey, int i)
        {
            if (ceilings == null || !ceilings.TryGetValue(heardKey, out var ceiling)) return false;
            double? live = liveWordConfidence?.Invoke(i, tokens[i].Text);
            return live.HasValue && live.Value > ceiling + 0.02;
        }

        // From and To are inclusive token indices. They are turned into character offsets only
        // when the edits are applied.
        var edits = new List<(int From, int To, string Replacement, Verdict Verdict)>(); // token index span
        // Every lane checks this set before touching a token. This is how an earlier lane keeps a
        // later one off the same words.
        var claimed = new HashSet<int>(); // tokens already claimed by an edit
        // WELD LANE: two adjacent words may be one word the speaker meant; the swap lane never touches these spans afterward (claimed).
        RunWeldLane(tokens, corpus, seeds, excluded, edits, claimed);

        // Swap lane: each unclaimed token is weighed against its homophone group and against any
        // single-word ledger corrections taught for it.
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            string word = Lower(i);
            // Fillers, number words and user-struck words are never swapped.
            if (excluded.Contains(word) || FillerWords.Contains(word) || NumberWords.Contains(word)) continue;
            // Tokens containing a digit, or sitting next to one, are skipped, to keep numbers and
            // codes intact.
            if (HasDigit(i) || DigitWalled(i, i)) continue;

            // Candidates are the union of the token's homophone group members and the ledger
            // corrections taught for it. Ledger corrections are kept only if they differ from the
            // word, contain no space and are not number words.
            var candidates = HomophoneMap.GroupMembers.TryGetValue(word, out var g) ? g : System.Array.Empty<string>();
            var ledgerCands = seeds.Where(s => s.Forward.ToLowerInvariant() == word)
                                   .Select(s => s.Reverse.ToLowerInvariant())
                                   .Where(c => c != word && !c.Contains(' ') && !NumberWords.Contains(c));
            var cands = new HashSet<string>(candidates, System.StringComparer.Ordinal);
            foreach (var c in ledgerCands) cands.Add(c);
            if (cands.Count == 0) continue;

            string? prev = PrevWordInIntraDictation(i), next = NextWordInIntraDictation(i);
            // heardContext is the bar each candidate has to clear. Unseeded candidates must beat
            // it by SwapMargin.
            int heardContext = Context(word, prev, next);

            // bestContext starts at -1, so any seeded candidate with a context of 0 or more can
            // win.
            string? bestWord = null; int bestContext = -1; string bestSource = "";
            foreach (var cand in cands)
            {
                if (excluded.Contains(cand)) continue;
                bool seeded = Seeded(word, cand);
                // a live confidence above the stored ceiling outranks the older seed
                if (seeded && LiveAboveCeiling(word, i)) continue;
                // a single-letter token changes only on the user's own correction
                if (tokens[i].Text.Length == 1 && !seeded) continue;
                int candCtx = Context(cand, prev, next);
                if (seeded)
                {
                    // After "a" or "an", a seeded candidate must itself have been seen following
                    // that article in the corpus, or it is dropped.
                    bool afterArticle = prev == "a" || prev == "an";
                    if (afterArticle && corpus.Bigram(prev!, cand) == 0) continue;
                    if (Seeded(cand, word)) continue; // a reverse correction cancels the seed
                    // Seeded candidates replace the current best on a tie (>=), while unseeded
                    // ones below need a strictly higher context. A seed can therefore displace an
                    // equal-context unseeded pick, and among tied seeds the set's enumeration
                    // order decides.
                    if (candCtx >= bestContext) { bestWord = cand; bestContext = candCtx; bestSource = $"seeded by your correction (context {candCtx} vs {heardContext})"; }
                }
                else if (!NumberWords.Contains(cand)) // unseeded swaps never produce a number word
                {
                    // a common word never displaces another common word
                    if (CommonMass(word) && CommonMass(cand)) continue;
                    // Example: heard context 2 gives a bar of max(4, 4×2) = 8, so a candidate with
                    // context 8 qualifies and one with 7 does not.
                    if (candCtx >= SwapContextFloor && candCtx >= SwapMargin * Math.Max(1, heardContext) && candCtx > bestContext)
                        { bestWord = cand; bestContext = candCtx; bestSource = $"context {candCtx} vs {heardContext} in your own dictations"; }
                }
            }

            if (bestWord != null)
            {
                // The corpus display form supplies the stored casing, and the heard token's
                // leading capital is carried over onto it.
                string op = CapitalizedLikeSource(corpus.DisplayForm(bestWord), tokens[i].Text);
                // TAIL-ECHO ABSORPTION: where the neighbouring word is already the chosen replacement, the pair is an echo and the chosen word takes both positions.
                string bk = bestWord.ToLowerInvariant();
                // Echo to the left: when the previous token already reads as the chosen word and
                // only spaces separate the two, both collapse into one copy. "their there" with
                // "there" → "their" becomes "their", cased like the first token.
                if (i > 0 && !claimed.Contains(i-1) && Lower(i-1) == bk && !tokens[i-1].WallAfter && tokens[i-1].WhitespaceOnlyGap)
                {
                    string lop = CapitalizedLikeSource(corpus.DisplayForm(bestWord), tokens[i-1].Text);
                    edits.Add((i-1, i, lop, new Verdict(tokens[i-1].Text + " " + tokens[i].Text, lop, "swap-echo", bestSource)));
                    claimed.Add(i-1); claimed.Add(i);
                }
                else if (i + 1 < tokens.Count && !claimed.Contains(i+1) && Lower(i+1) == bk && !tokens[i].WallAfter && tokens[i].WhitespaceOnlyGap)
                {
                    // Echo to the right: this token and the following copy of the chosen word
                    // become one copy, cased like this token.
                    edits.Add((i, i + 1, op, new Verdict(tokens[i].Text + " " + tokens[i+1].Text, op, "swap-echo", bestSource)));
                    claimed.Add(i); claimed.Add(i + 1);
                }
                else
                {
                    // Plain swap of the single token.
                    edits.Add((i, i, op, new Verdict(tokens[i].Text, op, "swap", bestSource)));
                    claimed.Add(i);
                }
            }
        }

        // Learned-token, out-of-vocabulary, address, relevance and acronym lanes.
        RunAdjacencyLanes(text, tokens, corpus, seeds, excluded, edits, claimed);

        // Nothing fired, so the original string is returned without being rebuilt.
        if (edits.Count == 0) return (text, verdicts);

        var sb = new System.Text.StringBuilder(text);
        // Edits are applied from the highest token index down, so the Start offsets of earlier
        // tokens still point into unchanged text. Inserting each verdict at the front puts the
        // returned list back in left-to-right order.
        foreach (var e in edits.OrderByDescending(e => e.From))
        {
            int start = tokens[e.From].Start;
            int end = tokens[e.To].Start + tokens[e.To].Length;
            sb.Remove(start, end - start);
            sb.Insert(start, e.Replacement);
            verdicts.Insert(0, e.Verdict);
        }
        return (sb.ToString(), verdicts);
    }

    /// <summary>The consonant shape of a word: lowercase letters only, vowels and "y" dropped, repeated consonants collapsed.</summary>
    public static string ConsonantSkeleton(string w)
    {
        // ConsonantSkeleton compares each consonant with the last consonant kept, not with the
        // last character. Repeats separated by vowels also collapse: "letter" gives "ltr" and
        // "tot" gives "t".
        var sb = new System.Text.StringBuilder();
        char last = '\0';
        foreach (var c0 in w.ToLowerInvariant())
        {
            // Non-letters, vowels and y are skipped without updating last.
            if (!char.IsLetter(c0) || "aeiouy".Contains(c0) || c0 == last) continue;
            sb.Append(c0);
            last = c0;
        }
        return sb.ToString();
    }

    /// <summary>
    /// SoundsAlike requires equal syllable counts, then one of three things: identical skeletons,
    /// skeleton lengths one apart where one deleted consonant makes them equal, or equal lengths
    /// with at most one consonant swapped within a listed group. For example, "bat" and "pat" give
    /// "bt" and "pt", which differ only by b/p, so they match if their syllable counts agree.
    /// </summary>
    public static bool SoundsAlike(string heard, string target)
    {
        // FIRST GATE: the syllable counts must agree.
        if (TextCleaner.SyllableGroups(heard) != TextCleaner.SyllableGroups(target)) return false;
        var sh = ConsonantSkeleton(heard);
        var st = ConsonantSkeleton(target);
        if (sh == st) return true;
        // Example: "ltr" against "lr" matches, because dropping the t from the longer skeleton
        // leaves the shorter one.
        if (System.Math.Abs(sh.Length - st.Length) == 1)
        {
            var (longer, shorter) = sh.Length >= st.Length ? (sh, st) : (st, sh);
            for (int i = 0; i < longer.Length; i++)
                if (longer.Remove(i, 1) == shorter) return true;
            return false;
        }
        // Skeletons that differ in length by two or more never sound alike.
        if (sh.Length != st.Length) return false;
        // Same length: at most one consonant differs, and the pair must be one step apart on the voice organ.
        string[] groups = { "bp", "dt", "gkcq", "fv", "szc", "mn", "lr" };
        int diffs = 0;
        for (int i = 0; i < sh.Length; i++)
        {
            if (sh[i] == st[i]) continue;
            diffs++;
            char a = sh[i], b = st[i];
            if (!groups.Any(gs => gs.Contains(a) && gs.Contains(b))) return false;
        }
        // Any substitution outside a group has already returned false, so the count here only
        // limits how many listed-pair substitutions are allowed.
        return diffs <= 1;
    }

    /// <summary>
    /// IsRomanShaped is true for non-empty strings made only of uppercase Roman numeral letters.
    /// The acronym lane uses it to leave tokens such as "XIV" alone.
    /// </summary>
    public static bool IsRomanShaped(string w) => w.Length > 0 && w.All(c => "IVXLCDM".Contains(c));

    /// <summary>
    /// An unseeded weld candidate needs a context of at least twice max(1, the pair's heard
    /// penalty), on top of its lane's ContextFloor.
    /// </summary>
    public const int WeldMargin = 2;

    /// <summary>A real English token: English vocabulary, ordinary-word mass, or a regular inflection of either (-s/-es/-ed/-ing/-d/-er/-est on a known base, with a restored e).</summary>
    public static bool RealEnglish(string w)
    {
        // RealEnglish accepts a direct hit in any of the three word sets. Otherwise it tries
        // stripping each suffix and looks the root up, also with a restored final "e" for -ing,
        // -ed, -er and -est.
        if (EnglishWords.Set.Contains(w) || CommonWords.Set.Contains(w) || ExtendedWords.Set.Contains(w)) return true;
        var suffixes = new[] { "s", "es", "ed", "ing", "d", "er", "est" };
        foreach (var sfx in suffixes)
        {
            // The root must keep at least three characters. "cats" is tested as "cat", but "ups"
            // is skipped for "s".
            if (!w.EndsWith(sfx) || w.Length <= sfx.Length + 2) continue;
            var root = w[..^sfx.Length];
            if (EnglishWords.Set.Contains(root) || CommonWords.Set.Contains(root) || ExtendedWords.Set.Contains(root)) return true;
            if (sfx is "ing" or "ed" or "er" or "est")
            {
                // "making" has no entry for "mak", so "make" is tried instead.
                if (EnglishWords.Set.Contains(root + "e") || CommonWords.Set.Contains(root + "e") || ExtendedWords.Set.Contains(root + "e")) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// EditDistanceCapped returns cap + 1 early only when the lengths alone already differ by more
    /// than cap. Otherwise it returns AccentEnrollment.EditDistance's value on the lowercased
    /// strings, and callers compare that against the cap.
    /// </summary>
    public static int EditDistanceCapped(string a, string b, int cap)
    {
        var (x, y) = (a.ToLowerInvariant(), b.ToLowerInvariant());
        if (System.Math.Abs(x.Length - y.Length) > cap) return cap + 1;
        return AccentEnrollment.EditDistance(x.ToCharArray(), y.ToCharArray());
    }

    /// <summary>
    /// RunAdjacencyLanes runs the remaining lanes in a fixed order over the tokens the weld and
    /// swap lanes left unclaimed. It then drops edits that the contrast guard rejects. It shares
    /// the caller's edits list and claimed set.
    /// </summary>
    internal static void RunAdjacencyLanes(string text, List<Token> tokens, PersonalCorpus corpus,
        IReadOnlyList<(string Forward, string Reverse)> seeds, HashSet<string> excluded,
        List<(int From, int To, string Replacement, Verdict Verdict)> edits, HashSet<int> claimed)
    {
        string CapitalizedLikeSource(string replacement, string source)
        {
            if (source.Length > 0 && char.IsUpper(source[0]) && replacement.Length > 0 && char.IsLower(replacement[0]))
                return char.ToUpperInvariant(replacement[0]) + replacement[1..];
            return replacement;
        }

        string Lower(int i) => tokens[i].Text.ToLowerInvariant();
        bool HasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        bool DigitWalled(int lo, int hi)
        {
            for (int x = System.Math.Max(0, lo - 1); x <= System.Math.Min(tokens.Count - 1, hi + 1); x++)
                if (HasDigit(x)) return true;
            return false;
        }
        bool Seeded(string from, string to) =>
            seeds.Any(s => s.Forward.ToLowerInvariant() == from.ToLowerInvariant() && s.Reverse.ToLowerInvariant() == to.ToLowerInvariant());
        // joined to a neighbour by a dot, like a file name or an address
        bool CodeLike(int i)
        {
            // CodeLike is true when a dot sits directly after the token with a letter or digit
            // right behind it, or directly before it with a letter or digit in front. Both halves
            // of "config.json" count.
            int end = tokens[i].Start + tokens[i].Length;
            if (end < text.Length && text[end] == '.' && end + 1 < text.Length && char.IsLetterOrDigit(text[end + 1])) return true;
            int start = tokens[i].Start;
            return start > 1 && text[start - 1] == '.' && char.IsLetterOrDigit(text[start - 2]);
        }
        // the next token is the head of a dotted address
        bool PrecedesAddress(int i)
        {
            // PrecedesAddress is true when the next token is followed by a dot and a letter, so
            // "at" in "at example.com" is protected.
            if (i + 1 >= tokens.Count) return false;
            int end = tokens[i + 1].Start + tokens[i + 1].Length;
            return end < text.Length && text[end] == '.' && end + 1 < text.Length && char.IsLetter(text[end + 1]);
        }

        // Learned-token seeds go first, so the frequency-based lanes below cannot claim those
        // tokens before them.
        RunLearnedTokenLane(text, tokens, seeds, excluded, edits, claimed);
        // OUT-OF-VOCABULARY LANE: a non-word one or two edits from a clearly dominant, sound-alike word of the user's own.
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            var heard = tokens[i].Text; var hl = Lower(i);
            // Out-of-vocabulary lane gate: the heard token needs five or more letters, must not be
            // all caps, struck, next to digits, dotted, real English or a homophone member.
            if (heard.Length >= 5 && heard.All(char.IsLetter)) if (heard != heard.ToUpperInvariant() && !excluded.Contains(hl) && !DigitWalled(i, i) && !CodeLike(i) && !PrecedesAddress(i) && !RealEnglish(hl) && !HomophoneMap.GroupMembers.ContainsKey(hl))
            {
                // hf is how often the user has already dictated this exact non-word. A repeated
                // word needs a stronger rival.
                int hf = corpus.Unigram(hl);
                bool heardCaps = char.IsUpper(heard[0]);
                var adjCands = new List<(string RightWord, int R)>();
                foreach (var kv in corpus.Unigrams)
                {
                    // Corpus candidates must have a count of at least OovMinFrequency and four or
                    // more characters, be within one character of the heard length, share its
                    // first letter and differ from it.
                    if (kv.Value < OovMinFrequency || kv.Key.Length < 4 || System.Math.Abs(kv.Key.Length - hl.Length) > 1 || kv.Key[0] != hl[0] || kv.Key == hl) continue;
                    if (!kv.Key.All(char.IsLetter)) continue;
                    // A capitalised token is treated as a likely name, so it is never turned into
                    // a common word.
                    if (heardCaps && CommonWords.Set.Contains(kv.Key)) continue;
                    if (EditDistanceCapped(hl, kv.Key, 2) > 2 || !SoundsAlike(hl, kv.Key)) continue;
                    adjCands.Add((kv.Key, kv.Value));
                }
                adjCands.Sort((a, b) => b.R.CompareTo(a.R));
                if (adjCands.Count == 0) continue;
                var best = adjCands[0];
                // The top candidate must more than halve the runner-up's count. 10 against 6 is
                // ambiguous and skipped; 10 against 5 proceeds.
                if (adjCands.Count > 1 && adjCands[1].R * 2 > best.R) continue;
                // When the heard form itself has been seen more than once, the winner needs at
                // least eight times its count. For example, hf 2 requires 16.
                if (hf > 1 && best.R < 8 * hf) continue;
                var cap = CapitalizedLikeSource(corpus.DisplayForm(best.RightWord), heard);
                edits.Add((i, i, cap, new Verdict(heard, cap, "oov", $"not a word you use — \"{cap}\" appears {best.R}x in your dictations, one edit away")));
                claimed.Add(i);
            }
        }

        // addressTails holds the endings a token must be followed by, after a dot, for the
        // address-head lane to consider it.
        var addressTails = new HashSet<string>(new[] { "com", "net", "org", "co", "io", "ai", "app", "dev", "me", "info", "biz", "asia", "hk", "th", "uk", "us" }, System.StringComparer.Ordinal);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            var heard = tokens[i].Text; var hl = Lower(i);
            int e = tokens[i].Start + tokens[i].Length;
            // Address-head lane: the token has four or more letters and is immediately followed by
            // a dot. The next token starts right after that dot and is one of the listed tails.
            if (heard.Length >= 4 && heard.All(char.IsLetter) && !excluded.Contains(hl)
                && e < text.Length && text[e] == '.' && i + 1 < tokens.Count
                && tokens[i + 1].Start == e + 1 && addressTails.Contains(Lower(i + 1)))
            {
                // HEAD SPLIT: the address head is split into a known head and a misheard tail, or the previous word is the head and this token the tail.
                var headSplits = new List<(string H, string T, bool Tail)>();
                // Heads of eight or more letters are cut at every point that leaves both parts at
                // least four long. A nine-letter head yields 4+5 and 5+4.
                if (hl.Length >= 8)
                for (int cut = 4; cut <= hl.Length - 4; cut++)
                    headSplits.Add((hl[..cut], hl[cut..], true));
                // Alternatively, the previous word, separated by exactly one space, is taken as
                // the head and this whole token as the tail.
                if (i > 0 && !claimed.Contains(i-1) && tokens[i-1].Text.All(char.IsLetter) && tokens[i].Start - (tokens[i-1].Start + tokens[i-1].Length) == 1 && text[tokens[i].Start - 1] == ' ')
                    headSplits.Add((Lower(i-1), hl, false));
                (string GT, string T, string W, int F)? split = null;
                // Two splits that heal into different results make the token ambiguous, and it is
                // then left unchanged.
                bool ambiguous = false;
                foreach (var (h, tl, tail) in headSplits)
                {
                    // The head must be a word the user has used at least OovMinFrequency times,
                    // and the tail must not already be English.
                    if (h.Length < 4 || tl.Length < 4 || corpus.Unigram(h) < OovMinFrequency) continue;
                    if (RealEnglish(tl)) continue;
                    int tlF = corpus.Unigram(tl);
                    var tOk = new List<(string W, int F)>();
                    foreach (var kv in corpus.Unigrams) {
                        // Tail candidates are frequent corpus words sharing the tail's first
                        // letter, within one character of its length and one edit away.
                        if (kv.Value < OovMinFrequency || System.Math.Abs(kv.Key.Length - tl.Length) > 1 || kv.Key.Length == 0 || kv.Key[0] != tl[0] || kv.Key == tl) continue;
                        if (!kv.Key.All(char.IsLetter) || EditDistanceCapped(tl, kv.Key, 1) > 1) continue;
                        tOk.Add((kv.Key, kv.Value));
                    }
                    tOk.Sort((a, b) => b.F.CompareTo(a.F));
                    // The same dominance rules as the out-of-vocabulary lane apply to the best
                    // tail.
                    if (tOk.Count == 0 || (tOk.Count > 1 && tOk[1].F * 2 > tOk[0].F) || (tlF > 1 && tOk[0].F < 8 * tlF)) continue;
                    // The healed head-plus-tail must itself appear in the corpus at least once.
                    if (corpus.Unigram(h + tOk[0].W) < 1) continue;
                    // For an in-token split the whole head is rewritten. When the head is the
                    // previous word, only this token is replaced, by the corrected tail.
                    var gt = tail ? h + tOk[0].W : tOk[0].W;
                    if (split != null && split.Value.GT != gt) { ambiguous = true; break; }
                    split = (gt, tl, tOk[0].W, tOk[0].F);
                }
                if (!ambiguous && split != null)
                {
                    var cap = CapitalizedLikeSource(split.Value.GT, heard);
                    edits.Add((i, i, cap, new Verdict(heard, cap, "oov", $"an address of yours — its tail \"{split.Value.T}\" is not a word; \"{split.Value.W}\" appears {split.Value.F}x in your dictations, one edit away, and the healed address is in your History")));
                    claimed.Add(i);
                }
            }
        }

        // RELEVANCE LANE: a capitalised non-word the user never used and the checker does not know takes an established name of the same consonant shape.
        for (int i = 0; i < tokens.Count; i++)
        {
            // Relevance lane: a capitalised, unknown, never-dictated token is mapped onto an
            // established name.
            if (claimed.Contains(i)) continue;
            var heard = tokens[i].Text; var hl = Lower(i);
            // Besides the out-of-vocabulary gates, the token must have a corpus count of 0, must
            // not be common, and must not be known to KnownToChecker. When no checker is set, that
            // last test counts as not known.
            if (heard.Length >= 5 && heard.All(char.IsLetter) && heard != heard.ToUpperInvariant() && char.IsUpper(heard[0]) && !excluded.Contains(hl) && !DigitWalled(i, i) && !CodeLike(i) && !PrecedesAddress(i) && !RealEnglish(hl) && !CommonWords.Set.Contains(hl) && corpus.Unigram(hl) == 0 && !(KnownToChecker?.Invoke(heard) ?? false) && !HomophoneMap.GroupMembers.ContainsKey(hl))
            {
                var skel = ConsonantSkeleton(hl);
                // A skeleton under two consonants is too short to compare meaningfully, so the
                // token is left alone.
                if (skel.Length >= 2)
                {
                    var matches = new List<(string W, int F)>();
                    foreach (var kv in EstablishedTargets)
                    {
                        var w = kv.Key; var cor = kv.Value;
                        // Targets shorter than five characters, common words and the heard word
                        // itself are never proposed.
                        if (w.Length < 5 || CommonWords.Set.Contains(w) || w == hl) continue;
                        int f = System.Math.Max(corpus.Unigram(w), LedgerUseCount.TryGetValue(w, out var d) ? d : 0);
                        // Target and heard token must have consonant skeletons within one edit of
                        // each other.
                        if (f < OovMinFrequency || EditDistanceCapped(skel, ConsonantSkeleton(w), 1) > 1) continue;
                        // The dictionary value, not the key, is what gets proposed.
                        matches.Add((cor, f));
                    }
                    if (matches.Count == 0) continue;
                    matches.Sort((a, b) => b.F.CompareTo(a.F));
                    // As elsewhere, the leading frequency must more than double the runner-up's,
                    // or no edit is made.
                    if (matches.Count > 1 && matches[1].F * 2 > matches[0].F) continue;
                    var proposal = matches[0].W;
                    // The proposal is inserted as stored, without copying the heard
                    // capitalisation.
                    edits.Add((i, i, proposal, new Verdict(heard, proposal, "relevance", $"not a word you use and not one the checker knows — \"{proposal}\" is a name you use ({matches[0].F}x) with the same consonant shape")));
                    claimed.Add(i);
                }
            }
        }

        // ACRONYM LANE: an all-caps token one edit from a frequent acronym the user has taught by correction.
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            var heard = tokens[i].Text; var hl = Lower(i);
            // Only 2–6 character all-caps tokens qualify. The lowercase comparison rejects tokens
            // that have no cased letters at all.
            if (heard.Length < 2 || heard.Length > 6 || heard != heard.ToUpperInvariant() || heard == heard.ToLowerInvariant()) continue;
            // Struck, digit-adjacent and Roman-numeral-shaped tokens are skipped.
            if (!heard.All(char.IsLetter) || IsRomanShaped(heard) || excluded.Contains(hl) || DigitWalled(i, i)) continue;

            var matches = new List<(string W, int F)>();
            foreach (var kv in corpus.Acronyms)
            {
                var w = kv.Key; var f = kv.Value;
                // Corpus acronyms compared here are case-sensitive and must have at least
                // AcronymMinFrequency uses and a length within one of the heard token.
                if (f < AcronymMinFrequency || w == heard || System.Math.Abs(w.Length - heard.Length) > 1) continue;
                if (EditDistanceCapped(heard, w, 1) > 1) continue;
                matches.Add((w, f));
            }
            matches.Sort((a, b) => b.F.CompareTo(a.F));
            if (matches.Count == 0) continue;
            if (matches.Count > 1 && matches[1].F * 2 > matches[0].F) continue;

            var (proposal, pF) = matches[0];
            int heardF = corpus.AcronymCount(heard);
            // The acronym lane fires only on a taught correction with no reverse seed, when the
            // proposal is used at least twice as often as max(1, heard count). A heard count of 3
            // requires 6.
            bool seeded = Seeded(heard, proposal) && !Seeded(proposal, heard) && pF >= 2 * System.Math.Max(1, heardF);
            if (!seeded) continue;
            var source = $"seeded by your correction — \"{proposal}\" appears {pF}x, \"{heard}\" {heardF}x";
            // Echo handling mirrors the swap lane, but it compares the neighbour with the proposal
            // case-sensitively.
            if (i > 0 && !claimed.Contains(i - 1) && tokens[i-1].Text == proposal && !tokens[i-1].WallAfter && tokens[i-1].WhitespaceOnlyGap)
                { edits.Add((i-1, i, proposal, new Verdict(tokens[i-1].Text + " " + heard, proposal, "acronym-echo", source))); claimed.Add(i-1); claimed.Add(i); }
            else if (i + 1 < tokens.Count && !claimed.Contains(i+1) && tokens[i+1].Text == proposal && !tokens[i].WallAfter && tokens[i].WhitespaceOnlyGap)
                { edits.Add((i, i+1, proposal, new Verdict(heard + " " + tokens[i+1].Text, proposal, "acronym-echo", source))); claimed.Add(i); claimed.Add(i+1); }
            else
                { edits.Add((i, i, proposal, new Verdict(heard, proposal, "acronym", source))); claimed.Add(i); }
        }

        // CONTRAST GUARD: a letter-run edit is dropped when its replacement also appears elsewhere in the text, separated from the edit by a contrast word; its tokens are released.
        var contrastWords = new HashSet<string>(new[] { "or", "vs", "versus", "and", "not" }, System.StringComparer.Ordinal);
        // HeardSpanContrasts applies only to edits that PersonalCorpusStore.LetterRunPair accepts.
        // It looks for another token exactly equal to the replacement outside the edit span, with
        // a contrast word among the tokens strictly between them, as in a sentence weighing one
        // form against the other.
        bool HeardSpanContrasts((int From, int To, string Replacement, Verdict Verdict) edit) {
            if (!PersonalCorpusStore.LetterRunPair(edit.Verdict.From, edit.Verdict.To)) return false;
            string replacement = edit.Verdict.To;
            for (int j = 0; j < tokens.Count; j++)
            {
                if (tokens[j].Text != replacement || (j >= edit.From && j <= edit.To)) continue;
                // lo and hi bound the tokens strictly between the edit span and the matching token
                // j, on whichever side j lies.
                var (lo, hi) = j < edit.From ? (j + 1, edit.From) : (edit.To + 1, j);
                // On a match, the edit's tokens are unclaimed and the edit is dropped. The
                // predicate changes claimed as a side effect of RemoveAll.
                for (int k = lo; k < hi; k++)
                    if (contrastWords.Contains(tokens[k].Text.ToLowerInvariant()))
                    { foreach (int m in Enumerable.Range(edit.From, edit.To - edit.From + 1)) claimed.Remove(m); return true; }
            }
            return false;
        }
        // No lane runs after this in Adjudicate, so released tokens simply keep their heard text.
        edits.RemoveAll(HeardSpanContrasts);
    }

    /// <summary>
    /// Minimum weld context per lane: 2 for Exact and 3 for every other lane.
    /// </summary>
    public static int ContextFloor(HomophoneMap.Lane lane) => lane == HomophoneMap.Lane.Exact ? 2 : 3;
    /// <summary>
    /// PriorFloor sets the minimum unigram count for a weld based only on usage, with no context.
    /// It is null for lanes that may never weld on usage alone.
    /// </summary>
    public static int? PriorFloor(HomophoneMap.Lane lane) => lane switch
    {
        HomophoneMap.Lane.Exact => 5,
        HomophoneMap.Lane.Reduced => 8,
        HomophoneMap.Lane.LetterConcat => 8,
        _ => null,
    };
    /// <summary>True when the candidate is the two parts joined, either directly or with one doubled letter reduced to one.</summary>
    public static bool CollapsedConcatenation(string p1, string p2, string cand)
    {
        // CollapsedConcatenation tries each doubled letter in turn. "ab" + "bc" matches both
        // "abbc" and "abc".
        var current = p1 + p2;
        if (current == cand) return true;
        for (int i = 0; i + 1 < current.Length; i++)
            if (current[i] == current[i + 1] && current.Remove(i, 1) == cand) return true;
        return false;
    }
    /// <summary>
    /// LaneName supplies the suffix of the "weld-…" lane name shown in a Verdict.
    /// </summary>
    private static string LaneName(HomophoneMap.Lane lane) => lane switch { HomophoneMap.Lane.Exact => "exact", HomophoneMap.Lane.Reduced => "reduced", HomophoneMap.Lane.LetterConcat => "letter", _ => "compound" };

    /// <summary>
    /// RunWeldLane walks adjacent token pairs. It weighs each pair's listed segmentation candidates
    /// on context, seed or usage, and replaces both tokens with the winner.
    /// </summary>
    internal static void RunWeldLane(List<Token> tokens, PersonalCorpus corpus,
        IReadOnlyList<(string Forward, string Reverse)> seeds, HashSet<string> excluded,
        List<(int From, int To, string Replacement, Verdict Verdict)> edits, HashSet<int> claimed)
    {
        string CapitalizedLikeSource(string replacement, string source)
        {
            if (source.Length > 0 && char.IsUpper(source[0]) && replacement.Length > 0 && char.IsLower(replacement[0]))
                return char.ToUpperInvariant(replacement[0]) + replacement[1..];
            return replacement;
        }

        string Lower(int i) => tokens[i].Text.ToLowerInvariant();
        bool HasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        bool DigitWalled(int lo, int hi)
        {
            for (int x = Math.Max(0, lo - 1); x <= Math.Min(tokens.Count - 1, hi + 1); x++)
                if (HasDigit(x)) return true;
            return false;
        }
        string? PrevWordInIntraDictation(int i) => i <= 0 || tokens[i - 1].WallAfter ? null : Lower(i - 1);
        string? NextWordInIntraDictation(int i) => i + 1 >= tokens.Count || tokens[i].WallAfter ? null : Lower(i + 1);
        bool Seeded(string from, string to) =>
            seeds.Any(s => s.Forward.ToLowerInvariant() == from.ToLowerInvariant() && s.Reverse.ToLowerInvariant() == to.ToLowerInvariant());
        int Context(string w, string? left, string? right) =>
            (left == null ? 0 : corpus.Bigram(left, w)) + (right == null ? 0 : corpus.Bigram(w, right));
        // PairContext scores a two-word span by its outer bigrams only: left neighbour with the
        // first word and last word with the right neighbour.
        int PairContext(string first, string last, string? left, string? right) =>
            (left == null ? 0 : corpus.Bigram(left, first)) + (right == null ? 0 : corpus.Bigram(last, right));

        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            // A pair is skipped if either of its tokens is already claimed.
            if (claimed.Contains(i) || claimed.Contains(i + 1)) continue;
            if (tokens[i].WallAfter || !tokens[i].WhitespaceOnlyGap) continue; // a real gap only, never across dictations
            // DigitWalled covers one extra token on each side of the pair.
            if (DigitWalled(i, i + 1)) continue;
            string f1 = Lower(i), f2 = Lower(i + 1);
            if (excluded.Contains(f1) || excluded.Contains(f2) || FillerWords.Contains(f1) || FillerWords.Contains(f2)) continue;
            string key = f1 + " " + f2;
            // Segmentations is keyed by the two lowercased words joined by a single space.
            if (!HomophoneMap.Segmentations.TryGetValue(key, out var cands)) continue;
            string? left = PrevWordInIntraDictation(i), right = NextWordInIntraDictation(i + 1);
            // the pair's own phrase counts are discounted from its context
            int idiom = (left == null ? 0 : corpus.PhraseLeftCount(left, key)) + (right == null ? 0 : corpus.PhraseRightCount(key, right));
            // heardPenalty is the pair's outer context minus its phrase counts, floored at 0. A
            // pair seen often as an idiom is not held against the weld.
            int heardPenalty = Math.Max(0, PairContext(f1, f2, left, right) - idiom);
            (string Text, HomophoneMap.Lane Lane, int Ctx, string Reason)? best = null;
            foreach (var (cand, lane) in cands)
            {
                // Candidates equal to either heard word, or struck by the user, are ignored.
                if (cand == f1 || cand == f2 || excluded.Contains(cand)) continue;
                int candCtx = Context(cand, left, right);
                if (Seeded(key, cand))
                {
                    // A seed wins on ties and bypasses the floors, unless a reverse seed cancels
                    // it. The continue keeps a seeded candidate out of the unseeded tests.
                    if (!Seeded(cand, key) && candCtx >= (best?.Ctx ?? -1)) best = (cand, lane, candCtx, $"seeded by your correction (context {candCtx} vs {heardPenalty})");
                    continue;
                }
                // Example: Exact lane, heard penalty 1, candidate context 2 passes both 2 ≥ 2 and
                // 2 ≥ 2 × 1.
                if (candCtx >= ContextFloor(lane) && candCtx >= WeldMargin * Math.Max(1, heardPenalty))
                {
                    if (candCtx > (best?.Ctx ?? -1)) best = (cand, lane, candCtx, $"context {candCtx} vs {heardPenalty} in your own dictations");
                }
                else if (candCtx == 0 && heardPenalty == 0)
                {
                    // The prior-only branch applies only when neither side has any context.
                    var floor = PriorFloor(lane);
                    // It is skipped for lanes without a prior floor, when all three words are
                    // common, or when the candidate is just the two words run together.
                    if (floor is not { } f || (CommonMass(f1) && CommonMass(f2) && CommonMass(cand)) || CollapsedConcatenation(f1, f2, cand)) continue;
                    int candU = corpus.Unigram(cand), pairU = corpus.Bigrams.GetValueOrDefault(key);
                    // Example: Exact floor 5, candidate count 6, pair count 2 gives 6 ≥ 5 and 6 ≥
                    // 4, so the weld fires. This branch never overrides a best already found.
                    if (candU >= f && candU >= 2 * Math.Max(1, pairU) && best == null)
                        best = (cand, lane, 0, $"your usage: \"{cand}\" {candU}x vs \"{key}\" {pairU}x");
                }
            }
            if (best is { } pick)
            {
                // The weld takes the first token's capitalisation.
                var replacement = CapitalizedLikeSource(corpus.DisplayForm(pick.Text), tokens[i].Text);
                var source = tokens[i].Text + " " + tokens[i + 1].Text;
                edits.Add((i, i + 1, replacement, new Verdict(source, replacement, "weld-" + LaneName(pick.Lane), pick.Reason)));
                claimed.Add(i); claimed.Add(i + 1);
                i++; // the tokens just replaced by a weld may not also swap on their own
            }
        }
    }

    /// <summary>Same breath, generously: letters and digits only, both at least 8 long and within 2 in length, syllable counts within one, and at most two edits apart.</summary>
    public static bool SameBreathToken(string token, string learned)
    {
        // Identical strings, ignoring case, match at once, even when short.
        string a = token.ToLowerInvariant(), b = learned.ToLowerInvariant();
        if (a == b) return true;
        // Punctuation such as dots and hyphens is removed before the length, syllable and distance
        // checks.
        string ca = new string(a.Where(char.IsLetterOrDigit).ToArray());
        string cb = new string(b.Where(char.IsLetterOrDigit).ToArray());
        // Both cleaned forms need eight or more characters and may differ by at most two in
        // length.
        if (ca.Length < 8 || cb.Length < 8 || Math.Abs(ca.Length - cb.Length) > 2) return false;
        if (Math.Abs(TextCleaner.SyllableGroups(ca) - TextCleaner.SyllableGroups(cb)) > 1) return false;
        // Example: two ten-letter forms with equal syllable counts and two substitutions apart
        // count as the same breath.
        return EditDistanceCapped(ca, cb, 2) <= 2;
    }

    /// <summary>Token-level seed lane: a heard token, or a '.'/'-' separated run of tokens, that is the same breath as a learned token correction takes the taught form; a trailing possessive is carried over.</summary>
    internal static void RunLearnedTokenLane(string text, List<Token> tokens,
        IReadOnlyList<(string Forward, string Reverse)> seeds, HashSet<string> excluded,
        List<(int From, int To, string Replacement, Verdict Verdict)> edits, HashSet<int> claimed)
    {
        bool HasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        bool DigitWalled(int lo, int hi)
        {
            for (int x = Math.Max(0, lo - 1); x <= Math.Min(tokens.Count - 1, hi + 1); x++)
                if (HasDigit(x)) return true;
            return false;
        }

        // RunLearnedTokenLane tries each single-token ledger pair at every start position whose
        // span of tokens is entirely unclaimed.
        foreach (var pair in seeds)
        {
            // Pairs whose heard side contains a space, or that VoiceProfileLedger.LearnedTokenPair
            // rejects, are skipped.
            if (pair.Forward.Contains(' ') || !VoiceProfileLedger.LearnedTokenPair(pair.Forward, pair.Reverse)) continue;
            if (string.Equals(pair.Forward, pair.Reverse, System.StringComparison.OrdinalIgnoreCase)) continue;
            // a correction taught back the other way cancels the seed
            if (seeds.Any(s => s.Forward.Equals(pair.Reverse, System.StringComparison.OrdinalIgnoreCase) && s.Reverse.Equals(pair.Forward, System.StringComparison.OrdinalIgnoreCase))) continue;
            // The number of tokens to match is the number of '.'/'-' separated pieces in the heard
            // form. "foo.bar-baz" spans three tokens.
            int span = pair.Forward.Split(new[] { '.', '-' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            // A heard form made only of separators yields zero pieces and is skipped.
            if (span < 1) continue;
            for (int start = 0; start + span <= tokens.Count; start++)
            {
                int end = start + span - 1;
                if (Enumerable.Range(start, span).Any(claimed.Contains)) continue;
                // heard is the original text from the first token's start to the last token's end,
                // separators included.
                string heard = text.Substring(tokens[start].Start, tokens[end].Start + tokens[end].Length - tokens[start].Start);
                string suffix = "";
                foreach (var possessive in new[] { "'s", "\u2019s" })
                {
                    // A possessive on the heard text is split off and re-attached to the
                    // replacement, unless the taught heard form already ends in one.
                    if (heard.ToLowerInvariant().EndsWith(possessive) && !pair.Forward.ToLowerInvariant().EndsWith(possessive))
                    {
                        suffix = heard[^possessive.Length..];
                        heard = heard[..^possessive.Length];
                        break;
                    }
                }
                // Spans containing whitespace are rejected, so only tokens joined by punctuation
                // can match a multi-piece seed.
                if (heard.Any(char.IsWhiteSpace) || !SameBreathToken(heard, pair.Forward)) continue;
                // The exclusion list is checked only against the first token of the span.
                if (excluded.Contains(tokens[start].Text.ToLowerInvariant()) || DigitWalled(start, end)) continue;
                string replacement = pair.Reverse + suffix;
                edits.Add((start, end, replacement, new Verdict(heard + suffix, replacement, "token-seed", "seeded by your repeated correction")));
                // Every token of the span is claimed, so overlapping starts for this pair and for
                // later pairs are skipped.
                foreach (int t in Enumerable.Range(start, span)) claimed.Add(t);
            }
        }
    }
}
