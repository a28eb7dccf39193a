namespace CylaTix.Core;

/// <summary>
/// The enrollment bookkeeping, the correction cycle, the destination rule,
/// and the list's edit/delete rules, written as pure functions over the pair
/// lists and timestamps they read and rewrite. Every comparison is ordinal,
/// code points rather than culture.
/// </summary>
public static class VoiceProfileLedger
{
    /// <summary>Grammar homophones: words an engine confuses for grammatical
    /// reasons, never learned as sound fixes.</summary>
    public static readonly IReadOnlyList<HashSet<string>> GrammarHomophoneFamilies =
    [
        new(StringComparer.Ordinal) { "there", "their", "they're", "theyre" },
        new(StringComparer.Ordinal) { "its", "it's" },
        new(StringComparer.Ordinal) { "your", "you're", "youre" },
        new(StringComparer.Ordinal) { "to", "too", "two" },
        new(StringComparer.Ordinal) { "are", "our", "hour" },
        new(StringComparer.Ordinal) { "then", "than" },
        new(StringComparer.Ordinal) { "were", "we're", "where" },
        new(StringComparer.Ordinal) { "whose", "who's" },
        new(StringComparer.Ordinal) { "affect", "effect" },
    ];

    /// <summary>The enrollment bookkeeping. An existing pair gets one more
    /// sighting, a fresh last-seen date and, when a confidence is given, the
    /// highest confidence seen so far; otherwise a new pair is added with a
    /// single sighting and no evidence.</summary>
    public static List<VoicePair> RecordEnrollment(IEnumerable<VoicePair> pairs,
        string heard, string corrected, double? confidence, string atIso)
    {
        var list = pairs.ToList();
        string key = heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant(); // Id
        int i = list.FindIndex(p => p.Id == key);
        if (i >= 0)
        {
            list[i].EnrollmentSightings = (list[i].EnrollmentSightings ?? 0) + 1;
            list[i].LastSeen = atIso;
            if (confidence is double c) list[i].HeardConfidenceCeiling = Math.Max(list[i].HeardConfidenceCeiling ?? 0, c);
        }
        else
        {
            list.Add(new VoicePair
            {
                Heard = heard,
                Corrected = corrected,
                EvidenceCount = 0,
                FirstSeen = atIso,
                LastSeen = atIso,
                PreventedCount = 0,
                EnrollmentSightings = 1,
                HeardConfidenceCeiling = confidence
            });
        }
        return list;
    }

    /// <summary>Marks enrolled pairs whose corrected side holds a proper noun
    /// of the known text, so they are never held to the plain-word arming
    /// rule. A pair already marked stays marked.</summary>
    public static List<VoicePair> MarkProperNouns(IEnumerable<VoicePair> pairs, string knownText)
    {
        var nouns = AccentEnrollment.ProperNouns(knownText);
        var list = pairs.ToList();
        if (nouns.Count == 0) return list;
        foreach (var p in list)
        {
            if ((p.EnrollmentSightings ?? 0) <= 0
                || p.EnrollmentProperNoun == true) continue;
            if (p.Corrected.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(nouns.Contains)) p.EnrollmentProperNoun = true;
        }
        return list;
    }

    /// <summary>Records a read against the profile. From the second read on
    /// (or on a verification), an enrolled pair that the final text turned
    /// back into what the engine heard is withdrawn, and one the engine swapped
    /// again is confirmed. On setup reads the new swaps are enrolled, unless
    /// their reverse is known, they are grammar homophones, or the same pair was
    /// already withdrawn. Returns the new list and the read's summary.</summary>
    public static (List<VoicePair> Pairs, AccentReadRecord Summary) RecordRead(
        IReadOnlyList<VoicePair> pairsIn,
        string knownText, string raw, string final, double? durationSeconds,
        int readsSoFar, bool verifying, string nowIso)
    {
        var pairs = pairsIn.ToList();
        var known = AccentEnrollment.Words(knownText);
        var rawWords = AccentEnrollment.Words(raw);
        var (swaps, errors, missed) = AccentEnrollment.Align(known, rawWords);
        int confirmed = 0, withdrawn = 0;
        // Continuing sightings run only from the second setup read on, or on any verification,
        // because the first read has no earlier pairs of its own to confirm or withdraw.
        if (readsSoFar >= 1 || verifying)
        {
            // the continuing sightings
            var swappedAgain = new HashSet<string>(swaps.Select(s => s.Key), StringComparer.Ordinal);
            var rewrittenBack = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(final))
            {
                var (finalSwaps, _, _) = AccentEnrollment.Align(known, AccentEnrollment.Words(final));
                foreach (var fs in finalSwaps)
                    rewrittenBack.Add($"{string.Join(" ", fs.Corrected)}→{string.Join(" ", fs.Heard)}"); // Id
            }
            foreach (var pair in pairs)
            {
                // On a verification every pair is checked, including ones learned only from
                // corrections; on setup reads only enrolled pairs are.
                if ((pair.EnrollmentSightings ?? 0) <= 0 && !verifying) continue;
                // A withdrawn pair stays withdrawn; later reads neither confirm it nor count it
                // again.
                if (pair.EnrollmentWithdrawn == true) continue;
                string id = pair.Id;
                // Withdrawal is tested before confirmation, so a pair seen both rewritten back and
                // swapped again on the same read is withdrawn, not confirmed.
                if (rewrittenBack.Contains(id))
                {
                    pair.EnrollmentWithdrawn = true;  // the swap rewrote what the engine had right
                    withdrawn++;
                    DiagLog.Log($"accent: withdrawn \"{pair.Heard}\" -> \"{pair.Corrected}\" — the swap rewrote a word the engine heard right on {(verifying ? "verification" : "setup")} read {readsSoFar + 1}");
                }
                else if (swappedAgain.Contains(id))
                {
                    pair.EnrollmentConfirmed = (pair.EnrollmentConfirmed ?? 0) + 1;
                    confirmed++;
                }
            }
        }
        // the new ones, only on setup reads
        if (!verifying)
        {
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var swap in swaps)
            {
                // Each distinct swap is enrolled once per read, so repeats of the same misheard
                // word within one reading add one sighting, not several.
                if (!seenKeys.Add(swap.Key)) continue;
                string heard = string.Join(" ", swap.Heard), corrected = string.Join(" ", swap.Corrected);
                // A pair whose reverse is already known would form a cycle with it, so it is not
                // enrolled.
                if (ReverseExists(pairs, heard, corrected)) continue;
                if (IsGrammarHomophonePair(heard, corrected)) continue;
                // A pair withdrawn once is never enrolled again, which keeps a bad swap from
                // re-arming on later setup reads.
                if (pairs.Any(p => p.Id == heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant() // Id
                                   && p.EnrollmentWithdrawn == true)) continue;
                pairs = RecordEnrollment(pairs, heard, corrected, null, nowIso);
            }
        }
        // This runs after enrollment so pairs added on this read are also counted when the engine
        // got their heard word right.
        pairs = NoteHeardCorrect(pairs, known, rawWords);
        pairs = MarkProperNouns(pairs, knownText);
        int readNumber = readsSoFar + 1;
        int armNow = pairs.Count(VoiceProfileLedger.EnrollmentArms);
        double accuracy = AccentEnrollment.Accuracy(known.Count, errors);
        // Words per minute use the raw transcript; durations of one second or less give 0.
        // Example: 150 words over 60 seconds gives 150.
        int wpm = (durationSeconds is double d && d > 1) ? (int)(rawWords.Count / (d / 60.0)) : 0;
        var summary = new AccentReadRecord
        {
            Read = readNumber, Date = nowIso, Accuracy = accuracy, Errors = errors,
            SwapsSeen = swaps.Count, Armed = armNow, Confirmed = confirmed,
            Withdrawn = withdrawn, Wpm = wpm, MissedKnown = missed,
            Posted = (final ?? "").Length <= 2500 ? (final ?? "") : (final ?? "")[..2500], // capped at 2500 characters
            Kind = verifying ? "verify" : "setup", KnownText = verifying ? knownText : null,
        };
        // Accuracy is logged as a whole percentage, so 0.876 shows as 88%.
        DiagLog.Log($"accent: {(verifying ? "verification" : "setup")} read {readNumber} — {(int)Math.Round(accuracy * 100)}% matched, {swaps.Count} swap(s) seen, {armNow} armed, {confirmed} confirmed, {withdrawn} withdrawn");
        return (pairs, summary);
    }

    /// <summary>True when the two words differ (ignoring case) and belong to
    /// the same grammar homophone family.</summary>
    public static bool IsGrammarHomophonePair(string a, string b)
    {
        string x = a.ToLowerInvariant(), y = b.ToLowerInvariant();
        if (x == y) return false;
        return GrammarHomophoneFamilies.Any(f => f.Contains(x) && f.Contains(y));
    }

    /// <summary>Where a correction goes: phonetic fixes, and swaps whose
    /// differing words sound alike, go to the voice profile; everything else
    /// goes to the dictionary candidates.</summary>
    public static string Destination(string heard, string corrected)
    {
        bool Real(string w) => CommonWords.Set.Contains(w)
                               || EnglishWords.Set.Contains(w)
                               || ExtendedWords.Set.Contains(w);
        string kind = CorrectionLearner.Classify(heard, corrected);
        if (kind == "phonetic") return "voice-profile";
        if (kind == "swap" || kind == "vocabulary")
        {
            string h = heard.Trim().ToLowerInvariant(), c = corrected.Trim().ToLowerInvariant();
            // A single-word swap goes to the voice profile only when both words are real words of
            // at least three letters, start with the same letter, and their skeletons differ by at
            // most two edits.
            if (!h.Contains(' ') && !c.Contains(' ') && h.Length >= 3 && c.Length >= 3
                && h[0] == c[0] && Real(h) && Real(c)
                && SkeletonDistance(CorrectionLearner.Skeleton(h), CorrectionLearner.Skeleton(c)) <= 2)
                return "voice-profile";

            var hw = h.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var cw = c.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The phrase rule needs two to four heard words and one to four corrected words that
            // are not identical.
            if (hw.Length >= 2 && hw.Length <= 4 && cw.Length >= 1 && cw.Length <= 4
                && !hw.SequenceEqual(cw))
            {
                var (prefix, suffix) = SharedEdges(hw, cw);
                // With no shared word at either end the phrase is treated as a different phrase,
                // not a misheard word inside a familiar one, and falls through to the dictionary.
                if (prefix + suffix > 0)
                {
                    string hk = string.Concat(hw.Skip(prefix).Take(hw.Length - suffix - prefix));
                    string ck = string.Concat(cw.Skip(prefix).Take(cw.Length - suffix - prefix));
                    // An empty differing part means words were only added or dropped, which is not
                    // a sound fix.
                    if (hk.Length > 0 && ck.Length > 0
                        && SkeletonDistance(CorrectionLearner.Skeleton(hk), CorrectionLearner.Skeleton(ck)) <= 2)
                        return "voice-profile";
                }
            }
        }
        return "dictionary-candidates";
    }

    /// <summary>How many words two word lists share at their start and at
    /// their end, compared ignoring case.</summary>
    private static (int Prefix, int Suffix) SharedEdges(string[] hw, string[] cw)
    {
        int prefix = 0;
        while (prefix < hw.Length && prefix < cw.Length && string.Equals(hw[prefix], cw[prefix], StringComparison.OrdinalIgnoreCase)) prefix++;
        int suffix = 0;
        // The suffix stops before reaching the shared prefix, so no word is counted on
        // both ends. Example: "the red cat" against "the rid cat" gives prefix 1 and
        // suffix 1, leaving "red" and "rid" to compare.
        while (suffix < hw.Length - prefix && suffix < cw.Length - prefix
               && string.Equals(hw[hw.Length - 1 - suffix], cw[cw.Length - 1 - suffix], StringComparison.OrdinalIgnoreCase)) suffix++;
        return (prefix, suffix);
    }

    /// <summary>The part of a correction worth learning: the words both sides
    /// share at their start and end are trimmed off, so "the red cat" → "the
    /// rid cat" is learned as "red" → "rid". The kept words keep their case.
    /// Null when a side is left empty (words were only added or dropped).</summary>
    public static (string Heard, string Corrected)? LearnableCore(string heard, string corrected)
    {
        var hw = heard.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cw = corrected.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var (prefix, suffix) = SharedEdges(hw, cw);
        string h = string.Join(" ", hw.Skip(prefix).Take(hw.Length - suffix - prefix));
        string c = string.Join(" ", cw.Skip(prefix).Take(cw.Length - suffix - prefix));
        return h.Length > 0 && c.Length > 0 ? (h, c) : null;
    }

    /// <summary>A learned token pair: one token on each side (no spaces, at
    /// least one letter or digit), differing in more than case. Only such
    /// corrections feed the token lanes.</summary>
    public static bool LearnedTokenPair(string heard, string corrected)
    {
        static bool Token(string s) => s.Length > 0 && !s.Any(char.IsWhiteSpace) && s.Any(char.IsLetterOrDigit);
        string h = heard.Trim(), c = corrected.Trim();
        return Token(h) && Token(c) && !string.Equals(h, c, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Takes back a correction recorded through the same route as
    /// the voice-profile store records it (destination, learnable core): the
    /// pair's evidence drops by the times it was counted (at least one, never
    /// below zero), and a pair left with no evidence and no enrollment is
    /// removed. A correction that was never recorded leaves the list as it
    /// is.</summary>
    public static List<VoicePair> RetractEvidence(IEnumerable<VoicePair> pairs, string heard, string corrected, int times)
    {
        var list = pairs.ToList();
        if (Destination(heard, corrected) != "voice-profile") return list;
        if (LearnableCore(heard, corrected) is { } core) (heard, corrected) = core;
        string key = heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant(); // Id
        int i = list.FindIndex(p => p.Id == key);
        if (i < 0) return list;
        list[i].EvidenceCount = Math.Max(0, list[i].EvidenceCount - Math.Max(1, times));
        if (list[i].EvidenceCount == 0 && (list[i].EnrollmentSightings ?? 0) <= 0) list.RemoveAt(i);
        return list;
    }

    /// <summary>The raw transcript's words where the pasted text has
    /// <paramref name="heard"/>: the two texts' words are aligned; a heard word
    /// the raw text also has stands for itself, one it does not have stands for
    /// the raw words between its matched neighbours. The span is taken as
    /// written in the raw text. Null when heard is not in the pasted text, the
    /// raw side has no words there, or it reads the same as heard.</summary>
    public static string? RawCounterpart(string heard, string pasted, string rawText)
    {
        var hw = AccentEnrollment.Words(heard);
        var pw = AccentEnrollment.Words(pasted);
        var rw = AccentEnrollment.Words(rawText);
        int s = Enumerable.Range(0, Math.Max(0, pw.Count - hw.Count + 1))
            .FirstOrDefault(i => pw.Skip(i).Take(hw.Count).SequenceEqual(hw), -1);
        if (hw.Count == 0 || s < 0) return null;
        var matches = AccentEnrollment.MatchedPairs(pw, rw);
        int from = int.MaxValue, to = -1;
        for (int i = s; i < s + hw.Count; i++)
        {
            int lo = matches.Where(m => m.A < i).Select(m => m.B + 1).DefaultIfEmpty(0).Max();
            int hi = matches.Where(m => m.A > i).Select(m => m.B - 1).DefaultIfEmpty(rw.Count - 1).Min();
            int k = matches.FindIndex(m => m.A == i);
            if (k >= 0) lo = hi = matches[k].B;
            if (lo > hi) continue;
            from = Math.Min(from, lo);
            to = Math.Max(to, hi);
        }
        if (from > to) return null;
        var ranges = AccentEnrollment.WordRanges(rawText).ToList();
        string raw = rawText[ranges[from].Start..(ranges[to].Start + ranges[to].Length)];
        return AccentEnrollment.Words(raw).SequenceEqual(hw) ? null : raw;
    }

    public static int SkeletonDistance(string a, string b)
        => AccentEnrollment.EditDistance(a.ToCharArray(), b.ToCharArray());

    /// <summary>True when the reverse pair (corrected→heard) is already in the list.</summary>
    public static bool ReverseExists(IEnumerable<VoicePair> pairs, string heard, string corrected)
    {
        string reverseKey = corrected.ToLowerInvariant() + "→" + heard.ToLowerInvariant(); // Id
        return pairs.Any(p => p.Id == reverseKey);
    }

    /// <summary>One piece of heard→corrected evidence: bumps an existing pair
    /// and refreshes its last-seen date, or appends a new pair with one piece
    /// of evidence.</summary>
    public static List<VoicePair> RecordEvidence(IEnumerable<VoicePair> pairs, string heard, string corrected, DateTime at)
    {
        var list = pairs.ToList();
        string key = heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant(); // Id
        // Timestamps are UTC with second precision and a fixed layout, so the ordinal comparisons
        // used for merging and sorting follow time order.
        string atIso = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        int i = list.FindIndex(p => p.Id == key);
        if (i >= 0)
        {
            list[i].EvidenceCount += 1;
            list[i].LastSeen = atIso;
        }
        else
        {
            list.Add(new VoicePair
            {
                Heard = heard,
                Corrected = corrected,
                EvidenceCount = 1,
                FirstSeen = atIso,
                LastSeen = atIso,
                PreventedCount = 0
            });
        }
        return list;
    }

    /// <summary>A user correction: if the reverse pair exists it is dialed
    /// down instead of learning a new pair; grammar homophones are refused;
    /// otherwise the evidence is recorded (at least once).</summary>
    public static (List<VoicePair> Pairs, string? Block) RecordCorrection(
        IEnumerable<VoicePair> pairs, string heard, string corrected, int times, DateTime at)
    {
        var list = pairs.ToList();
        if (ReverseExists(list, heard, corrected))
            return (ApplyMisfire(list, corrected, heard, times) ?? list,
                    "cycle-law: the reverse pair dialed down, no new pair");
        if (IsGrammarHomophonePair(heard, corrected))
            return (list, "grammar homophone: never a pair");
        // A count of zero or below still records one piece of evidence.
        for (int i = 0; i < Math.Max(1, times); i++)
            list = RecordEvidence(list, heard, corrected, at);
        return (list, "evidence recorded");
    }

    /// <summary>A misfire of a learned pair: its evidence drops (never below
    /// zero) and its misfire count rises. Returns null when the pair is not
    /// in the list.</summary>
    public static List<VoicePair>? ApplyMisfire(IEnumerable<VoicePair> pairs, string heard, string corrected, int times = 1)
    {
        var list = pairs.ToList();
        string key = heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant(); // Id
        int i = list.FindIndex(p => p.Id == key);
        if (i < 0) return null;
        // A misfire always subtracts at least one, and evidence never drops below zero.
        list[i].EvidenceCount = Math.Max(0, list[i].EvidenceCount - Math.Max(1, times)); // floored at 0
        list[i].MisfireCount = (list[i].MisfireCount ?? 0) + Math.Max(1, times);
        return list;
    }

    /// <summary>
    /// Decides whether an enrolled pair is active. Two or more sightings arm it; a single sighting
    /// arms it only when a confidence was recorded and the two sides sound alike.
    /// </summary>
    public static bool EnrollmentArms(VoicePair p)
    {
        if (p.EnrollmentWithdrawn == true) return false;
        int n = p.EnrollmentSightings ?? 0;
        // Example: seen swapped twice but heard correctly twice gives 2 <= 2, so the pair stays
        // unarmed.
        if (n <= (p.HeardSeenCorrect ?? 0)) return false; // the engine already transcribes the word correctly as often
        // Heard sides made only of common words are never armed, since rewriting them would fire
        // on ordinary speech.
        if (IsCommonSpan(p.Heard)) return false;
        if (IsCommonContraction(p.Heard)) return false;
        // Proper nouns are kept out of the plain-word arming rule.
        if (p.EnrollmentProperNoun == true) return false;
        if (n >= 2) return true;
        if (n == 1)
        {
            if (p.HeardConfidenceCeiling != null)
                return AccentEnrollment.SoundAlike(p.Heard, p.Corrected); // never arm a word whose sounds share nothing with its swap
        }
        return false;
    }

    public static bool IsCommonSpan(string heard)
    {
        var tokens = heard.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        // Each token counts as common either as written or with straight and curly apostrophes
        // removed.
        return tokens.All(w => CommonWords.Set.Contains(w.Replace("'", "").Replace("’", "")) || CommonWords.Set.Contains(w)); // apostrophe-stripped or as written
    }

    public static bool IsCommonContraction(string heard)
    {
        foreach (var raw in heard.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string token = raw.Replace("’", "'");
            int idx = token.IndexOf('\'');
            // No apostrophe, or one in the first position, means there is no stem to test.
            if (idx <= 0) continue;
            string stem = token[..idx];
            string tail = token[(idx + 1)..];
            if (CommonWords.Set.Contains(stem)) return true;
            // Any "n't" form counts as a contraction even when its stem is not a common word.
            // Example: "don't" has stem "don" and tail "t".
            if (tail == "t" && stem.EndsWith("n")) return true;
        }
        return false;
    }

    public static List<VoicePair> NoteHeardCorrect(IEnumerable<VoicePair> pairs, IEnumerable<string> knownWords, IEnumerable<string> heardWords)
    {
        var known = new HashSet<string>(knownWords, StringComparer.Ordinal);
        var heard = new HashSet<string>(heardWords, StringComparer.Ordinal);
        var list = pairs.ToList();
        foreach (var p in list)
        {
            // Only enrolled pairs are counted.
            if ((p.EnrollmentSightings ?? 0) <= 0) continue; // only enrolled pairs
            string hv = p.Heard.ToLowerInvariant();
            // Heard phrases are skipped because the check compares single words.
            if (hv.Contains(' ')) continue; // single words only
            // The heard word must be both in the known text and in the raw transcript, meaning the
            // engine transcribed it correctly on this read.
            if (known.Contains(hv) && heard.Contains(hv))
                p.HeardSeenCorrect = (p.HeardSeenCorrect ?? 0) + 1;
        }
        return list;
    }

    /// <summary>Edits a pair. Blank, identical and grammar-homophone sides are
    /// refused with a message, as is a pair that no longer exists. If the new
    /// sides match another pair, the edited pair is merged into it (counts
    /// summed, earliest first-seen and latest last-seen kept) and removed;
    /// otherwise it is replaced by a pair with the new sides at the end of the
    /// list, keeping all its counts. A null message means success.</summary>
    public static (List<VoicePair> Pairs, string? Block) Editing(IReadOnlyList<VoicePair> pairs, string id, string heard, string corrected)
    {
        string newHeard = heard.Trim(), newCorrected = corrected.Trim();
        var list = pairs.ToList();
        if (newHeard.Length == 0 || newCorrected.Length == 0)
            return (list, "both sides need a word");
        // Sides that differ only in case count as the same word.
        if (string.Equals(newHeard, newCorrected, StringComparison.OrdinalIgnoreCase))
            return (list, "the two sides are the same word");
        if (IsGrammarHomophonePair(newHeard, newCorrected))
            return (list, "grammar homophones (like your/you're) are never learned as sound fixes");
        int i = list.FindIndex(p => p.Id == id);
        if (i < 0) return (list, "that pair no longer exists");
        var edited = list[i];
        // The edited pair is removed before searching, so it can never match itself; if the new
        // sides give the same key as before, it is simply re-added at the end.
        list.RemoveAt(i);
        string newKey = newHeard.ToLowerInvariant() + "→" + newCorrected.ToLowerInvariant(); // Id
        int d = list.FindIndex(p => p.Id == newKey);
        if (d >= 0)
        {
            var keep = list[d];
            keep.EvidenceCount += edited.EvidenceCount;
            // An empty first-seen is treated as unknown, so a dated value always wins over it.
            if (edited.FirstSeen.Length > 0 && (keep.FirstSeen.Length == 0
                || string.CompareOrdinal(edited.FirstSeen, keep.FirstSeen) < 0))
                keep.FirstSeen = edited.FirstSeen;
            // Ordinal comparison orders correctly only because the timestamps share one fixed UTC
            // layout.
            if (string.CompareOrdinal(edited.LastSeen, keep.LastSeen) > 0)
                keep.LastSeen = edited.LastSeen; // equal keeps the existing pair's
            keep.PreventedCount = (keep.PreventedCount ?? 0) + (edited.PreventedCount ?? 0);
            keep.MisfireCount = (keep.MisfireCount ?? 0) + (edited.MisfireCount ?? 0);
            // The kept pair's own extra data wins; the edited pair's fills in only when it has
            // none.
            keep.Extra ??= edited.Extra;
            return (list, null);
        }
        // The replacement carries every count and enrollment field over, so editing a pair's words
        // never resets its history.
        list.Add(new VoicePair
        {
            Heard = newHeard, Corrected = newCorrected,
            EvidenceCount = edited.EvidenceCount, FirstSeen = edited.FirstSeen, LastSeen = edited.LastSeen,
            PreventedCount = edited.PreventedCount, MisfireCount = edited.MisfireCount,
            EnrollmentSightings = edited.EnrollmentSightings, HeardConfidenceCeiling = edited.HeardConfidenceCeiling,
            EnrollmentWithdrawn = edited.EnrollmentWithdrawn, EnrollmentConfirmed = edited.EnrollmentConfirmed,
            HeardSeenCorrect = edited.HeardSeenCorrect, EnrollmentProperNoun = edited.EnrollmentProperNoun,
            Extra = edited.Extra,
        });
        return (list, null);
    }

    /// <summary>Removes every pair with the given Id.</summary>
    public static List<VoicePair> Deleting(IReadOnlyList<VoicePair> pairs, string id)
        => pairs.Where(p => p.Id != id).ToList();

    /// <summary>The display order: evidence descending, then last-seen
    /// descending by ordinal comparison.</summary>
    public static List<VoicePair> SortedForDisplay(IReadOnlyList<VoicePair> pairs)
        => pairs.OrderByDescending(p => p.EvidenceCount)
            .ThenByDescending(p => p.LastSeen, StringComparer.Ordinal).ToList();
}
