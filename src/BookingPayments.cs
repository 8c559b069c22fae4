/*
 * Works out a booking's payment schedule and tracks payments against it. Plan turns the total, the
 * confirmation date, the arrival date and three settings into a PaymentPlan of deposit and rest
 * with due dates, and PlanAsync supplies the sum of stored payments as Paid. PaymentPlan derives
 * the open sum, the overdue sum and the state from Paid; in a one-sum plan Deposit equals Total,
 * so partial payments there show as "teilweise", never "angezahlt". AddAsync and RemoveAsync
 * change the "payments" table and each write a line to the booking log. RemindAsync recomputes the
 * plan of each confirmed booking and mails at most one reminder per instalment, marked by
 * reminded_* timestamps on the booking row.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>Zahlplan einer Buchung — Anzahlung und Restbetrag mit Fälligkeiten, dazu das bereits Bezahlte.</summary>
/// <param name="Deposit">Anzahlung, in Cent.</param>
/// <param name="DepositDue">Fälligkeit der Anzahlung.</param>
/// <param name="Rest">Restbetrag, in Cent.</param>
public sealed record PaymentPlan(long Deposit, DateOnly DepositDue, long Rest, DateOnly RestDue, long Paid,
    long Total)
{
    /// <summary>Noch offen, in Cent.</summary>
    public long Open => Math.Max(0, Total - Paid);

    /// <summary>Zahlstand: offen, teilweise, angezahlt oder bezahlt.</summary>
    public string State => Paid switch
    {
        <= 0 => "offen",
        var p when p >= Total => "bezahlt",
        var p when p >= Deposit && Deposit > 0 && Deposit < Total => "angezahlt",
        _ => "teilweise"
    };

    /// <summary>Übersetztes Etikett statt des puren Schlüssels.</summary>
    public string StateLabel(Tr t) => State switch
    {
        "offen" => t("booking.pay.state.open"),
        "bezahlt" => t("booking.pay.state.paid"),
        "angezahlt" => t("booking.pay.state.deposit"),
        _ => t("booking.pay.state.partly")
    };

    /// <summary>Farbton je Zahlstand.</summary>
    public UiTone Tone => State switch
    {
        "bezahlt" => UiTone.Mint,
        "angezahlt" => UiTone.Clay,
        _ => UiTone.Tangerine
    };

    /// <summary>Zum Stichtag fällige, noch nicht bezahlte Summe.</summary>
    public long Overdue(DateOnly day) =>
        Math.Max(0, (RestDue <= day ? Total : DepositDue <= day ? Deposit : 0) - Paid);
}

/// <summary>Zahlbedingungen bei der Buchung — Anzahlung und Restzahlung aus den Einstellungen.</summary>
public static class BookingPayments
{
    /// <summary>
    /// Setting keys written by Declare and read back through N and ctx.Settings.Get.
    /// </summary>
    public const string DepositKey = "depositPercent", DepositDaysKey = "depositDays", RestDaysKey = "restDays", RemindKey = "remindPayments";

    /// <summary>Zahlungsart mit Übersetzung — für die Liste, den Beleg und die E-Mails.</summary>
    public static string MethodLabel(Tr t, string m) => m switch
    {
        "Überweisung" => t("booking.pay.method.transfer"),
        "Bar" => t("booking.pay.method.cash"),
        "Karte" => t("booking.pay.method.card"),
        "PayPal" => t("booking.pay.method.paypal"),
        "über ein Portal" => t("booking.pay.method.portal"),
        _ => m
    };

    /// <summary>
    /// Registers the four settings with their bounds; the defaults 30, 7 and 30 are the same
    /// fallbacks PlanAsync passes to N, so a missing setting and a fresh default give the same
    /// plan.
    /// </summary>
    public static void Declare(ISettingsBuilder s) => s
        .Add(new SettingSpec(DepositKey, "booking.pay.deposit", SettingKind.Integer)
        {
            Group = "booking.pay.group", Default = "30", Min = 0, Max = 100, Help = "booking.pay.depositHelp"
        })
        .Add(new SettingSpec(DepositDaysKey, "booking.pay.depositDays", SettingKind.Integer)
        {
            Default = "7", Min = 0, Max = 60, Help = "booking.pay.depositDaysHelp"
        })
        .Add(new SettingSpec(RestDaysKey, "booking.pay.restDays", SettingKind.Integer)
        {
            Default = "30", Min = 0, Max = 180, Help = "booking.pay.restDaysHelp"
        })
        .Add(new SettingSpec(RemindKey, "booking.pay.remind", SettingKind.Toggle)
        {
            Default = "1", Help = "booking.pay.remindHelp"
        });

    /// <summary>
    /// Parses the stored text as an invariant-culture number and truncates it toward zero, so
    /// "12.9" gives 12; empty or unparsable text gives def. The declared Min and Max are not
    /// applied here, which is why Plan clamps the percent and floors the day counts.
    /// </summary>
    private static int N(IPluginContext ctx, string key, int def) =>
        double.TryParse(ctx.Settings.Get(key), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? (int)d
            : def;

    /// <summary>
    /// Zahlplan aus Gesamtbetrag und Fristen. Die Anzahlung wird auf volle Beträge aufgerundet und
    /// auf den Gesamtbetrag begrenzt.
    /// </summary>
    /// <returns>Anzahlung und Rest mit Fälligkeiten, oder alles auf einmal, wenn die Fristen zusammenfallen.</returns>
    public static PaymentPlan Plan(long total, DateOnly confirmed, DateOnly arrival,
        int depositPercent, int depositDays, int restDays, long paid)
    {
        // Negative restDays count as 0, so the rest is never due after arrival; with arrival on 1
        // Aug and 30 days, the rest is due on 2 Jul.
        var restDue = arrival.AddDays(-Math.Max(0, restDays));
        // Läge die Anzahlungsfrist nach der Anreise, ist sie sofort fällig.
        var depositDue = confirmed.AddDays(Math.Max(0, depositDays));
        if (depositDue > arrival) depositDue = confirmed;
        // Rounds up twice: first to whole cents, then to whole hundreds of cents. For 123456 cents
        // at 30 %: 3703680 + 99 over 100 gives 37037, then 37136 over 100 gives 371, times 100
        // gives 37100. Math.Min keeps the deposit at or below the total.
        var deposit = depositPercent <= 0 ? 0L : Math.Min(total, ((total * Math.Clamp(depositPercent, 0, 100) + 99) / 100 + 99) / 100 * 100);
        // Runs before the zero-deposit check, so when the rest would fall due on or before the
        // deposit date, even a 0 % setting yields a single payment of the whole total, carried in
        // Deposit and due at depositDue.
        if (depositPercent >= 100 || restDue <= depositDue) return new PaymentPlan(total, depositDue, 0, depositDue, paid, total);
        // Ohne Anzahlung gibt es nur eine Fälligkeit.
        if (deposit <= 0) return new PaymentPlan(0, restDue, total, restDue, paid, total);
        // Deposit and Rest always add up to total; paid is passed through unchanged.
        return new PaymentPlan(deposit, depositDue, total - deposit, restDue, paid, total);
    }

    /// <summary>Zahlplan einer Buchung — Basis ist die Bestätigung, ersatzweise die Anfrage.</summary>
    public static async Task<PaymentPlan> PlanAsync(IPluginContext ctx, Booking b, CancellationToken ct)
    {
        // AddAsync rejects only zero, so negative amounts are stored and lower this sum.
        var paid = (await ListAsync(ctx.Data, b.Id, ct)).Sum(p => p.Amount);
        // The plan is based on the confirmation timestamp, else the creation timestamp, else
        // B.Today, each cut to a date.
        var confirmed = b.ConfirmedAt is { } confirmedAt ? DateOnly.FromDateTime(B.Local(confirmedAt))
            : b.Created is { } created ? DateOnly.FromDateTime(B.Local(created))
            : B.Today;
        return Plan(b.Total, confirmed, b.Arrival, N(ctx, DepositKey, 30), N(ctx, DepositDaysKey, 7), N(ctx, RestDaysKey, 30),
            paid);
    }

    /// <summary>Alle Zahlungen einer Buchung, neueste zuerst.</summary>
    public static async Task<List<Payment>> ListAsync(IPluginData data, long bookingId, CancellationToken ct = default) =>
        (await data.Table("payments").QueryAsync(DataQuery.Everything.Eq("booking_id", bookingId).OrderBy("day", false),
                ct))
            .Select(r => new Payment(r.Id, r.Int("booking_id"), r.Int("amount"), B.Day(r.Text("day")) ?? default,
                r.Text("method"), r.Text("note"))).ToList();

    /// <summary>Bereits eingegangen in Cent je Buchung — für die Liste, einmal geladen.</summary>
    public static async Task<Dictionary<long, long>> PaidAsync(IPluginData data, CancellationToken ct = default) =>
        (await data.Table("payments").QueryAsync(DataQuery.Everything, ct))
        .GroupBy(r => r.Int("booking_id")).ToDictionary(g => g.Key, g => g.Sum(r => r.Int("amount")));

    /// <summary>
    /// The same five strings MethodLabel translates; any other stored method is shown as written.
    /// </summary>
    public static readonly string[] Methods = ["Überweisung", "Bar", "Karte", "PayPal", "über ein Portal"];

    /// <summary>Payment recorded, with booking log entry.</summary>
    public static async Task AddAsync(IPluginData data, long bookingId, long amount, DateOnly day, string method,
        string note, string currency, CancellationToken ct = default)
    {
        // Only zero is refused; negative amounts pass and reduce Paid.
        if (amount == 0) throw new BookingException("booking.pay.amountNeeded");
        // Method and note are clipped to 40 and 300 characters; the day is written through B.Iso,
        // and ListAsync reads it back through B.Day, falling back to default when that yields
        // null.
        await data.Table("payments").InsertAsync(new Dictionary<string, object?>
        {
            ["booking_id"] = bookingId, ["amount"] = amount, ["day"] = B.Iso(day),
            ["method"] = B.Clip(method, 40), ["note"] = B.Clip(note, 300), ["created"] = DateTime.UtcNow
        }, ct);
        await BookingFlow.NoteAsync(data, bookingId,
            $"Zahlung eingetragen: {B.Money(amount, currency)} am {B.Date(day)}{(method.Length > 0 ? $" ({method})" : "")}", ct);
    }

    /// <summary>Zahlung entfernen, mit Vermerk im Buchungsprotokoll.</summary>
    public static async Task RemoveAsync(IPluginData data, long bookingId, long paymentId, string currency, CancellationToken ct = default)
    {
        var list = await ListAsync(data, bookingId, ct);
        // Searching only this booking's payments means an id belonging to another booking is left
        // alone; an unknown id returns without a log entry.
        if (list.FirstOrDefault(x => x.Id == paymentId) is not { } p) return;
        await data.Table("payments").DeleteAsync(p.Id, ct);
        // The note uses the amount and day of the stored row, read before it was deleted.
        await BookingFlow.NoteAsync(data, bookingId,
            $"Zahlung entfernt: {B.Money(p.Amount, currency)} vom {B.Date(p.Day)}", ct);
    }

    /// <summary>
    /// Erinnerung an überfällige Zahlungen, zwei Tage nach der Frist — je Buchung und Frist einmal, vermerkt in `reminded_*`.
    /// </summary>
    public static async Task RemindAsync(IPluginContext ctx, CancellationToken ct)
    {
        var on = ctx.Settings.Get(RemindKey);
        // Only "0" and "false" switch reminders off; a missing value keeps them on, matching the
        // declared default.
        if (on is "0" or "false") return;
        var today = B.Today;
        var store = new BookingStore(ctx.Data);
        foreach (var b in await BookingFlow.ListAsync(ctx.Data, ["confirmed"], ct))
        {
            // Bookings departing today are still checked; those without '@' in the email or that
            // BookingRentlio.IsExternal flags are skipped.
            if (b.Departure < today || !b.Email.Contains('@') || BookingRentlio.IsExternal(b)) continue;
            var plan = await PlanAsync(ctx, b, ct);
            // The raw row is read because the reminded_* timestamps are not part of Booking.
            var row = await ctx.Data.Table("bookings").GetAsync(b.Id, ct);
            string? which = null;
            // The rest is checked first, so once both deadlines have passed by two days, the rest
            // reminder is chosen and the deposit one waits. With the deposit due on 1 Jun, a
            // reminder can go out from 3 Jun, and only while Paid is below Deposit.
            if (plan.Rest > 0 && plan.RestDue.AddDays(2) <= today && plan.Paid < plan.Total &&
                row?.Timestamp("reminded_rest") is null)
                which = "rest";
            else if (plan.Deposit > 0 && plan.DepositDue.AddDays(2) <= today && plan.Paid < plan.Deposit &&
                     row?.Timestamp("reminded_deposit") is null)
                which = "deposit";
            if (which is null) continue;
            // The marker is written before the mail is sent, so a failed send still counts as
            // reminded and is not tried again; the result appears only in the log note.
            await ctx.Data.Table("bookings")
                .UpdateAsync(b.Id, new Dictionary<string, object?> { [$"reminded_{which}"] = DateTime.UtcNow }, ct);
            var unit = await store.UnitAsync(b.UnitId, ct);
            // Unit and property may be null and are passed on as such.
            var prop = unit is null ? null : await store.PropertyAsync(unit.PropertyId, ct);
            var values = BookingMail.Values(ctx, b, unit, prop, await BookingFlow.NewKeyAsync(ctx.Data, b.Id, ct));
            // For the rest, Overdue gives Total minus Paid, so any unpaid deposit is included in
            // "faellig".
            values["faellig"] = B.Money(plan.Overdue(today), BookingPlugin.Currency(ctx));
            values["was"] = which == "rest" ? "der Restbetrag" : "die Anzahlung";
            var sent = await BookingMail.SendAsync(ctx, "booking.reminder", b.Email, values, ct);
            // Logs which instalment was reminded together with the value returned by SendAsync.
            await BookingFlow.NoteAsync(ctx.Data, b.Id,
                $"Zahlungserinnerung ({(which == "rest" ? "Rest" : "Anzahlung")}): {sent}", ct);
        }
    }
}
