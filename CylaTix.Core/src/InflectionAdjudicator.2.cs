/*
 * Rewrites dictated text by splitting it into word tokens with character offsets, then running
 * correction lanes in a fixed order: weld of adjacent pairs, single-word swap, then OOV, relevance
 * and acronym. Every lane appends (Lo, Hi, replacement, Verdict) edits to one shared list and
 * records token indices in one shared claimed set, skipping tokens an earlier lane already took,
 * so no two edits share a token. Scores come from the passed corpus counts and the ledger of
 * (From, To) corrections. Once all lanes finish, the edits are spliced into the text from the last
 * span backwards, and the verdicts come back in text order. The relevance lane also reads the
 * static KnownToChecker and EstablishedTargets.
 */
using System.Text;

namespace CylaTix.Core;

/// <summary>
/// InflectionAdjudicator — rewrites dictated words against the speaker's own corpus and correction ledger.
/// Lanes: weld (two words that are one), swap (homophone or seeded correction), OOV, relevance (consonant shape
/// of an established name) and acronym. Every edit carries a <see cref="Verdict"/> with its reason.
/// </summary>
public static class InflectionAdjudicator
{
    /// <summary>
    /// From is the replaced span's original text, with a two-token span joined by one space; To is
    /// the inserted text; Lane is a tag such as "swap", "oov" or "weld-exact".
    /// </summary>
    public sealed record Verdict(string From, string To, string Lane, string Reason);

    /// <summary>
    /// Start and Length are character offsets into the scanned text. For every token but the last,
    /// WallAfter and WhitespaceOnlyGap are exact opposites, because the gap to the next token is
    /// never empty. The last token gets WallAfter true and WhitespaceOnlyGap false.
    /// </summary>
    public sealed class Token
    {
        public string Text = "";
        public int Start, Length;
        public bool WallAfter;
        public bool WhitespaceOnlyGap;
    }

    /// <summary>
    /// An unseeded swap needs a context score of at least this, and at least SwapMargin times the
    /// heard word's own score.
    /// </summary>
    public const int SwapContextFloor = 4;
    public const int SwapMargin = 4;
    /// <summary>
    /// A corpus word must occur at least this many times to be offered as an OOV replacement.
    /// </summary>
    public const int OovMinFrequency = 3;
    /// <summary>
    /// A corpus acronym must occur at least this many times to be offered as an acronym
    /// replacement.
    /// </summary>
    public const int AcronymMinFrequency = 3;

    /// <summary>
    /// Word characters are letters, digits, and straight or curly apostrophes; everything else
    /// separates tokens. Example: "Hi, there\nyou" gives Hi(0,2), there(4,5) and you(10,3); Hi has
    /// a wall because of the comma, there has one because of the line break, and you is last.
    /// </summary>
    public static List<Token> Scan(string text)
    {
        var tokens = new List<Token>();
        int? start = null;
        for (int i = 0; i <= text.Length; i++)
        {
            // At i == text.Length the position counts as a non-word character, which flushes a
            // token that runs to the end of the text.
            bool isWord = i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '\'' || text[i] == '’');
            if (isWord) start ??= i;
            else if (start is { } s) { tokens.Add(new Token { Text = text[s..i], Start = s, Length = i - s }); start = null; }
        }
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            var gap = text[(tokens[i].Start + tokens[i].Length)..tokens[i + 1].Start];
            // A gap of spaces or tabs only lets the two neighbours count as one phrase.
            tokens[i].WhitespaceOnlyGap = gap.All(c => char.IsWhiteSpace(c) && c != '\n' && c != '\r');
            // Any punctuation or line break in the gap is a wall, so lookups of the left and right
            // word stop there.
            tokens[i].WallAfter = gap.Any(c => !char.IsWhiteSpace(c)) || gap.Any(c => c == '\n' || c == '\r');
        }
        // The last token has no following gap, so it always ends at a wall.
        if (tokens.Count > 0) { tokens[^1].WallAfter = true; tokens[^1].WhitespaceOnlyGap = false; }
        return tokens;
    }

    /// <summary>
    /// An unseeded weld needs a score at least this many times the split pair's observed score.
    /// </summary>
    public const int WeldMargin = 2;

    // Fillers: hesitation sounds, not words — never welded, never swapped.
    public static readonly HashSet<string> FillerWords = new(StringComparer.Ordinal) { "uh", "um", "er", "ah", "mm", "hmm", "mhm" };

    // A word is common mass when the common lexicon holds it, or holds its stem before an apostrophe.
    public static bool CommonMass(string w)
    {
        // Example: "dog's" is not in the set itself, so its stem "dog" before the apostrophe is
        // checked instead.
        if (CommonWords.Set.Contains(w)) return true;
        int i = w.IndexOfAny(new[] { '\'', '’' });
        // Requiring i > 0 keeps a leading apostrophe from producing an empty stem.
        return i > 0 && CommonWords.Set.Contains(w[..i]); // the possessive/clitic rides its word
    }

    /// <summary>
    /// The swap lane skips heard words in this set, and neither seeded nor unseeded swaps may
    /// produce one.
    /// </summary>
    public static readonly HashSet<string> NumberWords = new(StringComparer.Ordinal) { "zero","one","two","three","four","five","six","seven","eight","nine","ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen","twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety","hundred","thousand","million","billion","oh" };

    /// <summary>
    /// When set, the relevance lane leaves alone any word for which this returns true; when null,
    /// nothing is skipped this way.
    /// </summary>
    public static Func<string, bool>? KnownToChecker;
    /// <summary>
    /// The relevance lane compares each key against the lowercased token and inserts the value
    /// unchanged as the replacement.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EstablishedTargets = new Dictionary<string, string>();

    public static readonly IReadOnlyDictionary<string, HashSet<string>> TechCollocationEvidence = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
    {
        ["cache"] = new HashSet<string>(StringComparer.Ordinal) { "aware", "hit", "hits", "line", "lines", "layer", "memory", "lookup", "lookups", "invalidation", "coherence", "eviction", "warm", "cold", "friendly", "size", "level", "levels", "flush", "store", "entry", "entries", "dataset", "datasets", "disk", "benchmark", "benchmarks", "miss", "misses" }
    };

    public static readonly HashSet<string> CacheLiveVoter = new(StringComparer.Ordinal) { "dataset", "datasets", "lookup", "lookups", "eviction", "invalidation", "coherence", "benchmark", "benchmarks" };

    /// <summary>
    /// Runs every lane over a single token list and applies the combined edits. The ledger seeds
    /// corrections, exclusions are words never touched, and ceilings with liveWordConfidence let a
    /// confidently heard word resist its seed.
    /// </summary>
    public static (string Text, List<Verdict> Verdicts) Adjudicate(string text, PersonalCorpus corpus, IReadOnlyList<(string From, string To)>? ledger = null,
                                                                  ISet<string>? exclusions = null, IReadOnlyDictionary<string, double>? ceilings = null,
                                                                  Func<int, string, double?>? liveWordConfidence = null)
    {
        IReadOnlyList<(string From, string To)> seeds = ledger ?? Array.Empty<(string From, string To)>();
        var verdicts = new List<Verdict>();
        // Without any corpus unigrams and with no seeds, no lane could score anything, so the text
        // comes back unchanged.
        if (string.IsNullOrEmpty(text) || (corpus.Unigrams.Count == 0 && seeds.Count == 0)) return (text, verdicts);
        var tokens = Scan(text);
        if (tokens.Count == 0) return (text, verdicts);
        // Exclusions are lowercased because every lane compares them against lowercased token
        // text.
        var excluded = new HashSet<string>((exclusions ?? new HashSet<string>()).Select(e => e.ToLowerInvariant()), StringComparer.Ordinal);

        // Only raises the first letter, when the source is capitalised and the replacement starts
        // lowercase; example "Their" → "there" gives "There". It never lowers a letter.
        string CapitalizedLikeSource(string replacement, string source)
            => source.Length > 0 && char.IsUpper(source[0]) && replacement.Length > 0 && char.IsLower(replacement[0])
                ? char.ToUpperInvariant(replacement[0]) + replacement[1..] : replacement;
        string word(int i) => tokens[i].Text.ToLowerInvariant();
        bool hasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        // Looks at the span plus one token on either side, clamped to the list, so a word next to
        // a number is left alone.
        bool aroundHasDigit(int lo, int hi)
        {
            for (int k = Math.Max(0, lo - 1); k <= Math.Min(tokens.Count - 1, hi + 1); k++)
                if (hasDigit(k)) return true;
            return false;
        }
        // Returns null across a wall, so bigrams never reach across punctuation or a line break.
        string? leftWord(int i) => i <= 0 || tokens[i - 1].WallAfter ? null : word(i - 1);
        string? rightWord(int i) => i + 1 >= tokens.Count || tokens[i].WallAfter ? null : word(i + 1);
        bool seeded(string from, string to)
            => seeds.Any(s => s.From.ToLowerInvariant() == from.ToLowerInvariant() && s.To.ToLowerInvariant() == to.ToLowerInvariant());
        // Sums the corpus bigram counts of w with its left and right neighbours; a missing
        // neighbour adds zero.
        int context(string w, string? left, string? right)
            => (left == null ? 0 : corpus.Bigram(left, w)) + (right == null ? 0 : corpus.Bigram(w, right));
        // The recogniser heard this word above its known ceiling: a seeded correction does not override it.
        bool confidentAboveCeiling(string heardKey, int i)
        {
            // Words without a recorded ceiling never block their seed.
            if (ceilings == null || !ceilings.TryGetValue(heardKey, out var ceiling)) return false;
            double? live = liveWordConfidence?.Invoke(i, tokens[i].Text);
            // Example: ceiling 0.80 with live 0.83 is above 0.82, so the seed is blocked; live
            // 0.81 lets it through.
            return live is { } c && c > ceiling + 0.02;
        }

        var edits = new List<(int Lo, int Hi, string NewText, Verdict Verdict)>();
        var claimed = new HashSet<int>();
        // Weld runs first, so a pair already welded is not considered again by the swap lane.
        RunWeldLane(tokens, corpus, seeds, excluded, edits, claimed);

        // ─── SWAP lane: homophone group members and seeded corrections, judged by the speaker's own bigrams ───
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            string w = word(i);
            // Hesitation sounds, number words, and tokens with or beside digits are not swapped.
            if (excluded.Contains(w) || FillerWords.Contains(w) || NumberWords.Contains(w) || hasDigit(i) || aroundHasDigit(i, i)) continue;
            IReadOnlyList<string> members = HomophoneMap.GroupMembers.TryGetValue(w, out var group) ? group : Array.Empty<string>();
            // Seed targets equal to the heard word, containing a space, or in NumberWords are
            // dropped.
            var seededTargets = seeds.Where(s => s.From.ToLowerInvariant() == w).Select(s => s.To.ToLowerInvariant())
                                     .Where(c => c != w && !c.Contains(' ') && !NumberWords.Contains(c));
            var candidates = new HashSet<string>(members, StringComparer.Ordinal);
            foreach (var c in seededTargets) candidates.Add(c);
            if (candidates.Count == 0) continue;

            string? left = leftWord(i), right = rightWord(i);
            // The heard word's own context score, the baseline each candidate must beat.
            int observed = context(w, left, right);
            (string Cand, int Score, string Why)? best = null;
            foreach (var cand in candidates)
            {
                if (excluded.Contains(cand)) continue;
                bool isSeeded = seeded(w, cand);
                // A word heard above its known ceiling keeps its form against a seed, though it
                // can still win an unseeded swap.
                if (isSeeded && confidentAboveCeiling(w, i)) continue;
                // One-letter tokens change only through a seed.
                if (tokens[i].Text.Length == 1 && !isSeeded) continue;
                int score = context(cand, left, right);
                if (isSeeded)
                {
                    bool articleLeft = left is "a" or "an";
                    // After "a" or "an", a seed applies only if the speaker has said the article
                    // before that target at least once.
                    if (articleLeft && corpus.Bigram(left!, cand) == 0) continue;
                    // A ledger holding the correction in both directions cancels the seed.
                    if (seeded(cand, w)) continue;
                    // A seeded candidate needs no floor and wins ties with >=, so even a score of
                    // zero is picked when nothing better exists.
                    if (score >= (best?.Score ?? -1)) best = (cand, score, $"seeded by your correction (context {score} vs {observed})");
                }
                else
                {
                    if (NumberWords.Contains(cand)) continue;
                    // Two common words are never swapped for each other on context alone.
                    if (CommonMass(w) && CommonMass(cand)) continue;
                    // Example: observed 0 needs a score of at least 4; observed 3 needs at least
                    // 12.
                    if (score >= SwapContextFloor && score >= SwapMargin * Math.Max(1, observed) && score > (best?.Score ?? -1))
                        best = (cand, score, $"context {score} vs {observed} in your own dictations");
                }
            }
            if (best is not { } pick) continue;

            string display = CapitalizedLikeSource(corpus.DisplayForm(pick.Cand), tokens[i].Text);
            string target = pick.Cand.ToLowerInvariant();
            // When the neighbour before is already the target, as in "there their" with their →
            // there, both tokens collapse into a single "there" instead of doubling it.
            if (i > 0 && !claimed.Contains(i - 1) && word(i - 1) == target && !tokens[i - 1].WallAfter && tokens[i - 1].WhitespaceOnlyGap)
            {
                string echo = CapitalizedLikeSource(corpus.DisplayForm(pick.Cand), tokens[i - 1].Text);
                edits.Add((i - 1, i, echo, new(tokens[i - 1].Text + " " + tokens[i].Text, echo, "swap-echo", pick.Why)));
                claimed.Add(i - 1); claimed.Add(i);
            }
            else if (i + 1 < tokens.Count && !claimed.Contains(i + 1) && word(i + 1) == target && !tokens[i].WallAfter && tokens[i].WhitespaceOnlyGap)
            {
                edits.Add((i, i + 1, display, new(tokens[i].Text + " " + tokens[i + 1].Text, display, "swap-echo", pick.Why)));
                claimed.Add(i); claimed.Add(i + 1);
            }
            else
            {
                edits.Add((i, i, display, new(tokens[i].Text, display, "swap", pick.Why)));
                claimed.Add(i);
            }
        }

        // The remaining lanes see only tokens the weld and swap lanes left unclaimed.
        RunAdjacencyLanes(text, tokens, corpus, seeds, excluded, edits, claimed);

        if (edits.Count == 0) return (text, verdicts);

        var spanBuilder = new StringBuilder(text);
        // Splicing from the highest Lo down keeps the offsets of earlier tokens valid. Inserting
        // each verdict at the front puts the verdicts back in ascending text order.
        foreach (var (lo, hi, nw, verdict) in edits.OrderByDescending(e => e.Lo))
        {
            int start = tokens[lo].Start, end = tokens[hi].Start + tokens[hi].Length;
            spanBuilder.Remove(start, end - start); spanBuilder.Insert(start, nw);
            verdicts.Insert(0, verdict);
        }
        return (spanBuilder.ToString(), verdicts);
    }

    /// <summary>
    /// Keeps letters other than aeiouy and drops a consonant equal to the last one kept, even
    /// across vowels. Example: "katherine" → "kthrn", "anna" → "n".
    /// </summary>
    public static string ConsonantSkeleton(string w)
    {
        var sk = new StringBuilder(); char prev = '\0';
        foreach (var c in w.ToLowerInvariant())
            if (char.IsLetter(c) && !"aeiouy".Contains(c) && c != prev) { sk.Append(c); prev = c; }
        return sk.ToString();
    }

    /// <summary>
    /// Acronym-shaped tokens made only of these capitals are left to read as numerals.
    /// </summary>
    public static bool IsRomanShaped(string w) => w.Length > 0 && w.All(c => "IVXLCDM".Contains(c));

    /// <summary>
    /// Also accepts inflected forms whose stem is listed. Every matching suffix is tried: "boxes"
    /// checks "boxe" and then "box". The length guard keeps stems at three letters or more. For
    /// "ing", "ed", "er" and "est" a restored "e" is also tried, so "baking" passes through "bake".
    /// </summary>
    public static bool RealEnglish(string w)
    {
        if (EnglishWords.Set.Contains(w) || CommonWords.Set.Contains(w) || ExtendedWords.Set.Contains(w)) return true;
        foreach (var suf in new[] { "s", "es", "ed", "ing", "d", "er", "est" })
            if (w.EndsWith(suf) && w.Length > suf.Length + 2)
            {
                var stem = w[..^suf.Length];
                if (EnglishWords.Set.Contains(stem) || CommonWords.Set.Contains(stem) || ExtendedWords.Set.Contains(stem)) return true;
                if (suf is "ing" or "ed" or "er" or "est" && (EnglishWords.Set.Contains(stem + "e") || CommonWords.Set.Contains(stem + "e") || ExtendedWords.Set.Contains(stem + "e"))) return true;
            }
        return false;
    }

    public static int EditDistanceCapped(string a, string b, int cap)
    {
        a = a.ToLowerInvariant(); b = b.ToLowerInvariant();
        // Lengths further apart than cap give cap + 1 at once; otherwise the full distance is
        // returned unclamped, so callers compare with <= cap.
        if (Math.Abs(a.Length - b.Length) > cap) return cap + 1;
        return AccentEnrollment.EditDistance(a.ToCharArray(), b.ToCharArray());
    }

    /// <summary>
    /// Runs OOV, relevance and acronym in that order on unclaimed tokens, then withdraws letter-run
    /// edits that a contrast word shows were meant.
    /// </summary>
    internal static void RunAdjacencyLanes(string text, List<Token> tokens, PersonalCorpus corpus, IReadOnlyList<(string From, string To)> seeds,
                                           HashSet<string> excluded, List<(int Lo, int Hi, string NewText, Verdict Verdict)> edits, HashSet<int> claimed)
    {
        string CapitalizedLikeSource(string replacement, string source)
            => source.Length > 0 && char.IsUpper(source[0]) && replacement.Length > 0 && char.IsLower(replacement[0])
                ? char.ToUpperInvariant(replacement[0]) + replacement[1..] : replacement;
        string word(int i) => tokens[i].Text.ToLowerInvariant();
        bool hasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        bool aroundHasDigit(int lo, int hi)
        {
            for (int k = Math.Max(0, lo - 1); k <= Math.Min(tokens.Count - 1, hi + 1); k++)
                if (hasDigit(k)) return true;
            return false;
        }
        bool seeded(string from, string to)
            => seeds.Any(s => s.From.ToLowerInvariant() == from.ToLowerInvariant() && s.To.ToLowerInvariant() == to.ToLowerInvariant());
        // A dotted domain label: "api" in "api.example", or "example" after it.
        bool isDomainLabel(int i)
        {
            // Example: in "api.example", "api" is followed by a dot and a letter, and "example" is
            // preceded by a dot and a letter. The start > 1 guard keeps start - 2 inside the text.
            int end = tokens[i].Start + tokens[i].Length;
            if (end < text.Length && text[end] == '.' && end + 1 < text.Length && char.IsLetterOrDigit(text[end + 1])) return true;
            int start = tokens[i].Start;
            return start > 1 && text[start - 1] == '.' && char.IsLetterOrDigit(text[start - 2]);
        }
        // The next token leads a domain.
        bool beforeDomainLabel(int i)
        {
            // True when the following token is itself followed by a dot and a letter.
            if (i + 1 >= tokens.Count) return false;
            int end = tokens[i + 1].Start + tokens[i + 1].Length;
            return end < text.Length && text[end] == '.' && end + 1 < text.Length && char.IsLetter(text[end + 1]);
        }

        // ─── OOV lane ───
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            string original = tokens[i].Text, lower = word(i);
            // Only mixed-case or lowercase words of five letters or more, not known English or
            // homophone members, are OOV suspects.
            if (original.Length < 5) continue;
            if (!original.All(char.IsLetter)) continue;
            if (original == original.ToUpperInvariant()) continue;
            if (excluded.Contains(lower)) continue;
            if (aroundHasDigit(i, i) || isDomainLabel(i) || beforeDomainLabel(i)) continue;
            if (RealEnglish(lower) || HomophoneMap.GroupMembers.ContainsKey(lower)) continue;

            // How often the speaker has used the heard form itself.
            int o3Cnt = corpus.Unigram(lower); bool upperStart = char.IsUpper(original[0]);
            var o3Cands = new List<(string Cand, int Cnt)>();
            // Candidates occur at least 3 times, have at least 4 letters, differ in length by at
            // most one, share the first letter, and lie within distance 2. When the token is
            // capitalised, common words are excluded as candidates.
            foreach (var (cand, cnt) in corpus.Unigrams)
                if (cnt >= OovMinFrequency && cand.Length >= 4 && Math.Abs(cand.Length - lower.Length) <= 1 && cand[0] == lower[0] && cand != lower
                    && cand.All(char.IsLetter) && !(upperStart && CommonWords.Set.Contains(cand))
                    && EditDistanceCapped(lower, cand, 2) <= 2)
                    o3Cands.Add((cand, cnt));
            o3Cands.Sort((a, b) => b.Cnt.CompareTo(a.Cnt));
            // The top candidate must be at least twice the runner-up. Example: counts 10 and 6
            // skip (12 > 10); counts 10 and 5 pass.
            if (o3Cands.Count == 0 || (o3Cands.Count > 1 && o3Cands[1].Cnt * 2 > o3Cands[0].Cnt)) continue;
            // A heard form used more than once must be outnumbered eightfold: a count of 2 needs a
            // candidate with 16.
            if (o3Cnt > 1 && o3Cands[0].Cnt < 8 * o3Cnt) continue;
            string correctedOov = CapitalizedLikeSource(corpus.DisplayForm(o3Cands[0].Cand), original);
            edits.Add((i, i, correctedOov, new(original, correctedOov, "oov", $"not a word you use — \"{correctedOov}\" appears {o3Cands[0].Cnt}x in your dictations, one edit away")));
            claimed.Add(i);
        }

        // ─── RELEVANCE lane (consonant-skeleton match to an ESTABLISHED name) ───
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            string original = tokens[i].Text, lower = word(i);
            if (original.Length < 5) continue;
            if (!original.All(char.IsLetter)) continue;
            if (original == original.ToUpperInvariant()) continue; // acronym shape
            // Only capitalised, name-like words are checked against established names.
            if (!char.IsUpper(original[0])) continue;
            if (excluded.Contains(lower)) continue;
            if (aroundHasDigit(i, i) || isDomainLabel(i) || beforeDomainLabel(i)) continue;
            if (RealEnglish(lower) || CommonWords.Set.Contains(lower)) continue;
            // Any prior use of the word by the speaker keeps it as heard.
            if (corpus.Unigram(lower) > 0) continue;
            if (KnownToChecker?.Invoke(original) == true) continue;
            if (HomophoneMap.GroupMembers.ContainsKey(lower)) continue;
            string shape = ConsonantSkeleton(lower);
            // With fewer than two consonants, the shape matches too much to be useful.
            if (shape.Length < 2) continue;
            var rel = new List<(string Cand, int Cnt)>();
            foreach (var (cand, display) in EstablishedTargets)
            {
                if (cand.Length < 5) continue;
                if (CommonWords.Set.Contains(cand)) continue;
                if (cand == lower) continue;
                // The established name must occur at least 3 times in the corpus.
                int tCnt = corpus.Unigram(cand); if (tCnt < 3) continue;
                // Shapes within one edit match; example "ktrn" against "kthrn".
                if (EditDistanceCapped(shape, ConsonantSkeleton(cand), 1) <= 1) rel.Add((display, tCnt));
            }
            if (rel.Count == 0) continue;
            rel.Sort((a, b) => b.Cnt.CompareTo(a.Cnt));
            // Same twice-the-runner-up rule as the OOV lane.
            if (rel.Count > 1 && rel[1].Cnt * 2 > rel[0].Cnt) continue;
            // The display value is inserted as stored, without copying the token's capitalisation.
            string corrected = rel[0].Cand;
            edits.Add((i, i, corrected, new(original, corrected, "relevance",
                $"not a word you use and not one the checker knows — \"{corrected}\" is a name you use ({rel[0].Cnt}x) with the same consonant shape")));
            claimed.Add(i);
        }

        // ─── ACRONYM lane ───
        for (int i = 0; i < tokens.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            var c = tokens[i].Text;
            // Requires 2–6 letters, all uppercase, with no caseless letters.
            if (c.Length < 2 || c.Length > 6) continue;
            if (c != c.ToUpperInvariant()) continue;
            if (c == c.ToLowerInvariant()) continue;
            if (!c.All(char.IsLetter)) continue;
            if (IsRomanShaped(c)) continue;
            if (excluded.Contains(word(i))) continue;
            if (aroundHasDigit(i, i)) continue;

            var ac = new List<(string Cand, int Cnt)>();
            // Corpus acronyms occurring at least 3 times and within one edit of the heard one.
            foreach (var (cand, cnt) in corpus.Acronyms)
                if (cnt >= AcronymMinFrequency && cand != c && Math.Abs(cand.Length - c.Length) <= 1
                    && EditDistanceCapped(c, cand, 1) <= 1)
                    ac.Add((cand, cnt));
            ac.Sort((a, b) => b.Cnt.CompareTo(a.Cnt));
            if (ac.Count == 0 || (ac.Count > 1 && ac[1].Cnt * 2 > ac[0].Cnt)) continue;
            string intendedAcronym = ac[0].Cand;
            int acronymEnrolled = corpus.AcronymCount(c);
            // Needs a one-way seed from the heard acronym to the candidate, and a candidate count
            // at least twice the heard acronym's count. Example: candidate 7 with heard 3 passes
            // (needs 6); with heard 4 it fails (needs 8).
            if (!seeded(c, intendedAcronym) || seeded(intendedAcronym, c) || ac[0].Cnt < 2 * Math.Max(1, acronymEnrolled)) continue;
            string acWhy = $"seeded by your correction — \"{intendedAcronym}\" appears {ac[0].Cnt}x, \"{c}\" {acronymEnrolled}x";
            // The echo check compares case-sensitively, so only an identical neighbouring acronym
            // collapses into the edit.
            if (i > 0 && !claimed.Contains(i - 1) && tokens[i - 1].Text == intendedAcronym && !tokens[i - 1].WallAfter && tokens[i - 1].WhitespaceOnlyGap)
            {
                edits.Add((i - 1, i, intendedAcronym, new(tokens[i - 1].Text + " " + c, intendedAcronym, "acronym-echo", acWhy)));
                claimed.Add(i - 1); claimed.Add(i);
            }
            else if (i + 1 < tokens.Count && !claimed.Contains(i + 1) && tokens[i + 1].Text == intendedAcronym && !tokens[i].WallAfter && tokens[i].WhitespaceOnlyGap)
            {
                edits.Add((i, i + 1, intendedAcronym, new(c + " " + tokens[i + 1].Text, intendedAcronym, "acronym-echo", acWhy)));
                claimed.Add(i); claimed.Add(i + 1);
            }
            else
            {
                edits.Add((i, i, intendedAcronym, new(c, intendedAcronym, "acronym", acWhy)));
                claimed.Add(i);
            }
        }

        // A letter-run edit whose target already stands elsewhere, across a contrast word ("X or Y"), is the speaker
        // naming both on purpose: drop the edit and release its tokens.
        var contrastWords = new HashSet<string>(StringComparer.Ordinal) { "or", "vs", "versus", "and", "not" };
        // Only edits that LetterRunPair accepts are checked. For each token equal to the target
        // outside the edit, the tokens strictly between the two are scanned for a contrast word.
        // Example: in "ABC or ABD" with ABD → ABC, the "or" between drops the edit.
        bool contrasted((int Lo, int Hi, string NewText, Verdict Verdict) edit)
        {
            if (!PersonalCorpusStore.LetterRunPair(edit.Verdict.From, edit.Verdict.To)) return false;
            string target = edit.Verdict.To;
            for (int b = 0; b < tokens.Count; b++)
            {
                if (tokens[b].Text != target) continue;
                if (b >= edit.Lo && b <= edit.Hi) continue;
                int from = b < edit.Lo ? b + 1 : edit.Hi + 1;
                int to = b < edit.Lo ? edit.Lo : b;
                for (int k = from; k < to; k++)
                    if (contrastWords.Contains(tokens[k].Text.ToLowerInvariant()))
                    {
                        // The released tokens are unclaimed, but no lane runs after this point.
                        foreach (int g in Enumerable.Range(edit.Lo, edit.Hi - edit.Lo + 1)) claimed.Remove(g);
                        return true;
                    }
            }
            return false;
        }
        edits.RemoveAll(e => contrasted(e));
    }

    /// <summary>
    /// Exact readings need a context score of 2; other lanes need 3.
    /// </summary>
    public static int ContextFloor(HomophoneMap.Lane lane) => lane == HomophoneMap.Lane.Exact ? 2 : 3;

    /// <summary>
    /// A null floor means that lane can never weld on usage counts alone.
    /// </summary>
    public static int? PriorFloor(HomophoneMap.Lane lane) => lane switch
    {
        HomophoneMap.Lane.Exact => 5,
        HomophoneMap.Lane.Reduced => 8,
        HomophoneMap.Lane.LetterConcat => 8,
        _ => null,
    };

    // "book" + "keeper" → "bookkeeper" collapsed to "bookeeper" counts as the same concatenation.
    public static bool CollapsedConcatenation(string p1, string p2, string cand)
    {
        // Also tries removing each letter of a doubled pair once; example "book"+"keeper" without
        // one "k" matches "bookeeper".
        string joined = p1 + p2;
        if (joined == cand) return true;
        for (int i = 0; i + 1 < joined.Length; i++)
            if (joined[i] == joined[i + 1] && joined.Remove(i, 1) == cand) return true;
        return false;
    }

    /// <summary>
    /// Forms the suffix of the weld verdict's lane tag; any other lane reads "compound".
    /// </summary>
    private static string LaneName(HomophoneMap.Lane lane) => lane switch
    {
        HomophoneMap.Lane.Exact => "exact",
        HomophoneMap.Lane.Reduced => "reduced",
        HomophoneMap.Lane.LetterConcat => "letter",
        _ => "compound",
    };

    /// <summary>
    /// Replaces two adjacent tokens with a single reading from HomophoneMap.Segmentations. A
    /// reading is chosen by seed, by context, or, when neither side has context, by how often the
    /// speaker uses each form.
    /// </summary>
    internal static void RunWeldLane(List<Token> tokens, PersonalCorpus corpus, IReadOnlyList<(string From, string To)> seeds,
                                     HashSet<string> excluded, List<(int Lo, int Hi, string NewText, Verdict Verdict)> edits, HashSet<int> claimed)
    {
        string CapitalizedLikeSource(string replacement, string source)
            => source.Length > 0 && char.IsUpper(source[0]) && replacement.Length > 0 && char.IsLower(replacement[0])
                ? char.ToUpperInvariant(replacement[0]) + replacement[1..] : replacement;
        string word(int i) => tokens[i].Text.ToLowerInvariant();
        bool hasDigit(int i) => tokens[i].Text.Any(char.IsDigit);
        bool aroundHasDigit(int lo, int hi)
        {
            for (int k = Math.Max(0, lo - 1); k <= Math.Min(tokens.Count - 1, hi + 1); k++)
                if (hasDigit(k)) return true;
            return false;
        }
        string? leftWord(int i) => i <= 0 || tokens[i - 1].WallAfter ? null : word(i - 1);
        string? rightWord(int i) => i + 1 >= tokens.Count || tokens[i].WallAfter ? null : word(i + 1);
        bool seeded(string from, string to)
            => seeds.Any(s => s.From.ToLowerInvariant() == from.ToLowerInvariant() && s.To.ToLowerInvariant() == to.ToLowerInvariant());
        int context(string w, string? left, string? right)
            => (left == null ? 0 : corpus.Bigram(left, w)) + (right == null ? 0 : corpus.Bigram(w, right));
        // Scores the split reading where it meets its neighbours: left with the first word, and
        // the last word with right.
        int edgeContext(string first, string last, string? left, string? right)
            => (left == null ? 0 : corpus.Bigram(left, first)) + (right == null ? 0 : corpus.Bigram(last, right));

        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            if (claimed.Contains(i) || claimed.Contains(i + 1)) continue;
            // Only tokens separated by plain spaces on one line can weld.
            if (tokens[i].WallAfter || !tokens[i].WhitespaceOnlyGap) continue;
            if (aroundHasDigit(i, i + 1)) continue;
            string first = word(i), second = word(i + 1);
            if (excluded.Contains(first) || excluded.Contains(second) || FillerWords.Contains(first) || FillerWords.Contains(second)) continue;
            string pair = first + " " + second;
            if (!HomophoneMap.Segmentations.TryGetValue(pair, out var readings)) continue;

            string? left = leftWord(i), right = rightWord(i + 1);
            int edge = edgeContext(first, second, left, right);
            int phrase = (left == null ? 0 : corpus.PhraseLeftCount(left, pair)) + (right == null ? 0 : corpus.PhraseRightCount(pair, right));
            // Phrase counts are subtracted from the edge score, floored at zero. Example: edge 5
            // and phrase 3 give observed 2.
            int observed = Math.Max(0, edge - phrase);
            (string Cand, HomophoneMap.Lane Lane, int Score, string Why)? best = null;
            foreach (var (cand, lane) in readings)
            {
                // A reading equal to either half would not be a weld.
                if (cand == first || cand == second || excluded.Contains(cand)) continue;
                bool isSeeded = seeded(pair, cand);
                int score = context(cand, left, right);
                if (isSeeded)
                {
                    // A ledger holding the correction in both directions cancels the seed.
                    if (seeded(cand, pair)) continue;
                    if (score >= (best?.Score ?? -1)) best = (cand, lane, score, $"seeded by your correction (context {score} vs {observed})");
                }
                else if (score >= ContextFloor(lane) && score >= WeldMargin * Math.Max(1, observed))
                {
                    if (score > (best?.Score ?? -1)) best = (cand, lane, score, $"context {score} vs {observed} in your own dictations");
                }
                else if (score == 0 && observed == 0)
                {
                    int? prior = PriorFloor(lane);
                    if (prior is null) continue;
                    // When both halves and the reading are all common words, context is required.
                    if (CommonMass(first) && CommonMass(second) && CommonMass(cand)) continue;
                    // A reading that is just the halves joined, as in CollapsedConcatenation, is
                    // not welded on counts alone.
                    if (CollapsedConcatenation(first, second, cand)) continue;
                    int candCount = corpus.Unigram(cand);
                    int pairCount = corpus.Bigrams.GetValueOrDefault(pair);
                    // Example: a Reduced reading with floor 8, used 9 times against pair count 4,
                    // passes (9 ≥ 8); with pair count 5 it needs 10 and fails.
                    if (candCount >= prior.Value && candCount >= 2 * Math.Max(1, pairCount) && best is null)
                        best = (cand, lane, 0, $"your usage: \"{cand}\" {candCount}x vs \"{pair}\" {pairCount}x");
                }
            }
            if (best is not { } pick) continue;

            string welded = CapitalizedLikeSource(corpus.DisplayForm(pick.Cand), tokens[i].Text);
            string from = tokens[i].Text + " " + tokens[i + 1].Text;
            edits.Add((i, i + 1, welded, new(from, welded, "weld-" + LaneName(pick.Lane), pick.Why)));
            claimed.Add(i); claimed.Add(i + 1);
            // Skips the second token of the new weld so it cannot start another pair.
            i++;
        }
    }
}
