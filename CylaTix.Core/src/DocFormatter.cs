/*
 * Reformats plain text into structured paragraphs. Format first splits off a letter's subject
 * line, greeting and sign-off. It then runs each blank-line-separated paragraph of the remaining
 * body through a chain of list detectors and reassembles the parts. Each detector returns a
 * rewritten paragraph or null. The first non-null result is kept only if DeterministicOutputSafe
 * finds it removed no word outside a small allowed set. DemoteUnspokenNumbering is a separate step
 * that turns short "1. " lines into bullets when the source text held no ordinal cue. All patterns
 * and word sets are static and read-only, so no state carries between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CylaTix.Core;

public static class DocFormatter
{
    /// <summary>
    /// When a subject, greeting or sign-off was found, the letter is reassembled and applied is
    /// true even if no list rule fired. Otherwise the untouched input, with its original spacing,
    /// is returned unless a rule fired.
    /// </summary>
    public static string Format(string text, out bool applied)
    {
        var letter = SplitLetter(text);
        var (body, fired) = DeterministicPass(letter.Body);
        if (letter.Subject != null || letter.Greeting != null || letter.Signoff != null)
        {
            applied = true;
            return AssembleLetter(letter, body);
        }
        applied = fired;
        return fired ? body : text;
    }

    /// <summary>
    /// Present parts are joined with a blank line in subject, greeting, body, sign-off order. Null
    /// parts and an empty body are skipped, so a letter holding only a greeting and sign-off yields
    /// two blocks with no empty paragraph between them.
    /// </summary>
    public static string AssembleLetter(LetterParts letter, string body)
    {
        var parts = new List<string>();
        if (letter.Subject != null) parts.Add(letter.Subject);
        if (letter.Greeting != null) parts.Add(letter.Greeting);
        if (body.Length > 0) parts.Add(body);
        if (letter.Signoff != null) parts.Add(letter.Signoff);
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Parts are peeled off in a fixed order: subject from the start, then greeting from the new
    /// start, then sign-off from the end. Each match shrinks remainder, so the next anchored
    /// pattern sees the shortened text. Body is whatever is left and may be empty.
    /// </summary>
    public static LetterParts SplitLetter(string text)
    {
        var remainder = text.Trim();
        string? subject = null, greeting = null, signoff = null;

        var subjectMatch = SubjectPattern.Match(remainder);
        if (subjectMatch.Success)
        {
            // The group stops at the first sentence ender, which is dropped. For example,
            // "subject: budget update. hi..." gives "Subject: Budget update".
            subject = $"Subject: {CapitalizeFirst(subjectMatch.Groups[1].Value)}";
            remainder = remainder[(subjectMatch.Index + subjectMatch.Length)..].Trim();
        }

        var greetingMatch = GreetingPattern.Match(remainder);
        if (greetingMatch.Success)
        {
            var word = greetingMatch.Groups[1].Value;
            // "deer" becomes "Dear". Any other greeting word gets an uppercase first letter and
            // lowercase rest, so "HELLO" gives "Hello". Each name word only has its first letter
            // raised, so "john smith" gives "John Smith". The greeting always ends in a comma,
            // whether the input used "," or ".".
            var norm = word.ToLowerInvariant() == "deer"
                ? "Dear"
                : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
            var name = string.Join(" ", greetingMatch.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(CapitalizeFirstAlways));
            greeting = $"{norm} {name},";
            remainder = remainder[(greetingMatch.Index + greetingMatch.Length)..].Trim();
            // The body now starts a paragraph, so a lowercase first letter is raised.
            if (remainder.Length > 0 && char.IsLower(remainder[0]))
                remainder = char.ToUpperInvariant(remainder[0]) + remainder[1..];
        }

        var signoffMatch = SignoffPattern.Match(remainder);
        if (signoffMatch.Success)
        {
            var closing = CapitalizeFirstAlways(signoffMatch.Groups[1].Value);
            var name = string.Join(" ", signoffMatch.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(CapitalizeFirstAlways));
            var punct = signoffMatch.Groups[3].Value;
            signoff = $"{closing},\n{name}";
            // The cut falls at the closing word, not at the separator before it, so a separator
            // comma stays and the loop strips it. If the body then lacks an ender, the punctuation
            // captured after the name is appended, or "." if none was captured. For example, "see
            // you then, cheers Ann" leaves the body "see you then.".
            remainder = remainder[..signoffMatch.Groups[1].Index].Trim();
            while (remainder.EndsWith(",")) remainder = remainder[..^1];
            if (remainder.Length > 0 && !".!?".Contains(remainder[^1]))
                remainder += punct.Length == 0 ? "." : punct;
        }

        return new LetterParts { Subject = subject, Greeting = greeting, Body = remainder, Signoff = signoff };
    }

    /// <summary>
    /// Rules are tried per paragraph in a fixed priority order, and the ?? chain stops at the first
    /// non-null result. If that result fails the safety check, the paragraph stays as it was and
    /// lower-priority rules are not tried.
    /// </summary>
    public static (string text, bool fired) DeterministicPass(string text)
    {
        var fired = false;
        var paragraphs = text.Split(new[] { "\n\n" }, StringSplitOptions.None).Select(p =>
        {
            var rule = OrdinalNumberedList(p) ?? AnnouncedBulletList(p) ?? DeterministicBulletList(p)
                ?? FragmentBulletList(p) ?? ConceptsBulletList(p) ?? SentenceBulletList(p);
            if (rule != null && DeterministicOutputSafe(p, rule))
            {
                fired = true;
                return rule;
            }
            return p;
        });
        // fired is set only while string.Join enumerates the lazy Select. The tuple's first
        // element is evaluated before fired is read, so fired reflects every paragraph. Reading
        // fired before the Join would always give false.
        return (string.Join("\n\n", paragraphs), fired);
    }

    /// <summary>
    /// Each lowercased letter/digit word counts +1 in the original and −1 in the result. Any word
    /// left with a positive count, unless it is in AllowedDrops, rejects the output. Added words
    /// are accepted. For example, "first buy milk. second buy eggs." becomes "1. Buy milk.\n2. Buy
    /// eggs.", which drops only "first" and "second" and gains digits, so it passes.
    /// </summary>
    public static bool DeterministicOutputSafe(string original, string result)
    {
        var balance = new Dictionary<string, int>();
        foreach (var w in SplitWords(original.ToLowerInvariant()))
            balance[w] = balance.GetValueOrDefault(w) + 1;
        foreach (var w in SplitWords(result.ToLowerInvariant()))
            balance[w] = balance.GetValueOrDefault(w) - 1;
        foreach (var (word, net) in balance)
            if (net > 0 && !AllowedDrops.Contains(word))
            {
                DiagLog.Log($"formatting: rule output dropped \"{word}\" — keeping the original text");
                return false;
            }
        return true;
    }

    /// <summary>
    /// Works only on a single-line paragraph. A cue word splits it into a head that ends at the cue
    /// and a tail that holds the items. Cue strength sets the limits: a strong cue allows items of
    /// up to 12 words and needs 2 items and 1 comma. A mid cue allows up to 10 words with the same
    /// counts. Any other cue allows 4 words and needs 3 items and 2 commas.
    /// </summary>
    public static string? DeterministicBulletList(string text)
    {
        var s = text.Trim();
        if (s.Contains('\n')) return null;
        // Commas are counted over the whole paragraph, so commas in a sentence later moved into
        // the prefix still count.
        var commaCount = s.Count(c => c == ',');

        string? head = null, tail = null;
        // StrongLazyCue is tried first, so a strong cue wins even when a general cue comes earlier
        // in the text.
        foreach (var cue in new[] { StrongLazyCue, GeneralCue })
        {
            var match = cue.Match(s);
            if (match.Success) { head = match.Groups[1].Value; tail = match.Groups[2].Value; break; }
        }
        if (head == null || tail == null) return null;

        var prefix = "";
        // Sentences before the cue's sentence become a separate prefix paragraph. For example,
        // "Thanks for the call. We need milk, eggs, bread" yields the prefix "Thanks for the
        // call." and the head "We need".
        var priorEnd = head.LastIndexOf(". ", StringComparison.Ordinal);
        if (priorEnd >= 0)
        {
            prefix = head[..(priorEnd + 2)].Trim();
            head = head[(priorEnd + 2)..].Trim();
            if (head.Length == 0) return null;
        }

        bool strongCue = StrongCueCheck.IsMatch(head);
        bool midCue = strongCue || MidStrengthCueCheck.IsMatch(head);
        var closing = "";
        if (strongCue)
        {
            // Only under a strong cue, text after the first sentence ender in the tail becomes a
            // closing paragraph. For example, "apples, pears. See you soon" keeps "apples, pears"
            // as items and "See you soon" as the closing. An ender that is the tail's last
            // character is not split off.
            var sentenceEnd = tail.IndexOfAny(new[] { '.', '!', '?' });
            if (sentenceEnd >= 0 && sentenceEnd + 1 < tail.Length)
            {
                closing = tail[(sentenceEnd + 1)..].Trim();
                tail = tail[..sentenceEnd];
            }
        }

        if (tail.EndsWith(".")) tail = tail[..^1];
        var items = tail.Split(',').Select(i => i.Trim()).ToList();

        if (items.Count > 0)
        {
            // The last item is split on " and " only when that gives exactly two parts of four
            // words or fewer each, so "pears and plums" becomes "pears" and "plums".
            var split = items[^1].Split(new[] { " and " }, StringSplitOptions.None);
            if (split.Length == 2 && split.All(p => WordCount(p) <= 4))
            {
                items.RemoveAt(items.Count - 1);
                items.AddRange(split.Select(p => p.Trim()));
            }
        }
        items = items.Where(i => i.Length > 0).ToList();

        // While more than two items remain, a trailing item of five or more words that starts with
        // a prose starter is moved out of the list. Such items are rejoined after the list as one
        // sentence, for example "it should arrive by Friday".
        var demoted = new List<string>();
        while (items.Count > 2)
        {
            var last = items[^1];
            if (WordCount(last) < 5) break;
            var starter = FirstWordLowerTrimmed(last);
            if (starter == null || !ProseStarters.Contains(starter)) break;
            demoted.Insert(0, last);
            items.RemoveAt(items.Count - 1);
        }

        var wordCap = strongCue ? 12 : (midCue ? 10 : 4);
        // For example, "We need milk, eggs, bread" has no mid cue ("need" is general), but its 3
        // items, 2 commas and one-word items pass. The result is "We need:\n\n• Milk\n• Eggs\n•
        // Bread".
        if (items.Count < (midCue ? 2 : 3) || commaCount < (midCue ? 1 : 2)) return null;
        foreach (var item in items)
        {
            if (item.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > wordCap) return null;
            var fw = FirstWordLowerTrimmed(item);
            if (fw == null) return null;
            // A clause fits even the short four-word cap ("which is cheap"), so the starter check
            // applies under every cap.
            if (ClauseStarters.Contains(fw)) return null;
        }

        if (!head.EndsWith(":")) head += ":";
        var list = head + "\n\n" + string.Join("\n", items.Select(i => "• " + CapitalizedItem(i)));
        if (demoted.Count > 0) list += "\n\n" + CapitalizedItem(string.Join(", ", demoted)) + ".";
        if (closing.Length > 0) list += "\n\n" + CapitalizedItem(closing);
        if (prefix.Length > 0) list = prefix + "\n\n" + list;
        return list;
    }

    /// <summary>
    /// Needs at least three sentences. The first sentence must have at least 4 words and contain an
    /// intro cue. Every later sentence must be a comma-free fragment of at most 4 words that passes
    /// NounPhraseLike, and any failure rejects the whole paragraph. For example, "Here is the list
    /// of topics. Pricing. Delivery dates." gives "Here is the list of topics:\n\n• Pricing\n•
    /// Delivery dates".
    /// </summary>
    public static string? FragmentBulletList(string text)
    {
        var s = text.Trim();
        if (s.Contains('\n')) return null;
        var sentences = SplitSentences(s);
        if (sentences.Count < 3) return null;
        var head = sentences[0];
        var fragments = sentences.Skip(1).ToList();
        if (WordCount(head) < 4) return null;
        if (fragments.Count < 2) return null;
        foreach (var f in fragments)
            if (WordCount(f) > 4 || f.Contains(',')) return null;
            else if (!NounPhraseLike(f)) return null;
        if (!FragmentIntroCue.IsMatch(head)) return null;

        var tailMatch = FragmentTailCue.Match(head);
        if (tailMatch.Success)
        {
            var tailPhrase = head[(tailMatch.Index + tailMatch.Length)..];
            if (tailPhrase.EndsWith(".")) tailPhrase = tailPhrase[..^1];
            var tailWords = WordCount(tailPhrase);
            if (tailWords >= 1 && tailWords <= 4)
            {
                head = head[..(tailMatch.Index + tailMatch.Length)].Trim();
                fragments.Insert(0, tailPhrase);
            }
        }

        var items = fragments.Select(fragment =>
        {
            var t = fragment;
            if (t.EndsWith(".")) t = t[..^1];
            return CapitalizedItem(t);
        });
        head = TrimTrailingEnders(head) + ":";
        return head + "\n\n" + string.Join("\n", items.Select(i => "• " + i));
    }

    /// <summary>
    /// True when a first word exists after lowercasing and stripping edge punctuation and that word
    /// is not in NotItemStarters.
    /// </summary>
    private static bool NounPhraseLike(string s)
    {
        var w = FirstWordLowerTrimmed(s);
        return w != null && !NotItemStarters.Contains(w);
    }

    public static string? ConceptsBulletList(string text)
    {
        var s = text.Trim();
        if (s.Contains('\n')) return null;
        var sentences = SplitSentences(s);
        if (sentences.Count < 3) return null;
        var head = sentences[0];
        if (!ConceptsAnnounce.IsMatch(head) || WordCount(head) < 4) return null;

        var items = new List<string>();
        foreach (var sentence in sentences.Skip(1))
        {
            if (!IsConceptItem(sentence)) return null;
            var t = sentence;
            if (t.EndsWith(".")) t = t[..^1];
            var subItems = t.Split(',').Select(i => i.Trim()).ToList();
            if (subItems.Count >= 2 && subItems.All(p => p.Length > 0 && IsConceptItem(p)))
                items.AddRange(subItems);
            else
                items.Add(t);
        }
        if (items.Count < 2) return null;

        head = TrimTrailingEnders(head) + ":";
        return head + "\n\n" + string.Join("\n", items.Select(i => "• " + CapitalizedItem(i)));
    }

    /// <summary>
    /// Numbering needs an anchor ordinal such as "first" and at least two items. Ordinals other
    /// than the anchor seen before any item stay in the preamble. After the first ordinal-less
    /// sentence that follows the items, everything, including later ordinals, goes to the closing.
    /// For example, "Here is the plan: first, call the bank. Then book a room. Thanks." gives a
    /// preamble, "1. Call the bank.\n2. Book a room." and the closing "Thanks.".
    /// </summary>
    public static string? OrdinalNumberedList(string text)
    {
        var s = text.Trim();
        if (s.Contains('\n')) return null;
        var sentences = SplitSentences(s);

        var expanded = new List<string>();
        foreach (var sentence in sentences)
        {
            // A lead-in such as "Here is the plan: first, ..." is split at ": " so the lead-in
            // joins the preamble and the ordinal part can open the list.
            var colon = sentence.IndexOf(": ", StringComparison.Ordinal);
            if (colon >= 0)
            {
                var rest = sentence[(colon + 2)..];
                var restCheck = rest.ToLowerInvariant();
                if (restCheck.StartsWith("first") || restCheck.StartsWith("number one"))
                {
                    expanded.Add(sentence[..(colon + 2)].Trim());
                    expanded.Add(rest.Trim());
                    continue;
                }
            }
            expanded.Add(sentence);
        }
        sentences = expanded;

        if (sentences.Count < 2) return null;
        var preamble = new List<string>();
        var items = new List<string>();
        var closing = new List<string>();
        bool anchorSeen = false;
        foreach (var sentence in sentences)
        {
            var m = OrdinalOpener.Match(sentence);
            if (m.Success && closing.Count == 0)
            {
                var word = m.Groups[1].Value.ToLowerInvariant();
                if (items.Count == 0 && !AnchorWords.Contains(word))
                {
                    preamble.Add(sentence);
                }
                else
                {
                    anchorSeen = anchorSeen || AnchorWords.Contains(word);
                    var body = m.Groups[2].Value;
                    body = char.ToUpperInvariant(body[0]) + body[1..];
                    items.Add(body);
                }
            }
            else if (items.Count == 0)
                preamble.Add(sentence);
            else
                closing.Add(sentence);
        }

        // The numbering is rebuilt from position, so items are numbered 1, 2, 3 in sentence order,
        // whichever ordinal words were spoken.
        if (!anchorSeen || items.Count < 2) return null;
        var joined = string.Join("\n", items.Select((item, i) => $"{i + 1}. {item}"));
        var parts = new List<string>();
        if (preamble.Count > 0) parts.Add(string.Join(" ", preamble));
        parts.Add(joined);
        if (closing.Count > 0) parts.Add(string.Join(" ", closing));
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Splits at the last "the following" or "as follows" match and accepts multi-line text. The
    /// heading runs up to that match and ends with a single colon. The rest is cut into sentences,
    /// and each sentence contributes its comma chunks as items until a closing cue starts a closing
    /// paragraph. For example, "Please bring the following: tent, stove, sleeping bag. Thanks."
    /// gives three bullets and the closing "Thanks.".
    /// </summary>
    public static string? AnnouncedBulletList(string text)
    {
        var matches = AnnouncementPattern.Matches(text);
        if (matches.Count == 0) return null;
        var last = matches[^1];
        var head = text[..(last.Index + last.Length)].Trim();
        var tail = text[(last.Index + last.Length)..].Trim();
        if (tail.Length == 0) return null;
        head = TrimTrailingEnders(head) + ":";

        var rest = new List<string>();
        foreach (var para in tail.Split('\n'))
            rest.AddRange(SplitSentences(para));

        // A sentence ends the list when, lowercased, it begins with a closing cue or reads like a
        // section header such as "section 2".
        bool EndsTheList(string s)
        {
            var lower = s.ToLowerInvariant();
            var closingCues = new[] { "please ", "let me know", "thank you", "thanks", "looking forward",
                "could you", "can you", "would you", "feel free", "in summary", "in conclusion", "otherwise" };
            if (closingCues.Any(c => lower.StartsWith(c))) return true;
            return SectionHeader.IsMatch(lower);
        }

        var items = new List<string>();
        var closing = new List<string>();
        foreach (var sentence in rest)
        {
            // A closing cue counts only once two items exist, so a leading "Please ..." sentence
            // still becomes an item. Once the closing starts, every later sentence joins it.
            if (closing.Count == 0 && items.Count >= 2 && EndsTheList(sentence))
            {
                closing.Add(sentence);
                continue;
            }

            if (closing.Count > 0)
            {
                closing.Add(sentence);
                continue;
            }

            items.AddRange(CommaChunks(sentence));
        }

        // Trailing periods left on whole-sentence items are removed here. Empty items are dropped
        // before the two-item minimum is checked.
        items = items.Select(item => item.EndsWith(".") ? item[..^1] : item)
            .Where(item => item.Length > 0).ToList();
        if (items.Count < 2) return null;
        var result = head + "\n\n" + string.Join("\n", items.Select(i => "• " + i));
        if (closing.Count > 0)
            result += "\n\n" + string.Join(" ", closing);
        return result;
    }

    /// <summary>
    /// A sentence is split only when it has enough chunks: 2 if every chunk has at least 6 words,
    /// otherwise 3. No chunk may exceed 12 words or start with a clause starter. Otherwise the
    /// sentence is returned whole, period included, as a single item.
    /// </summary>
    private static List<string> CommaChunks(string sentence)
    {
        var s = sentence;
        if (s.EndsWith(".")) s = s[..^1];
        var chunks = s.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        var minCount = chunks.All(c => WordCount(c) >= 6) ? 2 : 3;
        if (chunks.Count < minCount) return new List<string> { sentence };
        foreach (var chunk in chunks)
        {
            if (WordCount(chunk) > 12) return new List<string> { sentence };
            var first = FirstWordLowerTrimmed(chunk);
            if (first == null || ClauseStarters.Contains(first)) return new List<string> { sentence };
        }
        return chunks.Select(CapitalizedItem).ToList();
    }

    /// <summary>
    /// The first sentence that DeterministicBulletList can convert becomes the list. Following
    /// sentences accepted by PauseFragmentItems add bullets. Sentences before and after are
    /// rejoined as paragraphs. For example, "Thanks. We need milk, eggs, bread. Butter, jam. See
    /// you." gives "Thanks.", a five-bullet list, and "See you.".
    /// </summary>
    public static string? SentenceBulletList(string text)
    {
        var s = text.Trim();
        if (s.Contains('\n')) return null;
        var sentences = SplitSentences(s);
        if (sentences.Count < 2) return null;

        for (int i = 0; i < sentences.Count; i++)
        {
            var list = DeterministicBulletList(sentences[i]);
            if (list == null) continue;

            var extended = list;
            int j = i + 1;
            while (j < sentences.Count)
            {
                var continuation = PauseFragmentItems(sentences[j]);
                if (continuation == null) break;
                extended += "\n" + string.Join("\n", continuation.Select(e => "• " + e));
                j++;
            }
            // SplitSentences trimmed each sentence, so single spaces restore the surrounding
            // prose.
            var before = string.Join(" ", sentences.Take(i));
            var after = string.Join(" ", sentences.Skip(j));
            if (before.Length > 0) extended = before + "\n\n" + extended;
            if (after.Length > 0) extended += "\n\n" + after;
            return extended;
        }
        return null;
    }

    /// <summary>
    /// A sentence continues a list when it is not a question or exclamation and splits into at
    /// least two comma items. Each item must have 1 to 4 words and not start with a NotItemStarters
    /// word.
    /// </summary>
    public static List<string>? PauseFragmentItems(string sentence)
    {
        var t = sentence.Trim();
        if (t.Length == 0 || t.EndsWith("?") || t.EndsWith("!")) return null;
        if (t.EndsWith(".")) t = t[..^1];
        var items = t.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        if (items.Count < 2) return null;
        foreach (var item in items)
        {
            var words = WordCount(item);
            if (words < 1 || words > 4) return null;
            var starter = FirstWordLowerTrimmed(item);
            if (starter == null || NotItemStarters.Contains(starter)) return null;
        }
        return items.Select(CapitalizedItem).ToList();
    }

    /// <summary>
    /// Any ordinal cue found as a substring of the lowercased original keeps the numbering.
    /// Otherwise, if every "N. " line has 12 words or fewer after the marker, all of them become
    /// bullets. For example, "1. Milk\n2. Eggs" becomes "• Milk\n• Eggs". A single longer line
    /// keeps every number.
    /// </summary>
    public static string DemoteUnspokenNumbering(string original, string result)
    {
        var lowerOriginal = original.ToLowerInvariant();
        if (OrdinalCues.Any(cue => lowerOriginal.Contains(cue)))
            return result;
        var lines = result.Split('\n');
        var markerLines = new List<int>();
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            var dot = line.IndexOf('.');
            // Both the digit prefix and the following space are required, so a line starting "1.5
            // kg" is not a marker.
            if (dot > 0 && int.TryParse(line[..dot], out _) && dot + 1 < line.Length && line[dot + 1] == ' ')
                markerLines.Add(i);
        }
        if (markerLines.Count == 0) return result;
        foreach (var i in markerLines)
        {
            var line = lines[i].Trim();
            var content = line[(line.IndexOf('.') + 1)..];
            if (content.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 12) return result;
        }
        foreach (var i in markerLines)
        {
            var line = lines[i].Trim();
            // The rewritten line comes from the trimmed text, so indentation before a marker is
            // not kept.
            lines[i] = "• " + line[(line.IndexOf('.') + 2)..];
        }
        DiagLog.Log($"ai formatting: demoted unspoken numbering to bullets ({markerLines.Count} items)");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Only a lowercase first character is changed. An empty string or one starting with a digit or
    /// capital is returned as is.
    /// </summary>
    public static string CapitalizedItem(string item)
        => item.Length > 0 && char.IsLower(item[0])
            ? char.ToUpperInvariant(item[0]) + item[1..]
            : item;

    private static string CapitalizeFirstAlways(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string CapitalizeFirst(string s) => CapitalizeFirstAlways(s);

    /// <summary>
    /// Each '.', '!' or '?' closes a sentence, including one inside a number, so "Cost is 1.5
    /// units." yields "Cost is 1." and "5 units.". Text with no final ender is kept as the last
    /// sentence.
    /// </summary>
    private static List<string> SplitSentences(string text)
    {
        var results = new List<string>();
        var current = "";
        foreach (var c in text)
        {
            current += c;
            if (c is '.' or '!' or '?')
            {
                var trimmed = current.Trim();
                if (trimmed.Length > 0) results.Add(trimmed);
                current = "";
            }
        }
        var tail = current.Trim();
        if (tail.Length > 0) results.Add(tail);
        return results;
    }

    /// <summary>
    /// Lazily yields maximal runs of letters and digits. Apostrophes and hyphens separate words, so
    /// "it's" yields "it" and "s".
    /// </summary>
    private static IEnumerable<string> SplitWords(string text)
    {
        var current = "";
        foreach (var c in text)
        {
            if (char.IsLetter(c) || char.IsNumber(c)) current += c;
            else if (current.Length > 0) { yield return current; current = ""; }
        }
        if (current.Length > 0) yield return current;
    }

    /// <summary>
    /// Only spaces separate words here. An empty string counts 0.
    /// </summary>
    private static int WordCount(string s) =>
        s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// A sentence counts as an item when its first word ends in "ing", is a question word, or the
    /// whole text has six words or fewer. For example, "Reviewing the long list of vendor contracts
    /// for next year" passes on "ing" despite its length. Blank text fails.
    /// </summary>
    internal static bool IsConceptItem(string s)
    {
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var first = FirstWordLowerTrimmed(s);
        if (first == null) return false;
        if (first.EndsWith("ing")) return true;
        if (new[] { "what", "which", "how", "who", "when", "where", "why" }.Contains(first))
            return true;
        return words.Length <= 6;
    }

    /// <summary>
    /// "(Apples," gives "apples". A token made only of punctuation gives "" rather than null.
    /// </summary>
    private static string? FirstWordLowerTrimmed(string s)
    {
        var first = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (first == null) return null;
        first = first.ToLowerInvariant();
        int start = 0, end = first.Length;
        while (start < end && char.IsPunctuation(first[start])) start++;
        while (end > start && char.IsPunctuation(first[end - 1])) end--;
        return first[start..end];
    }

    /// <summary>
    /// Strips any run of '.', ':' or ',' from the end, so callers can append exactly one colon.
    /// </summary>
    private static string TrimTrailingEnders(string s)
    {
        while (s.Length > 0 && (s[^1] == '.' || s[^1] == ':' || s[^1] == ','))
            s = s[..^1];
        return s;
    }

    /// <summary>
    /// A null field means that part was not found. Body is always set and may be empty.
    /// </summary>
    public sealed class LetterParts
    {
        public string? Subject;
        public string? Greeting;
        public string Body = "";
        public string? Signoff;
    }

    /// <summary>
    /// Anchored at the start and case-insensitive. The lazy group ends at the first ender followed
    /// by whitespace or the end of text.
    /// </summary>
    private static readonly Regex SubjectPattern = new(
        @"^(?i)subject[:,]?\s+(.+?)[.!?](\s+|$)", RegexOptions.Compiled);

    /// <summary>
    /// One to three name words must follow the greeting word and end in ',' or '.'. Under (?i),
    /// [a-z] also matches capitals. The lazy repeat takes the fewest words before that punctuation.
    /// </summary>
    private static readonly Regex GreetingPattern = new(
        @"^(?i)(dear|deer|hi|hello|hey)[, ]+([a-z][\w'-]*(?: [a-z][\w'-]*){0,2}?)[,.](\s+|$)", RegexOptions.Compiled);

    /// <summary>
    /// (?-i:[A-Z]) makes each of the one or two name words start with a capital even though the
    /// rest is case-insensitive. The closing must be preceded by whitespace and sit at the very end
    /// of the text.
    /// </summary>
    private static readonly Regex SignoffPattern = new(
        @"(?i)(?:[.!?,]\s+|\s+)(best regards|kind regards|warm regards|best wishes|best|regards|sincerely|thanks|thank you|many thanks|cheers|yours truly|yours sincerely)[,.]?\s+((?-i:[A-Z])[\w'-]*(?: (?-i:[A-Z])[\w'-]*)?)([.!?]?)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Words a rule may remove without rejection: sequence words dropped by numbering, and "and"
    /// dropped by splitting "x and y".
    /// </summary>
    private static readonly HashSet<string> AllowedDrops = new()
    {
        "first", "firstly", "second", "secondly", "third", "thirdly", "fourth", "fourthly", "fifth", "fifthly",
        "sixth", "seventh", "eighth", "ninth", "tenth", "next", "then", "finally", "lastly", "last", "of", "all",
        "number", "one", "two", "three", "deer", "and",
    };

    /// <summary>
    /// The lazy prefix picks the earliest strong cue. An optional colon stays in the head, and the
    /// tail is everything after the following spaces.
    /// </summary>
    private static readonly Regex StrongLazyCue = new(
        @"(?i)^(.*?\b(?:includes?|included|including|as follows|the following|namely)\b:?)[ ]+(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// The cue must begin within the first 80 characters. The greedy prefix prefers the latest cue
    /// that does.
    /// </summary>
    private static readonly Regex GeneralCue = new(
        @"(?i)^(.{0,80}\b(?:buy|get|bring|grab|pack|need|needs|want|wants|include|includes|including|add|pick up|write|wrote|discuss|discussed|cover|covers|covered|list|listed|mention|mentioned|about|regarding|concerning|namely|such as|opinions? on|thoughts? on|views on|feedback on|input on)\b:?)[ ]+(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Checked against the head only, after any prefix was removed.
    /// </summary>
    private static readonly Regex StrongCueCheck = new(
        @"(?i)\b(includes?|included|including|as follows|the following|namely|such as)\b", RegexOptions.Compiled);

    private static readonly Regex MidStrengthCueCheck = new(
        @"(?i)\b(about|regarding|concerning|opinions? on|thoughts? on|views on|feedback on|input on|discuss|discussed|cover|covers|covered)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// An item starting with one of these reads as a clause, and the whole list is rejected.
    /// </summary>
    private static readonly HashSet<string> ClauseStarters = new()
    {
        "which", "that", "who", "because", "but", "so", "although", "though", "since", "and",
        "when", "while", "if", "then", "yet", "nor",
    };

    /// <summary>
    /// Used only when moving long trailing items out of a list.
    /// </summary>
    private static readonly HashSet<string> ProseStarters = new()
    {
        "it", "he", "she", "they", "we", "you", "i", "there", "this", "that", "please", "could", "would",
        "can", "let",
    };

    /// <summary>
    /// A fragment starting with one of these is not taken as a list item.
    /// </summary>
    private static readonly HashSet<string> NotItemStarters = new()
    {
        "it", "its", "it's", "he", "she", "they", "we", "you", "i", "i'm", "this", "that", "these", "those",
        "there", "is", "was", "are", "were", "done", "yes", "no", "ok", "okay", "thanks", "so", "and", "but",
        "then", "now", "also", "please", "why", "what", "how",
    };

    private static readonly Regex FragmentIntroCue = new(
        @"(?i)\b(about|regarding|concerning|including|namely|list|listed|following)\b", RegexOptions.Compiled);

    /// <summary>
    /// The trailing space means a cue that ends the head right before its period is not used as a
    /// tail split.
    /// </summary>
    private static readonly Regex FragmentTailCue = new(
        @"(?i)\b(about|regarding|concerning|including) ", RegexOptions.Compiled);

    /// <summary>
    /// The intent phrase, the verb and the noun must appear in that order, with any text between
    /// them.
    /// </summary>
    private static readonly Regex ConceptsAnnounce = new(
        @"(?i)\b(i'd like to|i would like to|i want to|i wanted to|let me|let's|i'll|i will|i'm going to|i am going to|here are|these are|we need to|going to)\b.*\b(describe|describing|list|listing|outline|outlining|cover|covering|discuss|discussing|address|addressing|mention|go over|go through|talk about|raise)\b.*\b(concepts?|points?|topics?|items?|ideas?|tasks?|steps?|questions?|areas?|issues?|things)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Longer forms come before shorter ones, such as "firstly" before "first", so group 1 captures
    /// the full phrase that the AnchorWords check then compares.
    /// </summary>
    private static readonly Regex OrdinalOpener = new(
        @"^(?i)(first of all|firstly|first|number one|secondly|second|number two|thirdly|third|number three|fourthly|fourth|fifthly|fifth|sixth|seventh|eighth|ninth|tenth|next|then|finally|lastly|last of all)[,:]?\s+(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Only these can open a numbered list. Other ordinals continue an open list or stay in the
    /// preamble.
    /// </summary>
    private static readonly HashSet<string> AnchorWords = new() { "first", "firstly", "first of all", "number one" };

    /// <summary>
    /// One optional word may follow "the following", as in "the following items:". A '.', ':' or
    /// ',' must come next.
    /// </summary>
    private static readonly Regex AnnouncementPattern = new(
        @"(?i)\b(?:the following(?: \w+)?|as follows)[.:,]", RegexOptions.Compiled);

    /// <summary>
    /// There is no case option, so callers pass lowercased text.
    /// </summary>
    private static readonly Regex SectionHeader = new(@"^(section|clause|article|part|chapter|schedule|exhibit|appendix)\s+\w+", RegexOptions.Compiled);

    /// <summary>
    /// Matched as substrings of the lowercased original. The non-English cues are unaffected by
    /// lowercasing.
    /// </summary>
    private static readonly string[] OrdinalCues = new[]
    {
        "first", "firstly", "second", "secondly", "third", "number one", "step one", "one,", "1.", "point one",
        "第一", "一、", "その一", "まず", "第一に", "一つ目",
    };
}
