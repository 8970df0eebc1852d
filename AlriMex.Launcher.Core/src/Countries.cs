/*
 * Builds a static country list from an embedded "code:Name|..." string, upper-casing codes and
 * sorting entries by name, plus a dictionary for lookup by code. The validation and name helpers
 * accept known two-letter codes in any case, and "--" stands for no flag. Search sorts matches
 * into rank tiers and keeps name order within each tier.
 */
namespace AlriMex.Launcher.Core;

/// <summary>ISO 3166-1 alpha-2 kód + názov krajiny.</summary>
public sealed record Country(string Code, string Name);

/// <summary>
/// Zoznam krajín pre výber vlajky. Názvy
/// ostali po anglicky (mená krajín zostávajú rovnaké naprieč jazykmi). Hodnota
/// "--" znamená žiadna vlajka.
/// </summary>
public static class Countries
{
    /// <summary>Hodnota „bez vlajky".</summary>
    public const string None = "--";

    /// <summary>
    /// Each entry is split at its first ':' only, so a colon later in a name would stay part of the
    /// name. The ordinal sort compares character codes, so "Aland Islands" comes before "Albania".
    /// </summary>
    private static List<Country> Parse()
    {
        const string data =
            "ad:Andorra|ae:United Arab Emirates|af:Afghanistan|ag:Antigua and Barbuda|ai:Anguilla|al:Albania|" +
            "am:Armenia|ao:Angola|aq:Antarctica|ar:Argentina|as:American Samoa|at:Austria|au:Australia|" +
            "aw:Aruba|ax:Aland Islands|az:Azerbaijan|ba:Bosnia and Herzegovina|bb:Barbados|bd:Bangladesh|" +
            "be:Belgium|bf:Burkina Faso|bg:Bulgaria|bh:Bahrain|bi:Burundi|bj:Benin|bl:Saint Barthelemy|" +
            "bm:Bermuda|bn:Brunei|bo:Bolivia|bq:Caribbean Netherlands|br:Brazil|bs:Bahamas|bt:Bhutan|" +
            "bv:Bouvet Island|bw:Botswana|by:Belarus|bz:Belize|ca:Canada|cc:Cocos Islands|cd:DR Congo|" +
            "cf:Central African Republic|cg:Republic of the Congo|ch:Switzerland|ci:Ivory Coast|ck:Cook Islands|" +
            "cl:Chile|cm:Cameroon|cn:China|co:Colombia|cr:Costa Rica|cu:Cuba|cv:Cape Verde|cw:Curacao|" +
            "cx:Christmas Island|cy:Cyprus|cz:Czechia|de:Germany|dj:Djibouti|dk:Denmark|dm:Dominica|" +
            "do:Dominican Republic|dz:Algeria|ec:Ecuador|ee:Estonia|eg:Egypt|eh:Western Sahara|er:Eritrea|" +
            "es:Spain|et:Ethiopia|eu:European Union|fi:Finland|fj:Fiji|fk:Falkland Islands|fm:Micronesia|" +
            "fo:Faroe Islands|fr:France|ga:Gabon|gb:United Kingdom|gd:Grenada|ge:Georgia|gf:French Guiana|" +
            "gg:Guernsey|gh:Ghana|gi:Gibraltar|gl:Greenland|gm:Gambia|gn:Guinea|gp:Guadeloupe|gq:Equatorial Guinea|" +
            "gr:Greece|gs:South Georgia|gt:Guatemala|gu:Guam|gw:Guinea-Bissau|gy:Guyana|hk:Hong Kong|" +
            "hm:Heard Island|hn:Honduras|hr:Croatia|ht:Haiti|hu:Hungary|id:Indonesia|ie:Ireland|il:Israel|" +
            "im:Isle of Man|in:India|io:British Indian Ocean Territory|iq:Iraq|ir:Iran|is:Iceland|it:Italy|" +
            "je:Jersey|jm:Jamaica|jo:Jordan|jp:Japan|ke:Kenya|kg:Kyrgyzstan|kh:Cambodia|ki:Kiribati|km:Comoros|" +
            "kn:Saint Kitts and Nevis|kp:North Korea|kr:South Korea|kw:Kuwait|ky:Cayman Islands|kz:Kazakhstan|" +
            "la:Laos|lb:Lebanon|lc:Saint Lucia|li:Liechtenstein|lk:Sri Lanka|lr:Liberia|ls:Lesotho|lt:Lithuania|" +
            "lu:Luxembourg|lv:Latvia|ly:Libya|ma:Morocco|mc:Monaco|md:Moldova|me:Montenegro|mf:Saint Martin|" +
            "mg:Madagascar|mh:Marshall Islands|mk:North Macedonia|ml:Mali|mm:Myanmar|mn:Mongolia|mo:Macao|" +
            "mp:Northern Mariana Islands|mq:Martinique|mr:Mauritania|ms:Montserrat|mt:Malta|mu:Mauritius|" +
            "mv:Maldives|mw:Malawi|mx:Mexico|my:Malaysia|mz:Mozambique|na:Namibia|nc:New Caledonia|ne:Niger|" +
            "nf:Norfolk Island|ng:Nigeria|ni:Nicaragua|nl:Netherlands|no:Norway|np:Nepal|nr:Nauru|nu:Niue|" +
            "nz:New Zealand|om:Oman|pa:Panama|pe:Peru|pf:French Polynesia|pg:Papua New Guinea|ph:Philippines|" +
            "pk:Pakistan|pl:Poland|pm:Saint Pierre and Miquelon|pn:Pitcairn Islands|pr:Puerto Rico|" +
            "ps:Palestine|pt:Portugal|pw:Palau|py:Paraguay|qa:Qatar|re:Reunion|ro:Romania|rs:Serbia|" +
            "ru:Russia|rw:Rwanda|sa:Saudi Arabia|sb:Solomon Islands|sc:Seychelles|sd:Sudan|se:Sweden|" +
            "sg:Singapore|sh:Saint Helena|si:Slovenia|sj:Svalbard and Jan Mayen|sk:Slovakia|sl:Sierra Leone|" +
            "sm:San Marino|sn:Senegal|so:Somalia|sr:Suriname|ss:South Sudan|st:Sao Tome and Principe|" +
            "sv:El Salvador|sx:Sint Maarten|sy:Syria|sz:Eswatini|tc:Turks and Caicos Islands|td:Chad|" +
            "tf:French Southern Territories|tg:Togo|th:Thailand|tj:Tajikistan|tk:Tokelau|tl:Timor-Leste|" +
            "tm:Turkmenistan|tn:Tunisia|to:Tonga|tr:Turkey|tt:Trinidad and Tobago|tv:Tuvalu|tw:Taiwan|" +
            "tz:Tanzania|ua:Ukraine|ug:Uganda|um:US Minor Outlying Islands|us:United States|uy:Uruguay|" +
            "uz:Uzbekistan|va:Vatican City|vc:Saint Vincent and the Grenadines|ve:Venezuela|vg:British Virgin Islands|" +
            "vi:US Virgin Islands|vn:Vietnam|vu:Vanuatu|wf:Wallis and Futuna|ws:Samoa|xk:Kosovo|ye:Yemen|" +
            "yt:Mayotte|za:South Africa|zm:Zambia|zw:Zimbabwe";

        return data
            .Split('|')
            .Select(p => p.Split(':', 2))
            .Select(p => new Country(p[0].ToUpperInvariant(), p[1]))
            .OrderBy(c => c.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Must stay above ByCode: static initializers run in textual order, and ByCode reads All.
    /// </summary>
    public static IReadOnlyList<Country> All { get; } = Parse();

    /// <summary>
    /// ToDictionary throws on a repeated key, so every code in the data must be unique, or type
    /// initialization fails.
    /// </summary>
    private static readonly Dictionary<string, Country> ByCode =
        All.ToDictionary(c => c.Code, StringComparer.Ordinal);

    /// <summary>
    /// Null and any length other than 2 are rejected before lookup; "sk" is upper-cased to "SK" and
    /// found.
    /// </summary>
    public static bool IsKnown(string? code)
        => code is { Length: 2 } && ByCode.ContainsKey(code.ToUpperInvariant());

    /// <summary>Platná hodnota vlajky z konfigu (známa krajina alebo „--").</summary>
    public static bool IsValidFlag(string? code) => code == None || IsKnown(code);

    /// <summary>Názov krajiny pre zobrazenie; neznámy/prázdny kód → "None".</summary>
    public static string NameOf(string? code)
        => code is { } c && ByCode.TryGetValue(c.ToUpperInvariant(), out var country)
            ? country.Name
            : "None";

    /// <summary>Vyhľadávanie krajín. Zoradenie: presný kód (dotaz do 2 znakov), presný názov,
    /// prefix názvu, prefix slova, výskyt kdekoľvek v názve — v rámci skupiny pôvodné
    /// (abecedné) poradie. Krajiny bez zhody vypadnú.
    /// Prázdny dotaz = celý zoznam.</summary>
    public static IReadOnlyList<Country> Search(string? text)
    {
        // Null becomes empty and surrounding whitespace is trimmed; an empty query returns All
        // itself rather than a copy.
        var q = text?.Trim() ?? "";
        if (q.Length == 0) return All;

        // Countries ranked -1 are dropped; OrderBy is stable, so entries with the same rank keep
        // their alphabetical order.
        return All
            .Select(c => (Country: c, Rank: Rank(c, q)))
            .Where(x => x.Rank >= 0)
            .OrderBy(x => x.Rank)
            .Select(x => x.Country)
            .ToList();
    }

    /// <summary>
    /// Example for "ma": Morocco (code MA) ranks 0, Madagascar 2 as a name prefix, Isle of Man 3
    /// through " Man", and Guatemala 4 as a plain substring.
    /// </summary>
    private static int Rank(Country c, string q)
    {
        // Codes are compared only for queries of up to two characters, so a three-letter query
        // never matches a code.
        if (q.Length <= 2 && c.Code.Equals(q, StringComparison.OrdinalIgnoreCase)) return 0;
        if (c.Name.Equals(q, StringComparison.OrdinalIgnoreCase)) return 1;
        if (c.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return 2;
        // A word start is recognized only after a space, so "bis" matches Guinea-Bissau at rank 4,
        // not 3.
        if (c.Name.Contains(" " + q, StringComparison.OrdinalIgnoreCase)) return 3;
        return c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ? 4 : -1;
    }
}
