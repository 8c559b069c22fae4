/*
 * Turns a stay into a quote: SeasonOf picks the season for a night, RateOf finds that season's
 * rate row for the unit or builds one from the unit's base values, and Calculate runs both over
 * every night. Calculate first gathers refusal reasons without stopping, then groups consecutive
 * nights of the same season into blocks priced by weeks and leftover nights. It adds one
 * extra-guest line and the property's fees and tourist tax, and FeeDetail writes the breakdown
 * text for each fee line.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// Preise für Gästeapartments – wie bei Unterkunftsportalen: je Objekt gibt es eine
/// Saisontabelle, mit verschiedenen Nachtpreisen, Wochenpreisen und Mindestaufenthalten.
///
/// Eine Nacht gehört <b>ganz</b> zu der Saison, in der sie beginnt – auch wenn der Gast
/// am nächsten Morgen abreist. Gibt es mehrere, gewinnt die <b>höchste Rang</b> Zahl,
/// bei gleichem Rang die kürzere Spanne.
///
/// Eine Woche ab dem Wochenpreis der Nacht, die sie beginnt, Reste nach Nachtpreis.
/// Ist der Wochenpreis 0, zählt nur der Nachtpreis.
/// </summary>
public static class Pricing
{
    /// <summary>
    /// Höchstaufenthalt in Nächten. Darüber gibt es kein Angebot, nur den Hinweis.
    /// </summary>
    public const int MaxNights = 90;

    /// <summary>Die Saison für eine Nacht – die oberste Übereinstimmung.</summary>
    public static Season? SeasonOf(DateOnly night, IEnumerable<Season> seasons)
        => seasons.Where(s => s.Covers(night))
                  .OrderByDescending(s => s.Rank)                // höherer Rang gewinnt ...
                  .ThenBy(s => s.To.DayNumber - s.From.DayNumber) // ... bei gleichem die kürzere
                  .ThenByDescending(s => s.From)
                  .FirstOrDefault();

    /// <summary>
    /// Die Zeile für diese Saison – oder, gibt es sie nicht, der Unterkunfts-
    /// grundpreis.
    ///
    /// Auch das <b>Minimum</b> kommt aus der Zeile der Saison, also mit denselben
    /// Fallbacks wie der Nachtpreis: Hat die Saison keine Zeile, gilt die
    /// Mindestaufenthaltsspanne des Objekts.
    /// </summary>
    public static (Season? Season, Rate Rate) RateOf(Unit unit, DateOnly night,
        IReadOnlyList<Season> seasons, IReadOnlyList<Rate> rates)
    {
        // A night with no covering season, or whose season has no row for this unit, gets the base
        // row built below, while the season itself is still returned for labels.
        Season? season = SeasonOf(night, seasons);
        Rate? rate = season is null
            ? null
            : rates.FirstOrDefault(x => x.UnitId == unit.Id && x.SeasonId == season.Id);
        // The fallback row is built from the unit's base price, base minimum stay and extra-person
        // charge, with an empty arrival-day list, so it imposes no arrival-day rule.
        return (season, rate ?? new Rate(0, unit.Id, 0, unit.BasePrice, unit.BaseMinNights, Array.Empty<int>(), 0, unit.ExtraPerson));
    }

    /// <summary>
    /// Der Preis einer Buchung. Mit <c>tr</c> kommen die Zeilen des Angebots und die
    /// Begründungen der Ablehnungen in der Sprache des Gastes; ohne gilt Deutsch.
    /// </summary>
    public static Quote Calculate(Unit unit, Stay stay, IReadOnlyList<Season> seasons,
        IReadOnlyList<Rate> rates, IReadOnlyList<Fee> fees, string currency = "EUR",
        Tr? tr = null)
    {
        Tr t = tr ?? BookingStrings.German;
        var reasons = new List<string>();
        var lines = new List<QuoteLine>();

        // A departure on or before arrival returns at once with this single reason and no lines,
        // because every later step depends on a positive night count.
        if (stay.Nights <= 0)
            return new Quote(lines, new[] { t("booking.price.departureAfterArrival") }, 1, Array.Empty<int>());
        // Too long a stay only records its reason here, so the remaining checks still report their
        // reasons; pricing is skipped further down.
        if (stay.Nights > MaxNights)
            reasons.Add(t("booking.price.maxNights", MaxNights));
        if (stay.Adults < 1)
            reasons.Add(t("booking.price.oneAdult"));
        if (stay.Persons > unit.GuestsMax)
            reasons.Add(t("booking.price.maxGuests", unit.Name, unit.GuestsMax));

        (Season? arrivalSeason, Rate arrivalRate) = RateOf(unit, stay.Arrival, seasons, rates);
        // The minimum stay comes only from the arrival night's row, and values of 0 or below count
        // as 1.
        int arrivalMin = Math.Max(1, arrivalRate.MinNights);
        if (stay.Nights < arrivalMin)
            reasons.Add(arrivalSeason is null
                ? t("booking.price.minNights", arrivalMin)
                : t("booking.price.minNightsIn", arrivalSeason.Name, arrivalMin));

        // An empty ArrivalDays list allows arrival on any weekday.
        if (arrivalRate.ArrivalDays.Count > 0 && !arrivalRate.ArrivalDays.Contains(B.IsoDay(stay.Arrival.DayOfWeek)))
        {
            var names = arrivalRate.ArrivalDays.OrderBy(d => d).Select(d => B.DayName(t, d)).ToList();
            // Sorted day names are joined as "A, B" plus the localized "or" and the last name, so
            // three days read "A, B or C", and a single day stands alone.
            var only = names.Count == 1 ? names[0]
                : string.Join(", ", names.Take(names.Count - 1)) + " " + t("booking.price.or") + " " + names[names.Count - 1];
            reasons.Add(t("booking.price.arrivalOnly", (arrivalSeason is null ? "" : arrivalSeason.Name + ": ") + t("booking.price.arrival"), only));
        }
        // For stays over MaxNights the quote carries reasons but no price lines.
        if (stay.Nights > MaxNights)
            return new Quote(lines, reasons, arrivalMin, arrivalRate.ArrivalDays);

        var nights = stay.EachNight().Select(n => (N: n, Rt: RateOf(unit, n, seasons, rates))).ToList();
        // Only guests above GuestsStd are charged extra, so 5 persons with GuestsStd 4 give 1 and
        // fewer persons give 0.
        int extraPersons = Math.Max(0, stay.Persons - unit.GuestsStd);
        long extraTotal = 0;
        for (int i = 0; i < nights.Count;)
        {
            Season? season = nights[i].Rt.Season;
            int j = i;
            while (j + 1 < nights.Count && nights[j + 1].Rt.Season?.Id == season?.Id) j++;
            var block = nights.GetRange(i, j - i + 1);
            // All nights in a block share a season, and RateOf looks rows up by unit and season,
            // so the first night's row is the row for the whole block.
            Rate rate = block[0].Rt.Rate;
            string seasonName = season?.Name ?? t("booking.price.base");
            // Example: 17 nights with a week price give 2 weeks plus 3 nights; with week price 0
            // all 17 are charged at the nightly price.
            int weeks = rate.WeekPrice > 0 ? block.Count / 7 : 0;
            if (weeks > 0)
                lines.Add(new QuoteLine("nights", weeks == 1 ? t("booking.price.week", seasonName) : t("booking.price.weeks", weeks, seasonName),
                    weeks, rate.WeekPrice, weeks * rate.WeekPrice));
            int rest = block.Count - weeks * 7;
            if (rest > 0)
                lines.Add(new QuoteLine("nights", rest == 1 ? t("booking.price.night", seasonName) : t("booking.price.nights", rest, seasonName),
                    rest, rate.Price, rest * rate.Price));
            // The surcharge uses each night's own ExtraPerson value: 2 extra guests over 10 nights
            // at 15 add 300, and all blocks add up into one line.
            extraTotal += block.Sum(n => n.Rt.Rate.ExtraPerson) * extraPersons;
            i = j + 1;
        }
        // The total is shown as one item with count 1, and its label names the first charged guest
        // as GuestsStd + 1.
        if (extraTotal > 0)
            lines.Add(new QuoteLine("extra", extraPersons == 1 ? t("booking.price.extraPerson", unit.GuestsStd + 1) : t("booking.price.extraPersons", extraPersons, unit.GuestsStd + 1), 1, extraTotal, extraTotal));

        // Fees for the whole property (UnitId 0) or this unit apply; ordering by TouristTax puts
        // ordinary fees before tourist tax, then by Sort.
        foreach (Fee f in fees.Where(f => f.PropertyId == unit.PropertyId && (f.UnitId == 0 || f.UnitId == unit.Id))
                              .OrderBy(f => f.TouristTax).ThenBy(f => f.Sort))
        {
            // An optional fee is charged only when the guest chose its id in OptionalFees.
            if (f.Optional && (stay.OptionalFees is null || !stay.OptionalFees.Contains(f.Id))) continue;
            // Counts in half persons: an adult is 2, and for tourist tax a child is 0 for "free",
            // 1 for "half" and 2 otherwise, so 2 adults and a half-price child give 5; ordinary
            // fees count everyone fully.
            int personNights = f.TouristTax
                ? stay.Adults * 2 + stay.Children * (f.Children == "free" ? 0 : f.Children == "half" ? 1 : 2)
                : stay.Persons * 2;
            // Per-person amounts divide the half-person product by two after adding 1, so a rate
            // of 125 for 5 half persons gives (625 + 1) / 2 = 313; any other Per value charges the
            // amount once.
            var (count, amount) = f.Per switch
            {
                "night" => (stay.Nights, f.Amount * stay.Nights),
                "person" => (1, (f.Amount * personNights + 1) / 2),
                "person_night" => (stay.Nights, (f.Amount * personNights * stay.Nights + 1) / 2),
                _ => (1, f.Amount)
            };
            // Zero amounts, such as a tax where every guest counts as free, add no line.
            if (amount > 0)
                lines.Add(new QuoteLine(f.TouristTax ? "tax" : "fee", f.Name, count, f.Amount, amount)
                {
                    Detail = FeeDetail(f, stay, currency, t)
                });
        }

        // The arrival minimum and arrival days go back with the quote, so the caller can show the
        // rules that applied.
        return new Quote(lines, reasons, arrivalMin, arrivalRate.ArrivalDays);
    }

    /// <summary>
    /// Wie sich der Betrag eines Zuschlags zusammensetzt: Satz, Personen, Nächte –
    /// steht in <c>QuoteLine.Detail</c>.
    /// </summary>
    private static string FeeDetail(Fee f, Stay stay, string currency, Tr t)
    {
        var parts = new List<string> { B.Money(t, f.Amount, currency) + " " + FeePer.Label(t, f.Per) };
        if (f.Per is "person" or "person_night")
        {
            // The persons part appears only for per-person fees; adults and children are counted
            // separately.
            string who = stay.Adults == 1 ? t("booking.price.adult") : t("booking.price.adults", stay.Adults);
            // Bei der Kurtaxe steht dabei, ob Kinder halb oder gar nicht zählen.
            if (stay.Children > 0)
                who = who + ", " + (stay.Children == 1
                    ? t("booking.price.child") : t("booking.price.children", stay.Children))
                    + (!f.TouristTax || f.Children is not ("half" or "free") ? ""
                        : " " + (f.Children == "half" ? t("booking.price.childHalf") : t("booking.price.childFree")));
            parts.Add(who);
        }
        if (f.Per is "night" or "person_night")
            parts.Add(stay.Nights == 1 ? t("booking.price.oneNight") : t("booking.price.nNights", stay.Nights));
        // Example result: rate and unit, then "2 adults", then "3 nights", separated by middle
        // dots.
        return string.Join(" · ", parts);
    }
}
