/*
 * Supplies fixed lists of lowercase spoken forms, each paired with a preferred written spelling,
 * for four country codes, and folds one such list into a user's dictionary entries. Merged looks
 * up the list through Pairs, keeps every user entry in its original order, then appends each pack
 * pair whose spoken form the user has not already defined. The pack arrays are static readonly
 * fields that the code here only reads. Available lists the same codes that Pairs recognizes; a
 * code offered there but missing from the switch would quietly give back the user's entries
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaTix.Core;

/// <summary>The built-in country dictionaries of correctly spelled names. A chosen pack is
/// merged into the user's own dictionary entries.</summary>
public static class CountryPacks
{
    /// <summary>(code, display name) pairs offered for selection.</summary>
    public static readonly (string Code, string Name)[] Available =
    [
        ("CN", "China"),
        ("HK", "Hong Kong"),
        ("JP", "Japan"),
        ("TH", "Thailand"),
    ];

    /// <summary>User entries win on a matching spoken form, compared lowercased.</summary>
    public static IReadOnlyList<DictionaryEntry> Merged(IReadOnlyList<DictionaryEntry> user, string code)
    {
        // The code match is exact and case-sensitive, so "cn" or an unknown code gets the empty
        // array from Pairs's default arm. A null code also falls to that arm, because null matches
        // none of the constant patterns.
        var pairs = Pairs(code);
        // With no pack to add, the caller's own list instance is returned rather than a copy, so
        // the result can be the very object passed in. When a pack exists, a new list is always
        // built, even if every pair ends up skipped.
        if (pairs.Length == 0) return user;
        // Lowercasing with the invariant culture makes a user entry spoken as "Beijing" or
        // "BEIJING" collide with the pack's "beijing". Duplicate user spoken forms collapse into
        // one set member, which is harmless because the set only answers membership. Only user
        // forms go into the set; pack entries added below are not, so two identical spoken forms
        // within one pack would both be appended.
        var userSpoken = new HashSet<string>(user.Select(e => e.Spoken.ToLowerInvariant()));
        // Seeding the list with the user's entries puts them ahead of all pack entries. The output
        // is therefore the user entries in their original order, followed by the surviving pack
        // pairs in array order.
        var all = new List<DictionaryEntry>(user);
        // Deconstruction names the three unnamed tuple fields of the pack arrays: the spoken form
        // to match, its written replacement, and the gate value that is copied into the entry.
        foreach (var (spoken, replacement, gate) in pairs)
        {
            // Example: the user has Spoken "Tokyo" with Replacement "TOKYO" and the JP pack is
            // merged. "tokyo" is already in the set, so the pack's ("tokyo", "Tokyo") pair is
            // skipped, and the user's spelling stays the only entry for that form.
            if (userSpoken.Contains(spoken.ToLowerInvariant())) continue;
            // Each surviving pair becomes a fresh DictionaryEntry, so the static arrays themselves
            // are never handed to callers. Only Spoken, Replacement and Gate are set here; any
            // other property keeps its default.
            all.Add(new DictionaryEntry { Spoken = spoken, Replacement = replacement, Gate = gate });
        }
        // The concrete List is returned through the IReadOnlyList type. It holds the user entries
        // followed by the pack entries that were not overridden.
        return all;
    }

    /// <summary>
    /// Maps a country code to its pack array; the four codes here are the ones listed in Available.
    /// Any other input, including a differently cased code, falls through to an empty array, which
    /// Merged treats as nothing to add. The shared static array itself is returned, not a copy, and
    /// Merged only reads from it.
    /// </summary>
    private static (string, string, string?)[] Pairs(string code) => code switch
    {
        "CN" => CnPairs,
        "HK" => HkPairs,
        "JP" => JpPairs,
        "TH" => ThPairs,
        _ => [],
    };

    /// <summary>
    /// China pack: spoken forms are lowercase and mostly single words. A few spellings have two
    /// spoken variants, such as "xi an" and "xian", which both map to "Xi'an". Some replacements
    /// are identical to their spoken form, for example "hutong" and "fapiao". Every gate in this
    /// pack is null.
    /// </summary>
    private static readonly (string, string, string?)[] CnPairs =
    [
        ("beijing", "Beijing", null), ("shanghai", "Shanghai", null), ("shenzhen", "Shenzhen", null),
        ("guangzhou", "Guangzhou", null), ("hangzhou", "Hangzhou", null), ("chengdu", "Chengdu", null),
        ("chongqing", "Chongqing", null), ("nanjing", "Nanjing", null), ("suzhou", "Suzhou", null),
        ("wuhan", "Wuhan", null), ("tianjin", "Tianjin", null), ("qingdao", "Qingdao", null),
        ("xiamen", "Xiamen", null), ("kunming", "Kunming", null), ("guilin", "Guilin", null),
        ("lhasa", "Lhasa", null), ("harbin", "Harbin", null), ("dalian", "Dalian", null),
        ("sanya", "Sanya", null), ("haikou", "Haikou", null), ("changsha", "Changsha", null),
        ("zhengzhou", "Zhengzhou", null), ("shenyang", "Shenyang", null), ("dongguan", "Dongguan", null),
        ("foshan", "Foshan", null), ("zhuhai", "Zhuhai", null), ("ningbo", "Ningbo", null),
        ("wuxi", "Wuxi", null), ("pudong", "Pudong", null), ("puxi", "Puxi", null),
        ("lujiazui", "Lujiazui", null), ("zhongguancun", "Zhongguancun", null),
        ("sanlitun", "Sanlitun", null), ("wangfujing", "Wangfujing", null),
        ("alipay", "Alipay", null), ("taobao", "Taobao", null), ("tmall", "Tmall", null),
        ("didi", "Didi", null), ("meituan", "Meituan", null), ("douyin", "Douyin", null),
        ("weibo", "Weibo", null), ("baidu", "Baidu", null), ("tencent", "Tencent", null),
        ("alibaba", "Alibaba", null), ("huawei", "Huawei", null), ("xiaomi", "Xiaomi", null),
        ("pinduoduo", "Pinduoduo", null), ("hainan", "Hainan", null), ("yunnan", "Yunnan", null),
        ("sichuan", "Sichuan", null), ("guangdong", "Guangdong", null), ("zhejiang", "Zhejiang", null),
        ("jiangsu", "Jiangsu", null), ("fujian", "Fujian", null), ("shandong", "Shandong", null),
        ("chengde", "Chengde", null), ("datong", "Datong", null), ("pingyao", "Pingyao", null),
        ("zhangjiajie", "Zhangjiajie", null), ("wechat", "WeChat", null), ("unionpay", "UnionPay", null),
        ("xi an", "Xi'an", null), ("xian", "Xi'an", null), ("the bund", "the Bund", null),
        ("renminbi", "renminbi", null), ("hukou", "hukou", null), ("fapiao", "fapiao", null),
        ("guanxi", "guanxi", null), ("gaokao", "gaokao", null), ("hongbao", "hongbao", null),
        ("hutong", "hutong", null),
    ];

    /// <summary>
    /// Hong Kong pack: most spoken forms are multi-word district or brand names given as separate
    /// lowercase words. Variants such as "park and shop" and "parknshop" both map to "PARKnSHOP",
    /// and "mtr" and "hkid" map to uppercase abbreviations. A longer form such as "kowloon tong"
    /// and its prefix "kowloon" are separate entries; nothing here decides which one applies when
    /// both could match. Every gate in this pack is null.
    /// </summary>
    private static readonly (string, string, string?)[] HkPairs =
    [
        ("tsim sha tsui", "Tsim Sha Tsui", null), ("mong kok", "Mong Kok", null),
        ("causeway bay", "Causeway Bay", null), ("wan chai", "Wan Chai", null),
        ("sheung wan", "Sheung Wan", null), ("sai ying pun", "Sai Ying Pun", null),
        ("kennedy town", "Kennedy Town", null), ("kowloon", "Kowloon", null),
        ("kowloon tong", "Kowloon Tong", null), ("sham shui po", "Sham Shui Po", null),
        ("yau ma tei", "Yau Ma Tei", null), ("hung hom", "Hung Hom", null),
        ("wong tai sin", "Wong Tai Sin", null), ("lai chi kok", "Lai Chi Kok", null),
        ("quarry bay", "Quarry Bay", null), ("taikoo", "Taikoo", null), ("sai kung", "Sai Kung", null),
        ("tuen mun", "Tuen Mun", null), ("yuen long", "Yuen Long", null), ("sha tin", "Sha Tin", null),
        ("tsuen wan", "Tsuen Wan", null), ("tung chung", "Tung Chung", null), ("lantau", "Lantau", null),
        ("lamma", "Lamma", null), ("cheung chau", "Cheung Chau", null),
        ("repulse bay", "Repulse Bay", null), ("victoria peak", "Victoria Peak", null),
        ("discovery bay", "Discovery Bay", null), ("diamond hill", "Diamond Hill", null),
        ("star ferry", "Star Ferry", null), ("airport express", "Airport Express", null),
        ("hang seng", "Hang Seng", null), ("mannings", "Mannings", null),
        ("watsons", "Watsons", null), ("cafe de coral", "Cafe de Coral", null),
        ("fairwood", "Fairwood", null), ("tai po", "Tai Po", null), ("ma on shan", "Ma On Shan", null),
        ("tseung kwan o", "Tseung Kwan O", null), ("happy valley", "Happy Valley", null),
        ("ocean park", "Ocean Park", null), ("disneyland resort", "Disneyland Resort", null),
        ("ngong ping", "Ngong Ping", null), ("tsing yi", "Tsing Yi", null),
        ("prince edward", "Prince Edward", null), ("fortress hill", "Fortress Hill", null),
        ("sai wan ho", "Sai Wan Ho", null), ("mtr", "MTR", null), ("hkid", "HKID", null),
        ("octopus card", "Octopus card", null), ("park and shop", "PARKnSHOP", null),
        ("parknshop", "PARKnSHOP", null), ("seven eleven", "7-Eleven", null),
        ("circle k", "Circle K", null), ("maxims", "Maxim's", null), ("payme", "PayMe", null),
        ("hsbc", "HSBC", null), ("cha chaan teng", "cha chaan teng", null),
        ("dim sum", "dim sum", null), ("dai pai dong", "dai pai dong", null),
        ("mid levels", "Mid-Levels", null), ("kai tak", "Kai Tak", null),
        ("west kowloon", "West Kowloon", null),
    ];

    /// <summary>
    /// Japan pack: mostly single-word place, transit and brand names, with "family mart" and
    /// "familymart" both giving "FamilyMart". "seven eleven" also appears in the Hong Kong and
    /// Thailand packs. Because Merged takes only one code, those repeats never meet in a single
    /// merge. Every gate in this pack is null.
    /// </summary>
    private static readonly (string, string, string?)[] JpPairs =
    [
        ("tokyo", "Tokyo", null), ("osaka", "Osaka", null), ("kyoto", "Kyoto", null),
        ("nagoya", "Nagoya", null), ("sapporo", "Sapporo", null), ("fukuoka", "Fukuoka", null),
        ("yokohama", "Yokohama", null), ("kobe", "Kobe", null), ("hiroshima", "Hiroshima", null),
        ("sendai", "Sendai", null), ("nara", "Nara", null), ("kanazawa", "Kanazawa", null),
        ("nikko", "Nikko", null), ("hakone", "Hakone", null), ("kamakura", "Kamakura", null),
        ("okinawa", "Okinawa", null), ("naha", "Naha", null), ("kawasaki", "Kawasaki", null),
        ("nagano", "Nagano", null), ("niigata", "Niigata", null), ("shizuoka", "Shizuoka", null),
        ("kumamoto", "Kumamoto", null), ("kagoshima", "Kagoshima", null),
        ("okayama", "Okayama", null), ("takayama", "Takayama", null), ("matsumoto", "Matsumoto", null),
        ("shinjuku", "Shinjuku", null), ("shibuya", "Shibuya", null), ("ginza", "Ginza", null),
        ("akihabara", "Akihabara", null), ("asakusa", "Asakusa", null), ("ueno", "Ueno", null),
        ("ikebukuro", "Ikebukuro", null), ("roppongi", "Roppongi", null), ("harajuku", "Harajuku", null),
        ("shimokitazawa", "Shimokitazawa", null), ("nakameguro", "Nakameguro", null),
        ("ebisu", "Ebisu", null), ("kichijoji", "Kichijoji", null), ("odaiba", "Odaiba", null),
        ("marunouchi", "Marunouchi", null), ("omotesando", "Omotesando", null),
        ("daikanyama", "Daikanyama", null), ("shinagawa", "Shinagawa", null),
        ("akasaka", "Akasaka", null), ("yanaka", "Yanaka", null), ("koenji", "Koenji", null),
        ("nakano", "Nakano", null), ("shinkansen", "Shinkansen", null), ("yamanote", "Yamanote", null),
        ("narita", "Narita", null), ("haneda", "Haneda", null), ("kansai", "Kansai", null),
        ("uniqlo", "Uniqlo", null), ("muji", "Muji", null), ("daiso", "Daiso", null),
        ("yodobashi", "Yodobashi", null), ("takashimaya", "Takashimaya", null),
        ("isetan", "Isetan", null), ("lawson", "Lawson", null), ("docomo", "Docomo", null),
        ("rakuten", "Rakuten", null), ("suica", "Suica", null), ("karuizawa", "Karuizawa", null),
        ("hakuba", "Hakuba", null), ("furano", "Furano", null), ("niseko", "Niseko", null),
        ("beppu", "Beppu", null), ("atami", "Atami", null), ("family mart", "FamilyMart", null),
        ("familymart", "FamilyMart", null), ("seven eleven", "7-Eleven", null),
        ("bic camera", "Bic Camera", null), ("jr pass", "JR Pass", null), ("pasmo", "PASMO", null),
        ("icoca", "ICOCA", null), ("paypay", "PayPay", null), ("softbank", "SoftBank", null),
        ("mynumber", "MyNumber", null), ("zairyu", "zairyu", null), ("hanko", "hanko", null),
        ("chome", "chome", null), ("onigiri", "onigiri", null), ("izakaya", "izakaya", null),
        ("ryokan", "ryokan", null), ("onsen", "onsen", null), ("bento", "bento", null),
        ("omakase", "omakase", null), ("konbini", "konbini", null), ("matcha", "matcha", null),
        ("sakura", "sakura", null), ("hanami", "hanami", null), ("tatami", "tatami", null),
        ("genkan", "genkan", null),
    ];

    /// <summary>
    /// Thailand pack: several spoken forms spell letters or numbers out as separate words, for
    /// example "a i s" to "AIS", "t m thirty" to "TM30" and "ninety day report" to "90-day report".
    /// Both "tuk tuk" and "tuk-tuk" give "tuk-tuk". The pack holds the only non-null gate of all
    /// four packs, "beforeNumber", on the "soy" to "Soi" pair. Merged copies that value unchanged
    /// into the entry's Gate property.
    /// </summary>
    private static readonly (string, string, string?)[] ThPairs =
    [
        ("soi", "Soi", null), ("chanote", "Chanote", null), ("tambon", "Tambon", null),
        ("amphoe", "Amphoe", null), ("changwat", "Changwat", null), ("thanon", "Thanon", null),
        ("songthaew", "Songthaew", null), ("sukhumvit", "Sukhumvit", null),
        ("talang wah", "Talang Wah", null), ("moo baan", "Moo Baan", null),
        ("nor sor sam gor", "Nor Sor 3 Gor", null), ("talat", "talat", null),
        ("thonglor", "Thonglor", null), ("ekkamai", "Ekkamai", null), ("asoke", "Asoke", null),
        ("sathorn", "Sathorn", null), ("silom", "Silom", null), ("ratchada", "Ratchada", null),
        ("phrom phong", "Phrom Phong", null), ("chatuchak", "Chatuchak", null),
        ("ari", "Ari", null), ("udomsuk", "Udomsuk", null), ("ladprao", "Ladprao", null),
        ("rama ix", "Rama IX", null), ("ratchadamri", "Ratchadamri", null),
        ("wireless road", "Wireless Road", null), ("petchaburi", "Petchaburi", null),
        ("rangnam", "Rangnam", null), ("phaya thai", "Phaya Thai", null),
        ("victory monument", "Victory Monument", null), ("siam square", "Siam Square", null),
        ("khao san", "Khao San", null), ("yaowarat", "Yaowarat", null),
        ("charoenkrung", "Charoenkrung", null), ("bang na", "Bang Na", null),
        ("ramkhamhaeng", "Ramkhamhaeng", null), ("phra khanong", "Phra Khanong", null),
        ("saphan taksin", "Saphan Taksin", null), ("wongwian yai", "Wongwian Yai", null),
        ("icon siam", "Icon Siam", null), ("bangkok", "Bangkok", null), ("chiang mai", "Chiang Mai", null),
        ("chiang rai", "Chiang Rai", null), ("phuket", "Phuket", null), ("pattaya", "Pattaya", null),
        ("krabi", "Krabi", null), ("hua hin", "Hua Hin", null), ("ayutthaya", "Ayutthaya", null),
        ("sukhothai", "Sukhothai", null), ("kanchanaburi", "Kanchanaburi", null),
        ("nakhon ratchasima", "Nakhon Ratchasima", null), ("khon kaen", "Khon Kaen", null),
        ("udon thani", "Udon Thani", null), ("ubon ratchathani", "Ubon Ratchathani", null),
        ("surat thani", "Surat Thani", null), ("hat yai", "Hat Yai", null),
        ("songkhla", "Songkhla", null), ("nonthaburi", "Nonthaburi", null),
        ("pathum thani", "Pathum Thani", null), ("samut prakan", "Samut Prakan", null),
        ("chonburi", "Chonburi", null), ("rayong", "Rayong", null), ("trat", "Trat", null),
        ("chanthaburi", "Chanthaburi", null), ("phang nga", "Phang Nga", null),
        ("ranong", "Ranong", null), ("chumphon", "Chumphon", null),
        ("prachuap khiri khan", "Prachuap Khiri Khan", null), ("phetchabun", "Phetchabun", null),
        ("loei", "Loei", null), ("nong khai", "Nong Khai", null),
        ("sakon nakhon", "Sakon Nakhon", null), ("roi et", "Roi Et", null),
        ("buriram", "Buriram", null), ("surin", "Surin", null), ("sisaket", "Sisaket", null),
        ("mukdahan", "Mukdahan", null), ("phrae", "Phrae", null), ("lampang", "Lampang", null),
        ("lamphun", "Lamphun", null), ("mae hong son", "Mae Hong Son", null),
        ("mae sot", "Mae Sot", null), ("pai", "Pai", null), ("isaan", "Isaan", null),
        ("nakhon pathom", "Nakhon Pathom", null), ("ratchaburi", "Ratchaburi", null),
        ("samut sakhon", "Samut Sakhon", null), ("koh samui", "Koh Samui", null),
        ("koh phangan", "Koh Phangan", null), ("koh tao", "Koh Tao", null),
        ("koh chang", "Koh Chang", null), ("koh samet", "Koh Samet", null),
        ("koh lanta", "Koh Lanta", null), ("koh phi phi", "Koh Phi Phi", null),
        ("koh lipe", "Koh Lipe", null), ("koh kood", "Koh Kood", null), ("koh mak", "Koh Mak", null),
        ("phi phi", "Phi Phi", null), ("makro", "Makro", null), ("big c", "Big C", null),
        ("villa market", "Villa Market", null), ("foodland", "Foodland", null),
        ("centralworld", "CentralWorld", null), ("siam paragon", "Siam Paragon", null),
        ("emquartier", "EmQuartier", null), ("terminal 21", "Terminal 21", null),
        ("mbk", "MBK", null), ("robinson", "Robinson", null), ("homepro", "HomePro", null),
        ("mega bangna", "Mega Bangna", null), ("cafe amazon", "Cafe Amazon", null),
        ("bar b q plaza", "Bar B Q Plaza", null), ("mk restaurant", "MK Restaurant", null),
        ("fuji", "Fuji", null), ("ootoya", "Ootoya", null), ("swensen's", "Swensen's", null),
        ("dairy queen", "Dairy Queen", null), ("chang", "Chang", null), ("singha", "Singha", null),
        ("leo", "Leo", null), ("seven eleven", "7-Eleven", null), ("truemove", "TrueMove", null),
        ("trueonline", "TrueOnline", null), ("truevisions", "TrueVisions", null),
        ("promptpay", "PromptPay", null), ("truemoney", "TrueMoney", null),
        ("rabbit card", "Rabbit Card", null), ("rabbit line pay", "Rabbit LINE Pay", null),
        ("a i s", "AIS", null), ("three b b", "3BB", null), ("m e a", "MEA", null),
        ("p e a", "PEA", null), ("kasikorn", "Kasikorn", null), ("kbank", "KBank", null),
        ("krungsri", "Krungsri", null), ("krungthai", "Krungthai", null),
        ("bangkok bank", "Bangkok Bank", null), ("siam commercial", "Siam Commercial", null),
        ("ttb", "TTB", null), ("uob thailand", "UOB Thailand", null), ("satang", "satang", null),
        ("suvarnabhumi", "Suvarnabhumi", null), ("don mueang", "Don Mueang", null),
        ("airport rail link", "Airport Rail Link", null), ("tuk-tuk", "tuk-tuk", null),
        ("bts skytrain", "BTS Skytrain", null), ("tuk tuk", "tuk-tuk", null),
        ("bumrungrad", "Bumrungrad", null), ("samitivej", "Samitivej", null),
        ("bangkok hospital", "Bangkok Hospital", null), ("vejthani", "Vejthani", null),
        ("ramathibodi", "Ramathibodi", null), ("chulalongkorn", "Chulalongkorn", null),
        ("thammasat", "Thammasat", null), ("mahidol", "Mahidol", null), ("kasetsart", "Kasetsart", null),
        ("immigration office", "immigration office", null), ("t m thirty", "TM30", null),
        ("t m six", "TM6", null), ("ninety day report", "90-day report", null),
        ("baht bus", "baht bus", null), ("pad thai", "pad thai", null), ("som tam", "som tam", null),
        ("tom yum", "tom yum", null), ("tom kha", "tom kha", null), ("khao soi", "khao soi", null),
        ("massaman", "massaman", null), ("larb", "larb", null), ("pad krapow", "pad krapow", null),
        ("khao man gai", "khao man gai", null), ("moo ping", "moo ping", null),
        ("sticky rice", "sticky rice", null), ("mangosteen", "mangosteen", null),
        ("rambutan", "rambutan", null), ("longan", "longan", null), ("pomelo", "pomelo", null),
        ("durian", "durian", null), ("bts", "BTS", null), ("mrt", "MRT", null),
        ("songkran", "Songkran", null), ("loy krathong", "Loy Krathong", null),
        ("wai", "wai", null), ("farang", "farang", null), ("baht", "baht", null),
        ("soy", "Soi", "beforeNumber"),
    ];
}
