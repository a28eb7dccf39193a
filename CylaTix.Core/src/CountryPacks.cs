/*
 * Holds built-in tables that map spoken phrases to written replacements: one table per country and
 * a general names table. Merged folds one country table into a user's dictionary list. It looks
 * the table up through Pairs, appends the names table after it, and adds each pair only when no
 * user entry has the same spoken text, ignoring case. User entries therefore always keep their
 * place at the front and are never overwritten. Each row is (spoken, replacement, gate). Available
 * lists the four country codes with labels; "NAMES" is not listed there, but Merged accepts it.
 */
namespace CylaTix.Core;

// Country starter packs built into the app.
// Hand-curated lists, applied on top without overriding your own dictionary entries.
public static class CountryPacks
{
    // (code, label)
    public static readonly (string Code, string Label)[] Available = new[] { ("CN", "China"), ("HK", "Hong Kong"), ("JP", "Japan"), ("TH", "Thailand") };

    /// <summary>
    /// Builds a new list: the user's entries in their original order, followed by the pack rows
    /// whose spoken form the user does not already have. The caller's list is read but never
    /// modified. Within the pack part, country rows come before names rows, and each group keeps
    /// its table order.
    /// </summary>
    public static IReadOnlyList<DictionaryEntry> Merged(IReadOnlyList<DictionaryEntry> user, string code)
    {
        // The code is matched exactly and is case-sensitive. "NAMES" takes only the names table,
        // so it is not joined to itself. Any other code takes its country table plus the names
        // table. "JP" gives JpPairs followed by NamesPairs. An unknown or lower-case code such as
        // "cn" gets an empty array from Pairs, so only the names table is merged.
        var pairs = code == "NAMES" ? Pairs(code) : Pairs(code).Concat(Pairs("NAMES")).ToArray();
        // When there is nothing to add, the caller's own list instance is returned rather than a
        // copy.
        if (pairs.Length == 0) return user;
        // The set is built once from the user's entries only. Each spoken form is lower-cased with
        // the invariant culture, so the result does not depend on the machine's locale. A user
        // entry spoken as "Tokyo" becomes "tokyo" here and blocks the JP row ("tokyo", "Tokyo",
        // null).
        var existing = new HashSet<string>(user.Select(e => e.Spoken.ToLowerInvariant()));
        // Copies the user's entries into a fresh list, so the appends below never touch the
        // caller's list.
        var merged = new List<DictionaryEntry>(user);
        // The pack row is lower-cased the same way before the lookup, so it matches
        // case-insensitively. The set is not updated inside the loop, so a spoken form that
        // appears twice among the pack rows is appended twice. Examples are "wechat", which is in
        // both CnPairs and NamesPairs, and "google drive", which appears twice in NamesPairs. The
        // gate value is copied into Gate as it is; it is not interpreted here.
        foreach (var (spoken, repl, gate) in pairs)
            if (!existing.Contains(spoken.ToLowerInvariant()))
                merged.Add(new DictionaryEntry { Spoken = spoken, Replacement = repl, Gate = gate });
        // The static type is IReadOnlyList, but the object is the List built above.
        return merged;
    }

    /// <summary>
    /// Maps a code to its table with an exact, case-sensitive string match. Anything other than the
    /// five codes gets an empty array, so callers can concatenate or loop over the result without
    /// checking for null. The arrays returned are the shared static tables themselves.
    /// </summary>
    static (string, string, string?)[] Pairs(string code) => code switch
    {
        "CN" => CnPairs, "HK" => HkPairs, "JP" => JpPairs, "TH" => ThPairs, "NAMES" => NamesPairs, _ => Array.Empty<(string, string, string?)>()
    };

    /// <summary>
    /// China rows. The spoken keys are all lower case and use spaces between words. Several
    /// spellings can lead to one replacement: both "xi an" and "xian" become "Xi'an". Some rows
    /// keep lower-case output, such as "renminbi" and "hukou". These are still added, and they also
    /// block nothing, because the user check compares spoken forms only. "wechat", "alipay",
    /// "taobao" and "alibaba" also appear in NamesPairs with the same replacements.
    /// </summary>
    static readonly (string, string, string?)[] CnPairs = new (string, string, string?)[] {
        ("beijing", "Beijing", null), ("shanghai", "Shanghai", null), ("shenzhen", "Shenzhen", null), ("guangzhou", "Guangzhou", null), ("hangzhou", "Hangzhou", null),
        ("chengdu", "Chengdu", null), ("chongqing", "Chongqing", null), ("nanjing", "Nanjing", null), ("suzhou", "Suzhou", null), ("wuhan", "Wuhan", null),
        ("tianjin", "Tianjin", null), ("qingdao", "Qingdao", null), ("xiamen", "Xiamen", null), ("kunming", "Kunming", null), ("guilin", "Guilin", null),
        ("lhasa", "Lhasa", null), ("harbin", "Harbin", null), ("dalian", "Dalian", null), ("sanya", "Sanya", null), ("haikou", "Haikou", null),
        ("changsha", "Changsha", null), ("zhengzhou", "Zhengzhou", null), ("shenyang", "Shenyang", null), ("dongguan", "Dongguan", null), ("foshan", "Foshan", null),
        ("zhuhai", "Zhuhai", null), ("ningbo", "Ningbo", null), ("wuxi", "Wuxi", null), ("pudong", "Pudong", null), ("puxi", "Puxi", null),
        ("lujiazui", "Lujiazui", null), ("zhongguancun", "Zhongguancun", null), ("sanlitun", "Sanlitun", null), ("wangfujing", "Wangfujing", null), ("alipay", "Alipay", null),
        ("taobao", "Taobao", null), ("tmall", "Tmall", null), ("didi", "Didi", null), ("meituan", "Meituan", null), ("douyin", "Douyin", null),
        ("weibo", "Weibo", null), ("baidu", "Baidu", null), ("tencent", "Tencent", null), ("alibaba", "Alibaba", null), ("huawei", "Huawei", null),
        ("xiaomi", "Xiaomi", null), ("pinduoduo", "Pinduoduo", null), ("hainan", "Hainan", null), ("yunnan", "Yunnan", null), ("sichuan", "Sichuan", null),
        ("guangdong", "Guangdong", null), ("zhejiang", "Zhejiang", null), ("jiangsu", "Jiangsu", null), ("fujian", "Fujian", null), ("shandong", "Shandong", null),
        ("chengde", "Chengde", null), ("datong", "Datong", null), ("pingyao", "Pingyao", null), ("zhangjiajie", "Zhangjiajie", null), ("wechat", "WeChat", null),
        ("unionpay", "UnionPay", null), ("xi an", "Xi'an", null), ("xian", "Xi'an", null), ("the bund", "the Bund", null), ("renminbi", "renminbi", null),
        ("hukou", "hukou", null), ("fapiao", "fapiao", null), ("guanxi", "guanxi", null), ("gaokao", "gaokao", null), ("hongbao", "hongbao", null), ("hutong", "hutong", null),
    };

    /// <summary>
    /// Hong Kong rows. Overlapping phrases are kept as separate rows, for example "kowloon" next to
    /// "kowloon tong" and "west kowloon". Which one applies to a given transcript is not decided in
    /// this class. "park and shop" and "parknshop" both become "PARKnSHOP". "hsbc" is also in
    /// NamesPairs, so merging "HK" adds it twice unless the user already has it.
    /// </summary>
    static readonly (string, string, string?)[] HkPairs = new (string, string, string?)[] {
        ("tsim sha tsui", "Tsim Sha Tsui", null), ("mong kok", "Mong Kok", null), ("causeway bay", "Causeway Bay", null), ("wan chai", "Wan Chai", null), ("sheung wan", "Sheung Wan", null),
        ("sai ying pun", "Sai Ying Pun", null), ("kennedy town", "Kennedy Town", null), ("kowloon", "Kowloon", null), ("kowloon tong", "Kowloon Tong", null), ("sham shui po", "Sham Shui Po", null),
        ("yau ma tei", "Yau Ma Tei", null), ("hung hom", "Hung Hom", null), ("wong tai sin", "Wong Tai Sin", null), ("lai chi kok", "Lai Chi Kok", null), ("quarry bay", "Quarry Bay", null),
        ("taikoo", "Taikoo", null), ("sai kung", "Sai Kung", null), ("tuen mun", "Tuen Mun", null), ("yuen long", "Yuen Long", null), ("sha tin", "Sha Tin", null),
        ("tsuen wan", "Tsuen Wan", null), ("tung chung", "Tung Chung", null), ("lantau", "Lantau", null), ("lamma", "Lamma", null), ("cheung chau", "Cheung Chau", null),
        ("repulse bay", "Repulse Bay", null), ("victoria peak", "Victoria Peak", null), ("discovery bay", "Discovery Bay", null), ("diamond hill", "Diamond Hill", null), ("star ferry", "Star Ferry", null),
        ("airport express", "Airport Express", null), ("hang seng", "Hang Seng", null), ("mannings", "Mannings", null), ("watsons", "Watsons", null), ("cafe de coral", "Cafe de Coral", null),
        ("fairwood", "Fairwood", null), ("tai po", "Tai Po", null), ("ma on shan", "Ma On Shan", null), ("tseung kwan o", "Tseung Kwan O", null), ("happy valley", "Happy Valley", null),
        ("ocean park", "Ocean Park", null), ("disneyland resort", "Disneyland Resort", null), ("ngong ping", "Ngong Ping", null), ("tsing yi", "Tsing Yi", null), ("prince edward", "Prince Edward", null),
        ("fortress hill", "Fortress Hill", null), ("sai wan ho", "Sai Wan Ho", null), ("mtr", "MTR", null), ("hkid", "HKID", null), ("octopus card", "Octopus card", null),
        ("park and shop", "PARKnSHOP", null), ("parknshop", "PARKnSHOP", null), ("seven eleven", "7-Eleven", null), ("circle k", "Circle K", null), ("maxims", "Maxim's", null),
        ("payme", "PayMe", null), ("hsbc", "HSBC", null), ("cha chaan teng", "cha chaan teng", null), ("dim sum", "dim sum", null), ("dai pai dong", "dai pai dong", null),
        ("mid levels", "Mid-Levels", null), ("kai tak", "Kai Tak", null), ("west kowloon", "West Kowloon", null),
    };

    /// <summary>
    /// Japan rows. Spaced and joined forms share one output, such as "family mart" and "familymart"
    /// becoming "FamilyMart". Some rows are common loanwords kept in lower case, such as "onsen"
    /// and "bento". "seven eleven" also appears in the Hong Kong and Thai tables. Only one country
    /// table is merged per call, so that overlap never causes a repeat.
    /// </summary>
    static readonly (string, string, string?)[] JpPairs = new (string, string, string?)[] {
        ("tokyo", "Tokyo", null), ("osaka", "Osaka", null), ("kyoto", "Kyoto", null), ("nagoya", "Nagoya", null), ("sapporo", "Sapporo", null),
        ("fukuoka", "Fukuoka", null), ("yokohama", "Yokohama", null), ("kobe", "Kobe", null), ("hiroshima", "Hiroshima", null), ("sendai", "Sendai", null),
        ("nara", "Nara", null), ("kanazawa", "Kanazawa", null), ("nikko", "Nikko", null), ("hakone", "Hakone", null), ("kamakura", "Kamakura", null),
        ("okinawa", "Okinawa", null), ("naha", "Naha", null), ("kawasaki", "Kawasaki", null), ("nagano", "Nagano", null), ("niigata", "Niigata", null),
        ("shizuoka", "Shizuoka", null), ("kumamoto", "Kumamoto", null), ("kagoshima", "Kagoshima", null), ("okayama", "Okayama", null), ("takayama", "Takayama", null),
        ("matsumoto", "Matsumoto", null), ("shinjuku", "Shinjuku", null), ("shibuya", "Shibuya", null), ("ginza", "Ginza", null), ("akihabara", "Akihabara", null),
        ("asakusa", "Asakusa", null), ("ueno", "Ueno", null), ("ikebukuro", "Ikebukuro", null), ("roppongi", "Roppongi", null), ("harajuku", "Harajuku", null),
        ("shimokitazawa", "Shimokitazawa", null), ("nakameguro", "Nakameguro", null), ("ebisu", "Ebisu", null), ("kichijoji", "Kichijoji", null), ("odaiba", "Odaiba", null),
        ("marunouchi", "Marunouchi", null), ("omotesando", "Omotesando", null), ("daikanyama", "Daikanyama", null), ("shinagawa", "Shinagawa", null), ("akasaka", "Akasaka", null),
        ("yanaka", "Yanaka", null), ("koenji", "Koenji", null), ("nakano", "Nakano", null), ("shinkansen", "Shinkansen", null), ("yamanote", "Yamanote", null),
        ("narita", "Narita", null), ("haneda", "Haneda", null), ("kansai", "Kansai", null), ("uniqlo", "Uniqlo", null), ("muji", "Muji", null),
        ("daiso", "Daiso", null), ("yodobashi", "Yodobashi", null), ("takashimaya", "Takashimaya", null), ("isetan", "Isetan", null), ("lawson", "Lawson", null),
        ("docomo", "Docomo", null), ("rakuten", "Rakuten", null), ("suica", "Suica", null), ("karuizawa", "Karuizawa", null), ("hakuba", "Hakuba", null),
        ("furano", "Furano", null), ("niseko", "Niseko", null), ("beppu", "Beppu", null), ("atami", "Atami", null),
        ("family mart", "FamilyMart", null), ("familymart", "FamilyMart", null), ("seven eleven", "7-Eleven", null), ("bic camera", "Bic Camera", null), ("jr pass", "JR Pass", null),
        ("pasmo", "PASMO", null), ("icoca", "ICOCA", null), ("paypay", "PayPay", null), ("softbank", "SoftBank", null), ("mynumber", "MyNumber", null), ("zairyu", "zairyu", null),
        ("hanko", "hanko", null), ("chome", "chome", null), ("onigiri", "onigiri", null), ("izakaya", "izakaya", null), ("ryokan", "ryokan", null),
        ("onsen", "onsen", null), ("bento", "bento", null), ("omakase", "omakase", null), ("konbini", "konbini", null), ("matcha", "matcha", null),
        ("sakura", "sakura", null), ("hanami", "hanami", null), ("tatami", "tatami", null), ("genkan", "genkan", null),
    };

    /// <summary>
    /// Names table appended after every country table. It is also the whole pack when the code is
    /// "NAMES" or unknown. Many rows are alternative spoken forms of one name. For example, "beds
    /// 24", "bets 24" and "beds twenty four" all become "Beds24", and "claud" becomes "Claude". The
    /// user check is per spoken form, so a user entry for "airwallex" blocks only that row; "air
    /// wallex" and the other variants are still added.
    /// </summary>
    static readonly (string, string, string?)[] NamesPairs = new (string, string, string?)[] {
        // Companies and tools
        ("airwallex", "Airwallex", null), ("air wallex", "Airwallex", null), ("airwallocks", "Airwallex", null),
        ("air wallocks", "Airwallex", null), ("airwallox", "Airwallex", null), ("air wallox", "Airwallex", null), ("air wallet", "Airwallex", null),
        ("beds24", "Beds24", null), ("beds 24", "Beds24", null), ("bets 24", "Beds24", null), ("bets24", "Beds24", null),
        ("bed 24", "Beds24", null), ("bet 24", "Beds24", null), ("bet24", "Beds24", null), ("betz 24", "Beds24", null), ("betz24", "Beds24", null),
        ("bets24mcp", "Beds24 MCP", null), ("bets 24mcp", "Beds24 MCP", null),
        ("virtua fighter", "Virtua Fighter", null), ("virtual fighter", "Virtua Fighter", null), ("virtual profighter", "Virtua Fighter", null), ("virtua fighter 3", "Virtua Fighter 3", null),
        ("stripe", "Stripe", null), ("supabase", "Supabase", null), ("super base", "Supabase", null), ("hostinger", "Hostinger", null),
        ("wispr flow", "Wispr Flow", null), ("whisper flow", "Wispr Flow", null), ("cylatix", "CylaTix", null), ("fable flow", "CylaTix", null),
        ("claude code", "Claude Code", null), ("claude", "Claude", null), ("anthropic", "Anthropic", null),
        ("openai", "OpenAI", null), ("open ai", "OpenAI", null), ("chatgpt", "ChatGPT", null), ("chat gpt", "ChatGPT", null), ("gemini", "Gemini", null), ("copilot", "Copilot", null), ("cursor", "Cursor", null),
        ("testflight", "TestFlight", null), ("test flight", "TestFlight", null), ("app store connect", "App Store Connect", null), ("xcode", "Xcode", null),
        ("github", "GitHub", null), ("git hub", "GitHub", null), ("gitlab", "GitLab", null), ("vercel", "Vercel", null), ("cloudflare", "Cloudflare", null),
        ("resend", "Resend", null), ("twilio", "Twilio", null), ("expo", "Expo", null), ("tailwind", "Tailwind", null), ("next js", "Next.js", null),
        ("nextjs", "Next.js", null), ("react native", "React Native", null), ("typescript", "TypeScript", null), ("javascript", "JavaScript", null), ("python", "Python", null),
        ("swift ui", "SwiftUI", null), ("swiftui", "SwiftUI", null), ("parakeet", "Parakeet", null), ("nvidia", "NVIDIA", null),
        ("fluid audio", "FluidAudio", null), ("fluidaudio", "FluidAudio", null), ("hugging face", "Hugging Face", null), ("huggingface", "Hugging Face", null), ("whisper", "Whisper", null),
        ("whatsapp", "WhatsApp", null), ("whats app", "WhatsApp", null), ("wechat", "WeChat", null), ("we chat", "WeChat", null), ("telegram", "Telegram", null),
        ("linkedin", "LinkedIn", null), ("youtube", "YouTube", null), ("tiktok", "TikTok", null), ("tik tok", "TikTok", null),
        ("instagram", "Instagram", null), ("facebook", "Facebook", null), ("twitter", "Twitter", null),
        ("paypal", "PayPal", null), ("pay pal", "PayPal", null), ("revolut", "Revolut", null), ("wise", "Wise", null), ("alipay", "Alipay", null), ("ali pay", "Alipay", null),
        ("octopus", "Octopus", null), ("hsbc", "HSBC", null), ("citibank", "Citibank", null), ("mastercard", "Mastercard", null), ("master card", "Mastercard", null),
        ("visa", "Visa", null), ("american express", "American Express", null), ("amex", "Amex", null),
        ("airbnb", "Airbnb", null), ("air bnb", "Airbnb", null), ("booking dot com", "Booking.com", null), ("agoda", "Agoda", null),
        ("expedia", "Expedia", null), ("trip dot com", "Trip.com", null), ("uber", "Uber", null), ("grab", "Grab", null), ("lazada", "Lazada", null), ("shopee", "Shopee", null),
        ("amazon", "Amazon", null), ("taobao", "Taobao", null), ("alibaba", "Alibaba", null),
        // Apple and devices
        ("iphone", "iPhone", null), ("ipad", "iPad", null), ("macbook", "MacBook", null), ("macbook air", "MacBook Air", null), ("macbook pro", "MacBook Pro", null),
        ("airpods", "AirPods", null), ("air pods", "AirPods", null), ("apple watch", "Apple Watch", null),
        ("android", "Android", null), ("samsung", "Samsung", null),
        // Google
        ("google", "Google", null), ("google sheets", "Google Sheets", null), ("google docs", "Google Docs", null), ("google drive", "Google Drive", null),
        ("google slides", "Google Slides", null), ("google maps", "Google Maps", null), ("google calendar", "Google Calendar", null), ("google meet", "Google Meet", null),
        // Microsoft, consoles and games
        ("microsoft", "Microsoft", null), ("windows", "Windows", null), ("playstation", "PlayStation", null), ("play station", "PlayStation", null),
        ("nintendo", "Nintendo", null), ("xbox", "Xbox", null), ("sega", "Sega", null), ("street fighter", "Street Fighter", null), ("tekken", "Tekken", null),
        ("final fantasy", "Final Fantasy", null), ("mario kart", "Mario Kart", null), ("zelda", "Zelda", null), ("pokemon", "Pokémon", null),
        ("fortnite", "Fortnite", null), ("minecraft", "Minecraft", null), ("roblox", "Roblox", null),
        // Services, media, common tools
        ("netflix", "Netflix", null), ("spotify", "Spotify", null), ("disney plus", "Disney+", null),
        ("zoom", "Zoom", null), ("slack", "Slack", null), ("notion", "Notion", null), ("figma", "Figma", null), ("canva", "Canva", null),
        ("dropbox", "Dropbox", null), ("google drive", "Google Drive", null), ("icloud", "iCloud", null), ("onedrive", "OneDrive", null), ("one drive", "OneDrive", null),
        // Observed misrecognitions of names above
        ("claude in chrome", "Claude in Chrome", null), ("claud in chrome", "Claude in Chrome", null), ("claud and chrome", "Claude in Chrome", null),
        ("claude and chrome", "Claude in Chrome", null), ("claud", "Claude", null),
        ("airwaleks", "Airwallex", null), ("air waleks", "Airwallex", null), ("beds twenty four", "Beds24", null),
        ("hong kongkong", "Hong Kong", null), ("hong kong kong", "Hong Kong", null),
        ("fable to a client app", "CylaTix client app", null), ("fable flow client app", "CylaTix client app", null),
        ("beds 20 floor", "Beds24", null), ("beds twenty floor", "Beds24", null),
    };

    /// <summary>
    /// Thailand rows. This is the only table with a non-null gate: "soy" carries "beforeNumber".
    /// Every other row here and in the other tables passes null. Some spoken forms spell out
    /// letters or numbers, for example "a i s" becomes "AIS" and "t m thirty" becomes "TM30".
    /// Hyphens and apostrophes in keys such as "tuk-tuk" and "swensen's" are kept as written,
    /// because the comparison only lower-cases.
    /// </summary>
    static readonly (string, string, string?)[] ThPairs = new (string, string, string?)[] {
        // Address words
        ("khun", "Khun", null), ("soi", "Soi", null), ("chanote", "Chanote", null), ("tambon", "Tambon", null),
        ("amphoe", "Amphoe", null), ("changwat", "Changwat", null), ("thanon", "Thanon", null), ("songthaew", "Songthaew", null),
        ("sukhumvit", "Sukhumvit", null), ("talang wah", "Talang Wah", null), ("moo baan", "Moo Baan", null), ("nor sor sam gor", "Nor Sor 3 Gor", null),
        ("talat", "talat", null),
        // Bangkok areas
        ("thonglor", "Thonglor", null), ("ekkamai", "Ekkamai", null), ("asoke", "Asoke", null), ("sathorn", "Sathorn", null),
        ("silom", "Silom", null), ("ratchada", "Ratchada", null), ("phrom phong", "Phrom Phong", null), ("chatuchak", "Chatuchak", null), ("ari", "Ari", null),
        ("udomsuk", "Udomsuk", null), ("ladprao", "Ladprao", null), ("rama ix", "Rama IX", null), ("ratchadamri", "Ratchadamri", null), ("wireless road", "Wireless Road", null),
        ("petchaburi", "Petchaburi", null), ("rangnam", "Rangnam", null), ("phaya thai", "Phaya Thai", null), ("victory monument", "Victory Monument", null),
        ("siam square", "Siam Square", null), ("khao san", "Khao San", null), ("yaowarat", "Yaowarat", null), ("charoenkrung", "Charoenkrung", null), ("bang na", "Bang Na", null),
        ("ramkhamhaeng", "Ramkhamhaeng", null), ("phra khanong", "Phra Khanong", null), ("saphan taksin", "Saphan Taksin", null), ("wongwian yai", "Wongwian Yai", null),
        ("icon siam", "Icon Siam", null),
        // Cities and destinations
        ("bangkok", "Bangkok", null), ("chiang mai", "Chiang Mai", null), ("chiang rai", "Chiang Rai", null), ("phuket", "Phuket", null), ("pattaya", "Pattaya", null),
        ("krabi", "Krabi", null), ("hua hin", "Hua Hin", null), ("ayutthaya", "Ayutthaya", null), ("sukhothai", "Sukhothai", null), ("kanchanaburi", "Kanchanaburi", null),
        ("nakhon ratchasima", "Nakhon Ratchasima", null), ("khon kaen", "Khon Kaen", null), ("udon thani", "Udon Thani", null), ("ubon ratchathani", "Ubon Ratchathani", null),
        ("surat thani", "Surat Thani", null), ("hat yai", "Hat Yai", null), ("songkhla", "Songkhla", null), ("nonthaburi", "Nonthaburi", null), ("pathum thani", "Pathum Thani", null),
        ("samut prakan", "Samut Prakan", null), ("chonburi", "Chonburi", null), ("rayong", "Rayong", null), ("trat", "Trat", null), ("chanthaburi", "Chanthaburi", null),
        ("phang nga", "Phang Nga", null), ("ranong", "Ranong", null), ("chumphon", "Chumphon", null), ("prachuap khiri khan", "Prachuap Khiri Khan", null), ("phetchabun", "Phetchabun", null),
        ("loei", "Loei", null), ("nong khai", "Nong Khai", null), ("sakon nakhon", "Sakon Nakhon", null), ("roi et", "Roi Et", null), ("buriram", "Buriram", null),
        ("surin", "Surin", null), ("sisaket", "Sisaket", null), ("mukdahan", "Mukdahan", null), ("phrae", "Phrae", null), ("lampang", "Lampang", null), ("lamphun", "Lamphun", null),
        ("mae hong son", "Mae Hong Son", null), ("mae sot", "Mae Sot", null), ("pai", "Pai", null), ("isaan", "Isaan", null), ("nakhon pathom", "Nakhon Pathom", null),
        ("ratchaburi", "Ratchaburi", null), ("samut sakhon", "Samut Sakhon", null),
        // Islands
        ("koh samui", "Koh Samui", null), ("koh phangan", "Koh Phangan", null), ("koh tao", "Koh Tao", null), ("koh chang", "Koh Chang", null), ("koh samet", "Koh Samet", null),
        ("koh lanta", "Koh Lanta", null), ("koh phi phi", "Koh Phi Phi", null), ("koh lipe", "Koh Lipe", null), ("koh kood", "Koh Kood", null), ("koh mak", "Koh Mak", null), ("phi phi", "Phi Phi", null),
        // Shopping, food, drink and services
        ("makro", "Makro", null), ("big c", "Big C", null), ("villa market", "Villa Market", null), ("foodland", "Foodland", null), ("centralworld", "CentralWorld", null),
        ("siam paragon", "Siam Paragon", null), ("emquartier", "EmQuartier", null), ("terminal 21", "Terminal 21", null), ("mbk", "MBK", null), ("robinson", "Robinson", null),
        ("homepro", "HomePro", null), ("mega bangna", "Mega Bangna", null), ("cafe amazon", "Cafe Amazon", null), ("bar b q plaza", "Bar B Q Plaza", null),
        ("mk restaurant", "MK Restaurant", null), ("fuji", "Fuji", null), ("ootoya", "Ootoya", null), ("swensen's", "Swensen's", null), ("dairy queen", "Dairy Queen", null),
        ("chang", "Chang", null), ("singha", "Singha", null), ("leo", "Leo", null), ("seven eleven", "7-Eleven", null),
        // Thai telcos, banks and apps
        ("truemove", "TrueMove", null), ("trueonline", "TrueOnline", null), ("truevisions", "TrueVisions", null), ("promptpay", "PromptPay", null),
        ("truemoney", "TrueMoney", null), ("rabbit card", "Rabbit Card", null), ("rabbit line pay", "Rabbit LINE Pay", null), ("a i s", "AIS", null),
        ("three b b", "3BB", null), ("m e a", "MEA", null), ("p e a", "PEA", null),
        ("kasikorn", "Kasikorn", null), ("kbank", "KBank", null), ("krungsri", "Krungsri", null), ("krungthai", "Krungthai", null), ("bangkok bank", "Bangkok Bank", null),
        ("siam commercial", "Siam Commercial", null), ("ttb", "TTB", null), ("uob thailand", "UOB Thailand", null), ("satang", "satang", null),
        // Airports, rail and transport
        ("suvarnabhumi", "Suvarnabhumi", null), ("don mueang", "Don Mueang", null), ("airport rail link", "Airport Rail Link", null), ("tuk-tuk", "tuk-tuk", null),
        ("bts skytrain", "BTS Skytrain", null), ("tuk tuk", "tuk-tuk", null),
        // Hospitals, universities and immigration
        ("bumrungrad", "Bumrungrad", null), ("samitivej", "Samitivej", null), ("bangkok hospital", "Bangkok Hospital", null), ("vejthani", "Vejthani", null),
        ("ramathibodi", "Ramathibodi", null), ("chulalongkorn", "Chulalongkorn", null), ("thammasat", "Thammasat", null), ("mahidol", "Mahidol", null), ("kasetsart", "Kasetsart", null),
        ("immigration office", "immigration office", null), ("t m thirty", "TM30", null), ("t m six", "TM6", null), ("ninety day report", "90-day report", null),
        // Words and Thai names
        ("baht bus", "baht bus", null), ("pad thai", "pad thai", null), ("som tam", "som tam", null), ("tom yum", "tom yum", null), ("tom kha", "tom kha", null),
        ("khao soi", "khao soi", null), ("massaman", "massaman", null), ("larb", "larb", null), ("pad krapow", "pad krapow", null), ("khao man gai", "khao man gai", null),
        ("moo ping", "moo ping", null), ("sticky rice", "sticky rice", null), ("mangosteen", "mangosteen", null), ("rambutan", "rambutan", null), ("longan", "longan", null),
        ("pomelo", "pomelo", null), ("durian", "durian", null), ("bts", "BTS", null), ("mrt", "MRT", null), ("songkran", "Songkran", null), ("loy krathong", "Loy Krathong", null),
        ("wai", "wai", null), ("farang", "farang", null),
        // The Thai currency itself; "soy" is also an ordinary word, hence the beforeNumber gate.
        ("baht", "baht", null), ("soy", "Soi", "beforeNumber"),
        // Thai-baht misrecognitions, both spaced and joined forms.
        ("thai baht", "Thai baht", null), ("thai bot", "Thai baht", null), ("thai bat", "Thai baht", null), ("thai bahat", "Thai baht", null),
        ("thaibaht", "Thai baht", null), ("thaibat", "Thai baht", null), ("thaibot", "Thai baht", null), ("thaibahat", "Thai baht", null),
        ("taibot", "Thai baht", null), ("taibaht", "Thai baht", null), ("taivat", "Thai baht", null), ("tajbat", "Thai baht", null),
        ("tai baht", "Thai baht", null), ("tai bot", "Thai baht", null), ("tai bat", "Thai baht", null),
    };
}
