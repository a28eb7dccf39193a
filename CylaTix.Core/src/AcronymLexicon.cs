using System.Text;
using System.Text.RegularExpressions;

namespace CylaTix.Core;

/// <summary>
/// Policy: enough phonetic coverage to look intentional, never exhaustive. Only casing
/// and spelled-out letter runs are rewritten; ordinary words are left alone.
///
/// <para>
/// Lone letters: C R Y U Q become "see", "are"/"our", "why", "you", "cue"/"queue"
/// unless the context marks them as letters ("option C", "Y axis", "U turn", "Q3 guidance").
/// </para>
/// </summary>
public static class AcronymLexicon
{
    public static readonly Dictionary<string, string> Entries = new()
    {
        // network/transfer
        ["http"] = "HTTP", ["https"] = "HTTPS", ["html"] = "HTML", ["css"] = "CSS",
        ["ssl"] = "SSL", ["tls"] = "TLS", ["ssh"] = "SSH", ["ftp"] = "FTP", ["sftp"] = "SFTP",
        ["dns"] = "DNS", ["cdn"] = "CDN", ["url"] = "URL", ["uri"] = "URI",
        ["api"] = "API", ["sdk"] = "SDK", ["json"] = "JSON", ["xml"] = "XML", ["yaml"] = "YAML",
        ["sql"] = "SQL", ["php"] = "PHP", ["csv"] = "CSV", ["rss"] = "RSS",
        ["vpn"] = "VPN", ["lan"] = "LAN", ["tcp"] = "TCP", ["udp"] = "UDP",
        ["smtp"] = "SMTP", ["imap"] = "IMAP", ["oauth"] = "OAuth", ["www"] = "WWW",
        // hardware/display/device
        ["asp"] = "ASP", ["cpu"] = "CPU", ["gpu"] = "GPU", ["ram"] = "RAM",
        ["ssd"] = "SSD", ["hdd"] = "HDD", ["usb"] = "USB", ["hdmi"] = "HDMI",
        ["lcd"] = "LCD", ["led"] = "LED", ["oled"] = "OLED", ["nfc"] = "NFC",
        ["gps"] = "GPS", ["wifi"] = "Wi-Fi", ["iot"] = "IoT",
        // ai / tooling
        ["llm"] = "LLM", ["gpt"] = "GPT", ["ocr"] = "OCR", ["saas"] = "SaaS",
        ["cli"] = "CLI", ["gui"] = "GUI", ["ide"] = "IDE",
        // platforms
        ["macos"] = "macOS", ["ios"] = "iOS",
        // file formats
        ["pdf"] = "PDF", ["png"] = "PNG", ["jpeg"] = "JPEG", ["jpg"] = "JPG", ["gif"] = "GIF",
        ["svg"] = "SVG", ["zip"] = "ZIP", ["mp3"] = "MP3", ["mp4"] = "MP4", ["webp"] = "WebP",
        ["heic"] = "HEIC",
        // business
        ["ceo"] = "CEO", ["cfo"] = "CFO", ["cto"] = "CTO", ["coo"] = "COO", ["cmo"] = "CMO",
        ["kpi"] = "KPI", ["roi"] = "ROI", ["b2b"] = "B2B", ["b2c"] = "B2C", ["faq"] = "FAQ",
        ["asap"] = "ASAP", ["eta"] = "ETA", ["rsvp"] = "RSVP", ["crm"] = "CRM",
        ["erp"] = "ERP", ["seo"] = "SEO", ["nda"] = "NDA", ["ipo"] = "IPO", ["llc"] = "LLC",
        ["sku"] = "SKU",
        // science/health
        ["dna"] = "DNA", ["rna"] = "RNA", ["mri"] = "MRI", ["ecg"] = "ECG", ["ekg"] = "EKG",
        ["icu"] = "ICU", ["hiv"] = "HIV", ["covid"] = "COVID",
        // currencies / money / banking
        ["usd"] = "USD", ["eur"] = "EUR", ["gbp"] = "GBP", ["jpy"] = "JPY", ["cny"] = "CNY",
        ["rmb"] = "RMB", ["chf"] = "CHF", ["cad"] = "CAD", ["aud"] = "AUD", ["nzd"] = "NZD",
        ["hkd"] = "HKD", ["sgd"] = "SGD", ["inr"] = "INR", ["krw"] = "KRW", ["thb"] = "THB",
        ["twd"] = "TWD", ["aed"] = "AED", ["sar"] = "SAR", ["brl"] = "BRL", ["mxn"] = "MXN",
        ["zar"] = "ZAR", ["sek"] = "SEK", ["nok"] = "NOK", ["dkk"] = "DKK", ["pln"] = "PLN",
        ["czk"] = "CZK", ["huf"] = "HUF", ["rub"] = "RUB", ["ils"] = "ILS", ["idr"] = "IDR",
        ["myr"] = "MYR", ["vnd"] = "VND", ["try"] = "TRY", ["vat"] = "VAT", ["gdp"] = "GDP",
        ["apr"] = "APR", ["etf"] = "ETF", ["atm"] = "ATM", ["pin"] = "PIN", ["iban"] = "IBAN",
        ["swift"] = "SWIFT",
        // org/media brands
        ["nasa"] = "NASA", ["fbi"] = "FBI", ["cia"] = "CIA", ["usa"] = "USA", ["nyc"] = "NYC",
        ["ufo"] = "UFO", ["diy"] = "DIY", ["bbc"] = "BBC", ["cnn"] = "CNN", ["nba"] = "NBA",
        ["nfl"] = "NFL", ["fifa"] = "FIFA",
        // company/product casing
        ["iphone"] = "iPhone", ["ipad"] = "iPad", ["icloud"] = "iCloud",
        ["youtube"] = "YouTube", ["github"] = "GitHub", ["whatsapp"] = "WhatsApp",
        ["linkedin"] = "LinkedIn", ["paypal"] = "PayPal", ["ebay"] = "eBay",
        // specialized domains
        ["asr"] = "ASR", ["ff"] = "FF", ["tts"] = "TTS", ["vad"] = "VAD", ["vram"] = "VRAM",
        ["wer"] = "WER",
    };

    /// <summary>
    /// Entries that are also ordinary words: a bare occurrence keeps its casing. Spelled-out
    /// runs and the digit-adjacent forms below still apply.
    /// </summary>
    public static readonly HashSet<string> NoBareCasing = new()
    {
        "ram", "led", "zip", "pin", "swift", "asp", "eta", "apr", "www",
        "try", "cad", "rub", "vat",
    };
    private static readonly Regex[] DigitAdjacentRegexes =
    [
        // Beside a digit: "2 try", "10 cad", "cad 10".
        new(@"(?i)(?<=\d )try\b", RegexOptions.Compiled),
        new(@"(?i)(?<=\d )rub\b", RegexOptions.Compiled),
        new(@"(?i)(?<=\d )cad\b|\bcad(?= \d)", RegexOptions.Compiled),
    ];

    private static readonly Dictionary<string, char> LetterNames = new()
    {
        ["bee"] = 'B', ["sea"] = 'C', ["see"] = 'C', ["dee"] = 'D', ["ee"] = 'E',
        ["ef"] = 'F', ["eff"] = 'F', ["gee"] = 'G', ["each"] = 'H', ["aitch"] = 'H',
        ["eye"] = 'I', ["jay"] = 'J', ["kay"] = 'K', ["el"] = 'L', ["ell"] = 'L',
        ["em"] = 'M', ["en"] = 'N', ["oh"] = 'O', ["pee"] = 'P', ["cue"] = 'Q',
        ["queue"] = 'Q', ["are"] = 'R', ["ess"] = 'S', ["tee"] = 'T', ["tea"] = 'T',
        ["you"] = 'U', ["vee"] = 'V', ["ex"] = 'X', ["why"] = 'Y', ["zee"] = 'Z', ["zed"] = 'Z',
    };
    /// <summary>"the uk" → "the UK"; only right after "the".</summary>
    private static readonly Regex TwoLetterRegex = new(
        @"(?i)(?<=\bthe )(uk|us|eu|un|nz|hk)\b(?!['\w])", RegexOptions.Compiled);
    /// <summary>
    /// Two-letter entries that may be glued, and only from bare capital letters:
    /// "F F" → "FF". Spoken letter names never form them.
    /// </summary>
    internal static readonly HashSet<string> TwoLetterGlue = new(StringComparer.Ordinal) { "ff" };
    private static readonly HashSet<string> ContractionTails = new(StringComparer.Ordinal)
        { "re", "s", "t", "ll", "ve", "d", "m" };

    /// <summary>
    /// Number word followed by a capital letter becomes the compact form:
    /// "two D" → "2D", "four K" → "4K", "five G" → "5G".
    /// </summary>
    private static readonly (string pattern, string form)[] DigitLetterForms =
    {
        (@"\b(?i:two) D\b", "2D"), (@"\b(?i:three) D\b", "3D"),
        (@"\b(?i:four) K\b", "4K"), (@"\b(?i:five) K\b", "5K"),
        (@"\b(?i:eight) K\b", "8K"),
        (@"\b(?i:ten) K\b", "10K"),
        (@"\b(?i:four) G\b", "4G"), (@"\b(?i:five) G\b", "5G"),
    };

    /// <summary>Precompiled once.</summary>
    private static readonly (Regex re, string form)[] TechRegexes = DigitLetterForms
        .Select(f => (new Regex(f.pattern, RegexOptions.Compiled), f.form)).ToArray();
    private static readonly (Regex re, string written)[] CasingRegexes = Entries
        .Where(static e => !NoBareCasing.Contains(e.Key))
        .Select(e => (new Regex(@"(?<![@./\w])" + Regex.Escape(e.Key) + @"(?![@/\w]|\.[A-Za-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled), e.Value))
        .ToArray();
    /// <summary>Label contexts after which a lone C/R/Y/U/Q stays a letter (see "LetterRules").</summary>
    private static readonly HashSet<string> LetterLabelWords = new()
    {
        "letter", "option", "section", "part", "plan", "type", "grade", "class",
        "category", "appendix", "exhibit", "schedule", "annex", "item", "row",
        // "team B/X", "building C", "gate R", "hall E", "unit A".
        "column", "point", "vitamin", "hepatitis", "team", "group", "building",
        "gate", "hall", "unit", "block", "exam", "form", "factor", "curve",
        "capital", "bracket", "brackets", "parenthesis", "parentheses",
    };
    private static readonly char[] LoneLetterTargets = ['C', 'R', 'Y', 'U', 'Q'];

    public static string Apply(string text)
    {
        string result = GlueLetterRuns(ReconstructFusedSpellings(text));
        result = TechAbbreviations(result);
        result = NormalizeCasing(result);
        foreach (var re in DigitAdjacentRegexes)
            result = re.Replace(result, static m => m.Value.ToUpperInvariant());
        result = TwoLetterRegex.Replace(result, static m => m.Value.ToUpperInvariant());
        return result;
    }

    /// <summary>
    /// Spelled letters render as a word when the letters form a real English word or a
    /// contraction of one ("DON'T"); runs of only A/I or shorter than three never do.
    /// </summary>
    internal static string? WordTableRenders(string letters)
    {
        string bare = letters.Replace("'", "");
        if (bare.Length < 3 || !bare.Any(ch => ch != 'A' && ch != 'I')) return null;
        string lower = letters.ToLowerInvariant();
        if (TextCleaner.IsRealEnglishWord(lower) || CommonWords.Set.Contains(lower))
            return letters.ToUpperInvariant();
        if (letters.Contains('\''))
        {
            var parts = lower.Split('\'');
            if (parts.Length == 2 && ContractionTails.Contains(parts[1]) && parts[0].Length >= 2
                && TextCleaner.IsRealEnglishWord(parts[0]))
                return letters.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>Does the word after a "X." letter still belong to the spelled run?</summary>
    internal static bool ContinuesSpelledRun(string nextWord, string letters)
    {
        if (nextWord.Length == 1 && char.IsLetter(nextWord[0])) return true;
        if (LetterNames.ContainsKey(nextWord.ToLowerInvariant())) return true;
        return nextWord.Length >= 2 && nextWord.Length <= 4 && char.IsUpper(nextWord[0])
            && nextWord.All(char.IsLetter) && !CommonWords.Set.Contains(nextWord.ToLowerInvariant())
            && WordTableRenders(letters + nextWord.ToUpperInvariant()) != null;
    }

    /// <summary>Splits a token into its core and trailing punctuation.</summary>
    private static (string core, string punct) CoreOf(string t)
    {
        string core = t, punct = "";
        while (core.Length > 0 && !char.IsLetterOrDigit(core[^1]))
        {
            punct = core[^1] + punct;
            core = core[..^1];
        }
        return (core, punct);
    }

    private static List<(string text, int start, int end)> WhitespaceTokens(string text)
    {
        var tokens = new List<(string text, int start, int end)>();
        int pos = 0;
        while (pos < text.Length)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            if (pos >= text.Length) break;
            int end = pos;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            tokens.Add((text[pos..end], pos, end));
            pos = end;
        }
        return tokens;
    }

    /// <summary>
    /// Reconstruct words whose spelling was split into odd pieces: a non-word followed by
    /// one letter that, with doubled letters collapsed, makes a common word; or one letter
    /// followed by hyphenated letter pieces ("D O-N-T" → "DON'T").
    /// </summary>
    internal static string ReconstructFusedSpellings(string text)
    {
        var toks = WhitespaceTokens(text);
        if (toks.Count < 2) return text;
        var edits = new List<(int start, int end, string replacement)>();
        int i = 0;
        while (i + 1 < toks.Count)
        {
            var (a, ap) = CoreOf(toks[i].text);
            var (b, bp) = CoreOf(toks[i + 1].text);
            int s = toks[i].start, e = toks[i + 1].end;
            if (ap.Length == 0 && a.Length >= 3 && a.All(char.IsLetter) && !CommonWords.Set.Contains(a.ToLowerInvariant())
                && b.Length == 1 && char.IsLetter(b[0]))
            {
                var fs = (a + b[0]).ToLowerInvariant();
                var deduped = new StringBuilder();
                foreach (char ch in fs)
                    if (deduped.Length == 0 || deduped[^1] != ch) deduped.Append(ch);
                string fix = deduped.ToString();
                if (fix != fs && fix.Length >= 4 && CommonWords.Set.Contains(fix))
                {
                    edits.Add((s, e, fix.ToUpperInvariant() + bp));
                    i += 2;
                    continue;
                }
            }
            if (ap.Length == 0 && a.Length == 1 && char.IsLetter(a[0])
                && toks[i + 1].text.Contains('-'))
            {
                var segs = b.Split('-');
                if (segs.Length >= 2 && segs.All(static p => p.Length > 0 && p.Length <= 2 && p.All(char.IsLetter)))
                {
                    string? word = null;
                    for (int cut = 1; cut < segs.Length; cut++)
                    {
                        string id = a + string.Concat(segs.Take(cut)) + "'" + string.Concat(segs.Skip(cut));
                        var word2 = WordTableRenders(id.ToUpperInvariant());
                        if (word2 != null) { word = word2; break; }
                    }
                    string joined = (a + string.Concat(segs)).ToLowerInvariant();
                    if (word == null && joined.Length >= 3 && CommonWords.Set.Contains(joined))
                        word = joined.ToUpperInvariant();
                    if (word != null)
                    {
                        edits.Add((s, e, word + bp));
                        i += 2;
                        continue;
                    }
                }
            }
            i++;
        }
        if (edits.Count == 0) return text;
        var result = new StringBuilder(text);
        foreach (var (s, e, r) in edits.AsEnumerable().Reverse())
        {
            result.Remove(s, e - s);
            result.Insert(s, r);
        }
        return result.ToString();
    }

    /// <summary>
    /// Glue runs of spelled letters ("H T T P", "aitch tee tee pee", "c-a-t") into an
    /// entry's written form or, for bare capitals, into the word they spell.
    /// </summary>
    private static string GlueLetterRuns(string text)
    {
        var toks = WhitespaceTokens(text);
        // "a-b-c" counts as separate letters.
        var split = new List<(string text, int start, int end)>();
        foreach (var tok in toks)
        {
            string core = tok.text.TrimEnd('.', ',', ';', ':', '!', '?').TrimStart('.', ',', ';', ':', '!', '?');
            var parts = core.Split('-');
            if (parts.Length >= 3 && parts.All(static p => p.Length == 1 && char.IsLetter(p[0])))
            {
                // A leading period or ellipsis stays before the letters, outside the pieces.
                int lead = tok.text.IndexOf(core, StringComparison.Ordinal);
                string trail = tok.text[(lead + core.Length)..];
                for (int p = 0; p < parts.Length; p++)
                    split.Add((p == parts.Length - 1 ? parts[p] + trail : parts[p], tok.start + lead, tok.end));
                continue;
            }
            split.Add(tok);
        }
        toks = split;

        var edits = new List<(int start, int end, string replacement)>();
        int i = 0, wordGlueFrom = 0;
        while (i < toks.Count)
        {
            var run = new StringBuilder();
            string trail = "";
            bool sawName = false, sawBare = false, endsOnArticle = false;
            int j = i;
            while (j < toks.Count)
            {
                var (core, punct) = CoreOf(toks[j].text);
                var letter = AsLetter(core);
                if (letter.HasValue)
                {
                    run.Append(letter.Value.letter);
                    if (letter.Value.bare) sawBare = true; else sawName = true;
                    endsOnArticle = false;
                    trail = punct;
                    j++;
                    // "U.S.A": a period after a bare letter does not end the run.
                    if (trail == "." && letter.Value.bare && j < toks.Count
                        && ContinuesSpelledRun(CoreOf(toks[j].text).core, run.ToString()))
                    {
                        trail = "";
                        continue;
                    }
                    if (trail.Length <= 0) continue;
                    break;
                }
                if (core.ToLowerInvariant() == "apostrophe" && run.Length > 0 && punct.Length == 0 && j + 1 < toks.Count
                    && AsLetter(CoreOf(toks[j + 1].text).core).HasValue)
                {
                    run.Append('\'');
                    j++;
                    continue;
                }
                if (run.ToString().Count(ch => ch != '\'') >= 2 && sawBare && core.Length >= 2 && core.Length <= 4
                    && char.IsUpper(core[0]) && core.All(char.IsLetter) && !CommonWords.Set.Contains(core.ToLowerInvariant())
                    && WordTableRenders(run.ToString() + core.ToUpperInvariant()) != null)
                {
                    run.Append(core.ToUpperInvariant());
                    sawBare = true;
                    endsOnArticle = false;
                    trail = punct;
                    j++;
                    break;
                }
                if ((core != "A" && core != "I") || run.Length <= 0) break;
                run.Append(core[0]);
                endsOnArticle = true;
                trail = punct;
                j++;
                if (trail.Length > 0) break;
            }

            // A run ending on "A"/"I" is more likely prose than spelling.
            if (endsOnArticle)
            {
                i++;
                continue;
            }

            string letters = run.ToString();
            int letterCount = letters.Count(ch => ch != '\'');
            bool bareCapitals = sawBare && !sawName;
            if (bareCapitals)
            {
                for (int k = i; k < j; k++)
                {
                    string c = CoreOf(toks[k].text).core;
                    if (c.Length != 1 || c != c.ToUpperInvariant())
                    {
                        bareCapitals = false;
                        break;
                    }
                }
            }
            if (letters.Length >= 3 && Entries.TryGetValue(letters.ToLowerInvariant(), out var written))
            {
                edits.Add((toks[i].start, toks[j - 1].end, written + trail));
                i = j;
                continue;
            }
            if (letters.Length == 2 && bareCapitals && TwoLetterGlue.Contains(letters.ToLowerInvariant())
                && Entries.TryGetValue(letters.ToLowerInvariant(), out var twoLetter))
            {
                edits.Add((toks[i].start, toks[j - 1].end, twoLetter + trail));
                i = j;
                continue;
            }
            if (letterCount >= 3 && sawBare && !sawName && i >= wordGlueFrom)
            {
                var word = WordTableRenders(letters);
                if (word != null)
                {
                    edits.Add((toks[i].start, toks[j - 1].end, word + trail));
                    i = j;
                    continue;
                }
            }
            if (letterCount >= 3 && sawBare) wordGlueFrom = Math.Max(wordGlueFrom, j);
            i++;
        }
        if (edits.Count == 0) return text;
        var result = new StringBuilder(text);
        foreach (var (s, e, r) in edits.AsEnumerable().Reverse())
        {
            result.Remove(s, e - s);
            result.Insert(s, r);
        }
        return result.ToString();
    }

    private static string TechAbbreviations(string text)
    {
        foreach (var (re, form) in TechRegexes)
            text = re.Replace(text, form);
        return text;
    }

    private static string NormalizeCasing(string text)
    {
        foreach (var (re, written) in CasingRegexes)
            text = re.Replace(text, m => m.Value == written ? m.Value : written);
        return text;
    }

    /// <summary>
    /// Lone-letter passes: uppercase letter sequences, resolve C/R/Y/U/Q homophones,
    /// then turn "letter x" into "X".
    /// </summary>
    public static string LetterRules(string text)
        => LetterCommand(LoneLetterHomophones(SequenceCasing(text)));

    /// <summary>"letter b" → "B", except "a letter b" or "lowercase letter b".</summary>
    private static string LetterCommand(string text)
        => Regex.Replace(text, @"(?i)(?<!\b(?:a|an|the) )\bletter ([a-z])\b(?!')", m =>
        {
            var prev = LastWord(text[..m.Index])?.ToLowerInvariant();
            if (prev != null && new[] { "uppercase", "lowercase", "capital", "upper", "lower",
                    "small", "big", "little", "case" }.Contains(prev))
                return m.Value;
            return m.Groups[1].Value.ToUpperInvariant();
        });

    /// <summary>Two or more capital lone letters: the other lone letters (bar a/i) are capitalized too.</summary>
    private static string SequenceCasing(string text)
    {
        if (Regex.Matches(text, @"\b[A-HJ-Z]\b").Count < 2) return text;
        return Regex.Replace(text, @"(?<!')\b([b-hj-z])\b(?!')", m => m.Value.ToUpperInvariant());
    }

    private static string LoneLetterHomophones(string text)
    {
        string result = text;
        foreach (char target in LoneLetterTargets)
        {
            var re = new Regex($@"\b{target}\b(?!['.\-][A-Za-z0-9])");
            foreach (Match m in re.Matches(result).Cast<Match>().Reverse())
            {
                string before = result[..m.Index];
                string after = result[(m.Index + m.Length)..];
                string? prev = LastWord(before)?.ToLowerInvariant();
                string? next = FirstWord(after);

                // "(C)", "option C": a letter.
                if (before.EndsWith("(") || (after.Length > 0 && after[0] == ')')) continue;
                if (prev != null && LetterLabelWords.Contains(prev)) continue;
                if (IsStandaloneLetter(prev))
                {
                    if (!(target == 'Q' && (prev == "a" || prev == "i"))) continue;
                    if (IsStandaloneLetter(LastWord(DropLast(before, prev!.Length + 1))?.ToLowerInvariant())) continue;
                }
                if (target is 'U' or 'Y')
                {
                    if (ContinuesLetterSequence(after)) continue;
                }
                else if (IsStandaloneLetter(next?.ToLowerInvariant()))
                {
                    continue;
                }
                // "C and D", "B or C".
                if (next != null && (next.ToLowerInvariant() == "and" || next.ToLowerInvariant() == "or")
                    && IsStandaloneLetter(FirstWord(DropFirst(after, next.Length + 1))?.ToLowerInvariant()))
                    continue;
                if ((prev == "and" || prev == "or")
                    && IsStandaloneLetter(LastWord(DropLast(before, prev.Length + 1))?.ToLowerInvariant()))
                    continue;
                if ((target == 'C' || target == 'R') && (prev == "a" || prev == "an")) continue;
                if (before.Length > 0 && "-_/".IndexOf(before[^1]) >= 0) continue;
                if (prev is "dash" or "hyphen" or "slash" or "backslash" or "underscore" or "dot") continue;
                if (IsLetterPlural(next) || IsLetterPlural(LastWord(before))) continue;
                if (next != null && next.ToLowerInvariant() is "major" or "minor" or "sharp" or "flat") continue;
                if (next != null && next.Length > 0 && char.IsDigit(next[0])) continue;
                if (after.Length > 0 && after[0] == ',')
                {
                    string rest = DropFirst(after, 2);
                    if (target is 'U' or 'Y')
                    {
                        if (ContinuesLetterSequence(rest)) continue;
                    }
                    else if (IsStandaloneLetter(FirstWord(rest)?.ToLowerInvariant()))
                    {
                        continue;
                    }
                }
                if (IsAllCapsRun(LastWord(before)) || IsAllCapsRun(next)) continue;
                if (target == 'C')
                {
                    string? prevWord = LastWord(before);
                    if ((IsCapitalWord(prevWord) && IsCapitalWord(next))
                        || (IsCapitalWord(prevWord) && after.StartsWith(". ", StringComparison.Ordinal)
                            && IsCapitalWord(FirstWord(DropFirst(after, 2))))
                        || (next != null && new[] { "plus", "compiler", "code", "language", "programmer",
                                "programmers", "guys", "developer", "developers", "library", "libraries",
                                "standard", "syntax" }.Contains(next.ToLowerInvariant()))
                        || (prev != null && new[] { "in", "chapter", "section", "appendix", "vitamin",
                                "hepatitis", "exhibit", "grade", "class", "type", "option", "route", "plan",
                                "schedule", "language", "programming", "plain", "objective" }.Contains(prev))
                        || after.TrimStart(' ').ToLowerInvariant().StartsWith("is for ", StringComparison.Ordinal))
                        continue;
                }

                string word;
                switch (target)
                {
                    case 'C':
                        word = "see";
                        break;
                    case 'R':
                    {
                        bool atEnd = after.Length == 0 || ",;:.!?".IndexOf(after[0]) >= 0;
                        if (prev != null && new[] { "we", "you", "they", "there", "here", "who", "what", "how" }.Contains(prev))
                            word = "are";
                        else if (!atEnd && next != null && next.Length > 0 && char.IsLetter(next[0])
                            && !new[] { "and", "or", "but", "so", "then", "than", "of", "in", "on", "at", "to",
                                "is", "was" }.Contains(next.ToLowerInvariant()))
                            word = "our";
                        else
                            word = "are";
                        break;
                    }
                    case 'Y':
                        if ((next != null && new[] { "axis", "chromosome", "combinator", "intercept", "coordinate",
                                "value", "values", "equals" }.Contains(next.ToLowerInvariant()))
                            || (prev != null && new[] { "for", "equals", "times", "plus", "minus", "and",
                                "generation" }.Contains(prev)))
                            continue;
                        word = "why";
                        break;
                    case 'U':
                        if ((next != null && new[] { "turn", "turns", "boat", "boats", "haul", "bolt", "bend", "shape",
                                "shaped", "of", "grade", "grades" }.Contains(next.ToLowerInvariant()))
                            || (prev != null && new[] { "the", "rated", "rating", "wii", "man", "manchester",
                                "and", "or" }.Contains(prev)))
                            continue;
                        word = "you";
                        break;
                    case 'Q':
                    {
                        var countWords = new HashSet<string> { "one", "two", "three", "four", "five", "six",
                            "seven", "eight", "nine", "ten", "first", "second", "third", "fourth" };
                        var periodWords = new HashSet<string> { "filings", "filing", "outlook", "results", "result",
                            "mix", "bookings", "pricing", "orders", "business", "earnings", "revenue", "revenues",
                            "guidance", "period", "comparison", "comps", "numbers", "margins", "margin",
                            "performance", "growth", "trends", "trend", "sales", "volume", "volumes", "free",
                            "force", "throughout" };
                        var periodPrepositions = new HashSet<string> { "into", "in", "for", "until", "during", "of",
                            "by", "since", "through", "to", "versus", "vs" };
                        string prevCore = TrimPunct(prev ?? "");
                        string nextCore = TrimPunct((next ?? "").ToLowerInvariant());
                        // "Q four", "three Q", "Q results": a quarter.
                        if (prevCore.Length > 0 && (countWords.Contains(prevCore) || prevCore.All(char.IsDigit))) continue;
                        if (nextCore.Length > 0
                            && (countWords.Contains(nextCore) || periodWords.Contains(nextCore) || nextCore.All(char.IsDigit)))
                            continue;
                        if ((after.Length == 0 || ",;:.!?".IndexOf(after[0]) >= 0) && periodPrepositions.Contains(prevCore))
                            continue;
                        var cueObjects = new HashSet<string> { "ball", "balls", "card", "cards", "stick", "sticks",
                            "up", "the", "them", "him", "her", "it", "music" };
                        var cueOwners = new HashSet<string> { "on", "miss", "missed", "take", "took", "taking", "your",
                            "my", "his", "her", "their", "our", "visual", "audio", "verbal", "social" };
                        if (next != null && cueObjects.Contains(TrimPunct(next.ToLowerInvariant())))
                            word = "cue";
                        else if (prev != null && cueOwners.Contains(prev))
                            word = "cue";
                        else
                            word = "queue";
                        break;
                    }
                    default:
                        continue;
                }
                if (before.Length == 0 || before.EndsWith(". ") || before.EndsWith("! ") || before.EndsWith("? "))
                    word = char.ToUpperInvariant(word[0]) + word[1..];
                result = result[..m.Index] + word + result[(m.Index + m.Length)..];
            }
        }
        return result;
    }

    private static string DropFirst(string s, int n) => n < s.Length ? s[n..] : "";
    private static string DropLast(string s, int n) => n < s.Length ? s[..^n] : "";
    /// <summary>Strips all leading and trailing punctuation from a word.</summary>
    private static string TrimPunct(string w)
    {
        int start = 0, end = w.Length;
        while (start < end && char.IsPunctuation(w[start])) start++;
        while (end > start && char.IsPunctuation(w[end - 1])) end--;
        return w[start..end];
    }
    private static bool IsLetterPlural(string? w) =>
        w != null && w.Length == 2 && char.IsUpper(w[0]) && w.EndsWith("s", StringComparison.Ordinal);
    private static bool IsAllCapsRun(string? w) => w != null && w.Length is >= 2 and <= 6 && w.All(ch => char.IsUpper(ch) && char.IsLetter(ch));
    private static bool IsCapitalWord(string? w)
    {
        if (w == null || w.Length < 2 || !char.IsUpper(w[0])) return false;
        var rest = w[1..];
        return rest.All(ch => char.IsLetter(ch) || ch == '\'' || ch == '-')
            && rest.Any(char.IsLower);
    }
    /// <summary>Does the text after a lone U/Y go on with another letter ("U V", "Y A B")?</summary>
    private static bool ContinuesLetterSequence(string after)
    {
        var first = FirstTwoWords(after);
        if (first.Count == 0) return false;
        string w = first[0];
        if (w.Length >= 2 && char.IsLetter(w[0]) && w[1..].All(char.IsDigit)) return true; // i9, A10
        if (w.Length != 1 || !char.IsLetter(w[0])) return false;
        char c = w[0];
        if (c is 'A' or 'I' or 'a' or 'i')
        {
            // A/I: only spelled when another letter follows ("A J plus", "I V"); plain
            // "I am"/"a dog" never is. A capital A before a number word or digit counts too.
            if (first.Count != 2) return false;
            if (IsStandaloneLetter(first[1])) return true;
            if (c == 'A')
            {
                var nw = first[1].ToLowerInvariant();
                if (new HashSet<string> { "zero", "one", "two", "three", "four",
                        "five", "six", "seven", "eight", "nine" }.Contains(nw)
                    || (first[1].Length > 0 && char.IsDigit(first[1][0]))) return true;
            }
            return false;
        }
        return true;
    }
    private static List<string> FirstTwoWords(string text)
        => Regex.Split(text, @"[^A-Za-z0-9']+").Where(w => w.Length > 0).Take(2).ToList();
    private static bool IsStandaloneLetter(string? word)
        => word != null && word.Length == 1 && char.IsLetter(word[0]);
    private static string? LastWord(string text)
    {
        var words = Regex.Split(text, @"[^A-Za-z0-9]+").Where(w => w.Length > 0).ToArray();
        return words.Length == 0 ? null : words[^1];
    }
    private static string? FirstWord(string text)
    {
        var words = Regex.Split(text, @"[^A-Za-z0-9]+").Where(w => w.Length > 0).ToArray();
        return words.Length == 0 ? null : words[0];
    }

    /// <summary>
    /// The letter a token spells: a bare letter (not A/I) or a spoken letter name
    /// ("bee", "cue"); bare tells which.
    /// </summary>
    internal static (char letter, bool bare)? AsLetter(string word)
    {
        if (word.Length == 1 && char.IsLetter(word[0]))
        {
            if (word[0] is 'A' or 'I' or 'a' or 'i') return null;
            return (char.ToUpperInvariant(word[0]), true);
        }
        return LetterNames.TryGetValue(word.ToLowerInvariant(), out var letter) ? (letter, false) : null;
    }
}
