/*
 * Formats and reads what the booking pages show and staff type in: escaped text, money, calendar
 * days and slugs. Money is always a long count of cents; ParseMoney turns staff text into cents,
 * MoneyField writes cents back in a form ParseMoney reads unchanged, and the Money overloads
 * render cents through the shared Grouped routine. Days move between the property's Berlin wall
 * clock and UTC through Local and ToUtc, which share one cached zone and a built-in summer-time
 * rule for runtimes without zone data. Overloads taking a Tr pick English or German output from
 * one locale key.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>Formatting helpers for the booking pages: escaping, money, dates in property time and slugs. Weekday and
/// month numbering is ISO (weekday 1–7, month 1–12).</summary>
public static class B
{
    /// <summary>
    /// Fixed German names indexed by month minus one; the Tr overloads read translated names
    /// instead.
    /// </summary>
    public static readonly string[] MonthNames =
    [
        "Januar", "Februar", "März", "April", "Mai", "Juni",
        "Juli", "August", "September", "Oktober", "November", "Dezember",
    ];

    /// <summary>
    /// Indexed by ISO weekday minus one: Monday is index 0, Sunday index 6.
    /// </summary>
    public static readonly string[] DayNames = ["Mo", "Di", "Mi", "Do", "Fr", "Sa", "So"];

    /// <summary>Escape for interpolation into HTML.</summary>
    public static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    public static string Clip(string? s, int max)
    {
        // Null counts as empty, and whitespace is trimmed before the length check, so max limits
        // the trimmed text.
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>A rendered checkbox or radio field posts back "true" (or "on" / "1"); an unchecked one records nothing.</summary>
    public static bool Checked(string? v) => v is "true" or "on" or "1";

    /// <summary>Plain integer formatting — never culture's thousands separators ("2.500" reads as "two and a half" in German).</summary>
    public static string Num(long n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Read a staff-entered amount as cents — or nothing, when the text is not a money figure at all (so a total
    /// is never silently written down as zero). A comma or dot followed by one or two digits starts the decimal part
    /// ("50,5" is fifty euros fifty); followed by more it is a thousands grouping ("1.200" is twelve hundred euros). A bare
    /// integer is read as euros. Digits and the decimal separators count wherever they occur, so an en-US figure
    /// ("360.00") and a German one ("1.200,50") both read the same; every other glyph — currency signs, spaces, names —
    /// stands for nothing. A typographic minus sign ("−360") is read as a minus.</summary>
    public static long? ParseMoney(string? s)
    {
        // The typographic minus becomes an ASCII hyphen first so the filter below keeps it.
        var cents = (s ?? "").Replace('−', '-');
        // Everything but ASCII digits, comma, dot and hyphen is dropped, so "€ 1.200,50" becomes
        // "1.200,50"; text without a digit, such as "-" or ".", yields null.
        cents = new string(cents.Where(c => char.IsAsciiDigit(c) || c is ',' or '-' or '.').ToArray());
        if (!cents.Any(char.IsAsciiDigit))
        {
            return null;
        }

        // Only a hyphen at the very start makes the amount negative; all hyphens are then removed,
        // so one inside the figure is ignored.
        var negative = cents.StartsWith('-');
        cents = cents.Replace("-", "");
        // The last separator decides: in "1.200,50" it is the comma at index 5 with two digits
        // after it, so 50 becomes the cents.
        var sep = cents.LastIndexOfAny(['.', ',']);
        var whole = cents;
        var frac = "";
        // A trailing separator, as in "50,", has zero digits after it and stays in the whole part,
        // giving 5000 cents.
        if (sep >= 0 && cents.Length - sep - 1 is 1 or 2) // a decimal part of one or two digits; of three it is a thousands grouping
        {
            whole = cents[..sep];
            frac = cents[(sep + 1)..];
        }

        // Every separator left here is a grouping mark: "1.200" becomes 1200.
        whole = whole.Replace(".", "").Replace(",", "");
        // A figure with only a decimal part, such as ",5", reads as 0 euros 50 cents.
        if (whole.Length == 0)
        {
            whole = "0";
        }

        // At most twelve digits keep euros below 10^12, so euros * 100 plus cents cannot overflow
        // a long.
        if (whole.Length > 12 || !long.TryParse(whole, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var euros))
        {
            return null;
        }

        // A one-digit fraction is padded on the right: "50,5" gives 5000 + 50 = 5050 cents, not
        // 5005.
        var value = euros * 100 + (frac.Length == 0 ? 0 : int.Parse(frac.PadRight(2, '0'), System.Globalization.CultureInfo.InvariantCulture));
        // MoneyField's "-0,05" comes back as -5 here, because the sign was taken before the figure
        // was split.
        return negative ? -value : value;
    }

    /// <summary>The staff form's amount field: plain euros without grouping, a comma before any cents, so that
    /// <see cref="ParseMoney"/> reads it back unchanged.</summary>
    public static string MoneyField(long cents) =>
        cents % 100 == 0 ? Num(cents / 100) : $"{(cents < 0 ? "-" : "")}{Num(Math.Abs(cents / 100))},{Math.Abs(cents % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>Minor units → "1.200 €" / "0,95 €", with German punctuation.</summary>
    public static string Money(long cents, string currency = "EUR") => Grouped(cents) + " " + Symbol(currency);

    /// <summary>The amount the guest sees on a page of ours — with the page's language: an English guest reads "€1,200";
    /// a currency without a one-character sign is set before the figure with a space ("CHF 1,200"). Any other language
    /// gets the German form above.</summary>
    public static string Money(Tr t, long cents, string currency = "EUR")
    {
        if (!English(t))
        {
            // Any non-English page gets the German form, e.g. "1.200 €".
            return Money(cents, currency);
        }

        // EUR (also the empty code), GBP and USD give one-character signs; CHF and unknown codes
        // stay as letters and get a space.
        var sign = Symbol(currency);
        // Grouped gets the absolute value so the minus lands before the sign instead of between
        // sign and digits: −€50.
        var amount = Grouped(Math.Abs(cents), thousands: ',', decimals: '.');
        return (cents < 0 ? "−" : "") + (sign.Length == 1 ? sign + amount : sign + " " + amount);
    }

    /// <summary>Whether the page is being read in English.</summary>
    public static bool English(Tr t) => t("booking.fmt.lang") == "en";

    private static string Grouped(long cents) => Grouped(cents, thousands: '.', decimals: ',');

    /// <summary>A negative amount carries the typographic minus sign <c>−</c> (U+2212), not an ASCII hyphen.</summary>
    private static string Grouped(long cents, char thousands, char decimals)
    {
        var euros = Math.Abs(cents) / 100;
        var whole = euros.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < whole.Length; i++)
        {
            // A separator goes before digit i when the digits from i to the end number a multiple
            // of three: "1234567" gets one at i = 1 and i = 4, giving 1.234.567.
            if (i > 0 && (whole.Length - i) % 3 == 0)
            {
                sb.Append(thousands);
            }

            sb.Append(whole[i]);
        }

        // Whole amounts show no decimals; otherwise two cent digits always follow, so 5 cents
        // reads "0,05".
        if (cents % 100 != 0)
        {
            sb.Append(decimals).Append(Math.Abs(cents % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        }

        return (cents < 0 ? "−" : "") + sb;
    }

    /// <summary>The manifest's currency — an ISO code — as the symbol the guest reads.</summary>
    public static string Symbol(string currency) => currency switch
    {
        "EUR" or "" => "€",
        "CHF" => "CHF",
        "GBP" => "£",
        "USD" => "$",
        _ => currency,
    };

    /// <summary>The calendar day an ISO date (<c>yyyy-MM-dd</c>) names — none when it names nothing.</summary>
    public static DateOnly? Day(string? s) =>
        DateOnly.TryParseExact((s ?? "").Trim().Length >= 10 ? s!.Trim()[..10] : s ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>The local calendar day — property-local (Europe/Berlin).</summary>
    public static DateOnly Today => DateOnly.FromDateTime(Local(DateTime.UtcNow));

    /// <summary>A UTC instant as Berlin wall-clock time; the kind is forced to UTC first. Falls back to the
    /// central-European summer/winter rule where the runtime ships no timezone data.</summary>
    public static DateTime Local(DateTime utc)
    {
        // ConvertTimeFromUtc rejects a DateTime of kind Local, so the kind is set to Utc without
        // shifting the clock value.
        utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        try
        {
            // The zone is looked up once and kept in Zone; if the lookup throws, Zone stays null
            // and the next call tries again.
            return TimeZoneInfo.ConvertTimeFromUtc(utc, Zone ??= TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
        }
        catch (TimeZoneNotFoundException)
        {
            return utc.AddHours(Summer(utc) ? 2 : 1);
        }
    }

    /// <summary>A lodging day as an instant — the property's midnight (Europe/Berlin), shifted to UTC. Berlin is UTC+1 in
    /// winter, UTC+2 in summer; falls back to that rule where the runtime ships no timezone data.</summary>
    public static DateTime ToUtc(DateOnly day)
    {
        // Unspecified kind lets ConvertTimeToUtc read the value as Berlin wall time.
        var wall = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        try
        {
            return TimeZoneInfo.ConvertTimeToUtc(wall, Zone ??= TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
        }
        catch (TimeZoneNotFoundException)
        {
            // The fallback first assumes winter (UTC+1), then tests that guess against the summer
            // window: 1 July 00:00 becomes 30 June 23:00, which is summer, so 22:00 UTC.
            var utc = DateTime.SpecifyKind(wall.AddHours(-1), DateTimeKind.Utc);
            return Summer(utc) ? utc.AddHours(-1) : utc;
        }
    }

    /// <summary>
    /// Shared by Local and ToUtc; null until the first successful lookup.
    /// </summary>
    private static TimeZoneInfo? Zone;

    /// <summary>Central-European summer time: last Sunday of March 01:00 UTC to last Sunday of October 01:00 UTC. Used
    /// only where the runtime has no timezone data.</summary>
    private static bool Summer(DateTime utc)
    {
        DateTime LastSunday(int year, int month)
        {
            var d = new DateTime(year, month, DateTime.DaysInMonth(year, month), 1, 0, 0, DateTimeKind.Utc);
            // Stepping back DayOfWeek days lands on Sunday (value 0): 31 March 2026 is a Tuesday,
            // so two days back gives 29 March, 01:00 UTC.
            return d.AddDays(-(int)d.DayOfWeek);
        }

        // Start inclusive, end exclusive; both bounds use the tested instant's own year.
        return utc >= LastSunday(utc.Year, 3) && utc < LastSunday(utc.Year, 10);
    }

    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>German order — the day ahead of the month ("19.08.2026").</summary>
    public static string Date(DateOnly d) => d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Day reads only the first ten characters, so "2026-08-19T10:00" shows as 19.08.2026; text
    /// that is no date is returned as given.
    /// </summary>
    public static string Date(string s) => Day(s) is { } d ? Date(d) : s;

    /// <summary>A day as the guest's page reads it — "19.08.2026" in German, "19/08/2026" in English.</summary>
    public static string Date(Tr t, DateOnly d) =>
        English(t) ? d.ToString("dd'/'MM'/'yyyy", System.Globalization.CultureInfo.InvariantCulture) : Date(d);

    public static string Date(Tr t, string s) => Day(s) is { } d ? Date(t, d) : s;

    /// <summary>
    /// IsoDay turns Sunday into 7 and keeps Monday to Saturday at 1 to 6, so minus one indexes
    /// DayNames.
    /// </summary>
    public static string Weekday(DateOnly d) => DayNames[IsoDay(d.DayOfWeek) - 1];

    public static string Month(DateOnly d) => MonthNames[d.Month - 1] + " " + d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Weekday and month names come from the locale keys so a translation catches them too.</summary>
    public static string Weekday(Tr t, DateOnly d) => DayName(t, IsoDay(d.DayOfWeek));

    /// <summary>
    /// Keys run from booking.day.1 (Monday) to booking.day.7 (Sunday), matching IsoDay.
    /// </summary>
    public static string DayName(Tr t, int iso) => t("booking.day." + iso.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public static string MonthName(Tr t, int month) => t("booking.month." + month.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public static string Month(Tr t, DateOnly d) => MonthName(t, d.Month) + " " + d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string Slug(string? s)
    {
        // Text is lowered before this map is used, so Ä also gives ae.
        var map = new Dictionary<char, string> { ['ä'] = "ae", ['ö'] = "oe", ['ü'] = "ue", ['ß'] = "ss" };
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (s ?? "").Trim().ToLowerInvariant())
        {
            if (map.TryGetValue(ch, out var rep))
            {
                sb.Append(rep);
            }
            else if (char.IsAsciiLetterOrDigit(ch))
            {
                sb.Append(ch);
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                // Any other character, accented letters such as é included, becomes a hyphen,
                // never at the start and never two in a row: "Süd & Meer!" gives "sued-meer-"
                // before trimming.
                sb.Append('-');
            }
        }

        var result = sb.ToString().Trim('-');
        // Capped at 60 characters; trimming again stops a cut from ending on a hyphen.
        return result.Length <= 60 ? result : result[..60].Trim('-');
    }

    /// <summary>
    /// .NET numbers Sunday 0 and Monday to Saturday 1 to 6, so only Sunday needs moving to reach
    /// ISO 1 to 7.
    /// </summary>
    public static int IsoDay(DayOfWeek d) => d == DayOfWeek.Sunday ? 7 : (int)d;
}
