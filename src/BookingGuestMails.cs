/*
 * Defines the four automatic guest mails (their template keys, on/off switches, placeholder lists
 * and default texts) and works out which one a booking needs next. Due is pure date arithmetic:
 * the caller passes today's date, the local hour, the check-in lead time, the check-in state and
 * the keys already sent. It returns the first unsent mail whose window matches, checked in the
 * order check-in, arrival, departure, thanks. Declare registers the switches and the review link.
 * On reads a switch when deciding whether a mail may go out. RunAsync, the hourly job, sends each
 * confirmed booking the mails that are due and records their keys in the booking's mails column;
 * a mail that is switched off is recorded as done without being sent.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// Automatische Mails an die Gäste – Check-in-Link, Zugang, Abreise, Dank samt Bitte um eine
/// Bewertung. Jede Mail lässt sich einzeln abschalten; die Vorlagen samt Platzhaltern stehen in
/// <see cref="Specs"/>.
/// </summary>
public static class BookingGuestMails
{
    /// <summary>
    /// Due compares these exact strings against the caller's sent set, so each value must match
    /// what the caller records there after sending.
    /// </summary>
    public const string CheckinMail = "booking.checkin";
    public const string ArrivalMail = "booking.arrival";
    public const string DepartureMail = "booking.departure";
    public const string ThanksMail = "booking.thanks";

    /// <summary>Die Schalter je Mail (Standard: alle an).</summary>
    public const string OnCheckin = "mailCheckin";
    public const string OnArrival = "mailArrival";
    public const string OnDeparture = "mailDeparture";
    public const string OnThanks = "mailThanks";

    /// <summary>Der Link für die Bitte um eine Bewertung (leer: keine Bitte).</summary>
    public const string ReviewKey = "reviewUrl";

    /// <summary>
    /// Shorthand that keeps the placeholder tables below compact.
    /// </summary>
    private static MailPlaceholder Ph(string token, string description) => new(token, description);

    /// <summary>
    /// Placeholders every mail supports. Each spec appends its own extras with Concat, which builds
    /// a new array and leaves this one untouched.
    /// </summary>
    private static readonly MailPlaceholder[] Common =
    {
        Ph("name", "Name des Gastes"), Ph("nummer", "Buchungsnummer"), Ph("haus", "Name des Objekts"),
        Ph("einheit", "Name der Unterkunft"), Ph("anreise", "Anreise"), Ph("abreise", "Abreise"),
        Ph("checkin", "Check-in ab"), Ph("checkout", "Check-out bis"), Ph("link", "Die Seite der Buchung"),
        Ph("website", "Name der Website"),
    };

    /// <summary>
    /// Shared by the check-in and arrival specs only, so the departure and thanks mails cannot use
    /// the guide paragraph.
    /// </summary>
    private static readonly MailPlaceholder GuidePh = new("gaestemappe",
        "Absatz mit dem Link zur persönlichen Gästemappe (Anreise, Schlüssel, WLAN, Tipps) – leer, wenn die Website keine Gästemappe mit dieser Unterkunft hat");

    /// <summary>
    /// One spec per mail key. The texts here are defaults, and each spec lists exactly the
    /// placeholders its text may use.
    /// </summary>
    public static readonly MailTemplateSpec[] Specs =
    {
        new(CheckinMail, "Buchungen: Check-in-Link (an den Gast)",
            "Einige Tage vor der Anreise (Einstellung): der Link zum Online-Check-in, die Anfahrt und die Hausregeln.",
            "Bald geht's los: Ihr Online-Check-in für {{einheit}}",
            "Hallo {{name}},\n\nin wenigen Tagen ist es so weit – wir freuen uns auf Sie! Bitte tragen Sie vorab die Angaben aller Mitreisenden ein (wir müssen unsere Gäste melden):\n{{checkin_link}}\n\nAnreise: {{anreise}}, Check-in ab {{checkin}} Uhr\n\nAnfahrt:\n{{anfahrt}}\n\nHausregeln:\n{{hausregeln}}\n\nDen Zugang (Schlüssel/Code) schicken wir Ihnen am Tag vor der Anreise.\n{{gaestemappe}}\nViele Grüße\n{{website}}\n")
        {
            // The check-in mail adds its link, the directions and the house rules to the common
            // set.
            Placeholders = Common.Concat(new[]
            {
                Ph("checkin_link", "Link zum Online-Check-in"), Ph("anfahrt", "Anfahrt aus dem Objekt"),
                Ph("hausregeln", "Hausregeln aus dem Objekt"), GuidePh,
            }).ToArray(),
        },
        new(ArrivalMail, "Buchungen: Zugang am Tag vor der Anreise (an den Gast)",
            "Am Tag vor der Anreise (bei kurzfristigen Buchungen am Anreisetag): Zugang (Schlüssel, Türcode) und WLAN aus der Einheit.",
            "Ihre Anreise am {{anreise}}: so kommen Sie in {{einheit}}",
            "Hallo {{name}},\n\nam {{anreise}} ist Ihr Anreisetag. Check-in ab {{checkin}} Uhr.\n\nZugang:\n{{zugang}}\n\nWLAN: {{wlan}}\n\nAlles zu Ihrer Buchung: {{link}}\n{{gaestemappe}}\nGute Reise!\n{{website}}\n")
        {
            Placeholders = Common.Concat(new[]
            {
                Ph("zugang", "Zugang aus der Einheit (Schlüssel, Code)"), Ph("wlan", "WLAN aus der Einheit"), GuidePh,
            }).ToArray(),
        },
        new(DepartureMail, "Buchungen: Abreise (an den Gast)",
            "Am Morgen des Abreisetags: die Hinweise zur Abreise aus dem Objekt.",
            "Heute ist Abreise – ein paar Hinweise",
            "Hallo {{name}},\n\nwir hoffen, Sie hatten eine schöne Zeit! Bitte denken Sie an den Check-out bis {{checkout}} Uhr.\n\n{{abreise_info}}\n\nGute Heimreise!\n{{website}}\n")
        {
            Placeholders = Common.Concat(new[]
            {
                Ph("abreise_info", "Hinweise zur Abreise aus dem Objekt"),
            }).ToArray(),
        },
        new(ThanksMail, "Buchungen: Danke nach dem Aufenthalt (an den Gast)",
            "Zwei Tage nach der Abreise: Dank und – wenn eingestellt – die Bitte um eine Bewertung.",
            "Danke für Ihren Besuch in {{einheit}}",
            "Hallo {{name}},\n\nvielen Dank, dass Sie bei uns zu Gast waren! Wir würden uns freuen, Sie wieder begrüßen zu dürfen.\n\n{{bewertung}}\n\nHerzliche Grüße\n{{website}}\n")
        {
            Placeholders = Common.Concat(new[]
            {
                Ph("bewertung", "Die Bitte um eine Bewertung mit Link – leer, wenn kein Link eingestellt ist"),
            }).ToArray(),
        },
    };

    /// <summary>
    /// All four mail switches default to "1", so every mail is on until switched off. The review
    /// link has no default, and the thanks placeholder describes it as empty when no link is set.
    /// </summary>
    public static void Declare(ISettingsBuilder s) => s
        .Add(new SettingSpec(OnCheckin, "booking.gm.set.checkin", SettingKind.Check) { Default = "1" })
        .Add(new SettingSpec(OnArrival, "booking.gm.set.arrival", SettingKind.Check) { Default = "1" })
        .Add(new SettingSpec(OnDeparture, "booking.gm.set.departure", SettingKind.Check) { Default = "1" })
        .Add(new SettingSpec(OnThanks, "booking.gm.set.thanks", SettingKind.Check) { Default = "1" })
        .Add(new SettingSpec(ReviewKey, "booking.gm.set.review", SettingKind.Text) { Help = "booking.gm.set.reviewHelp" });

    /// <summary>
    /// Only the exact strings "0" and "false" turn a mail off. A null, empty, "False" or any other
    /// value counts as on.
    /// </summary>
    private static bool On(IPluginContext ctx, string key)
        => ctx.Settings.Get(key) is not ("0" or "false");

    /// <summary>
    /// Welche Mail als nächste fällig ist – reines Rechnen ohne Speicherzugriff. Der Check-in-Link
    /// ab <paramref name="checkinDays"/> Tagen vor der Anreise bis zwei Tage davor (nur ohne
    /// Check-in), der Zugang am Tag vor der Anreise oder am Anreisetag, am Abreisetag ab sieben Uhr
    /// Ortszeit die Abreise und zwei bis vierzehn Tage nach der Abreise der Dank.
    /// </summary>
    public static string? Due(DateOnly arrival, DateOnly departure, DateOnly today, int localHour,
        int checkinDays, bool checkedIn, IReadOnlySet<string> sent)
    {
        // The window runs from checkinDays before arrival up to, but not including, the day
        // before. With arrival on day 20 and checkinDays 5 that is days 15 to 18. With checkinDays
        // 1 or less the window is empty, and a guest who has already checked in never gets this
        // mail.
        if (!sent.Contains(CheckinMail) &&
            !checkedIn &&
            today >= arrival.AddDays(-checkinDays) &&
            today < arrival.AddDays(-1))
            return CheckinMail;

        // The window is the day before arrival and the arrival day itself, whatever the check-in
        // state. A booking made at short notice is therefore still caught on the arrival day.
        if (!sent.Contains(ArrivalMail) &&
            today >= arrival.AddDays(-1) &&
            today <= arrival)
            return ArrivalMail;

        // This mail is due only on the departure day itself, from hour 7. If it has not gone out
        // by the end of that day, it is never due again.
        if (!sent.Contains(DepartureMail) &&
            today == departure &&
            localHour >= 7)
            return DepartureMail;

        // The window is inclusive from two to fourteen days after departure: for departure on day
        // 20, days 22 to 34. It does not depend on the departure mail having been sent.
        if (!sent.Contains(ThanksMail) &&
            today >= departure.AddDays(2) &&
            today <= departure.AddDays(14))
            return ThanksMail;

        // Null means nothing is due: every mail is sent or today falls outside every window. Only
        // one mail is returned per call.
        return null;
    }

    /// <summary>Der Job: je bestätigter Buchung die fälligen Mails, vermerkt in <c>bookings.mails</c>.</summary>
    public static async Task RunAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (today, hour) = (B.Today, B.Local(DateTime.UtcNow).Hour);
        var days = int.TryParse(ctx.Settings.Get(BookingCheckin.DaysKey), out var n) ? n : 7;
        var store = new BookingStore(ctx.Data);
        foreach (var b in await BookingFlow.ListAsync(ctx.Data, [BookingStatus.Confirmed], ct))
        {
            if (b.Departure.AddDays(14) < today || !b.Email.Contains('@') || BookingRentlio.IsExternal(b)) continue;
            var row = (await ctx.Data.Table("bookings").GetAsync(b.Id, ct))!;
            var sent = row.Text("mails").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            var count = sent.Count;
            while (Due(b.Arrival, b.Departure, today, hour, days, row.Timestamp("checkin_at") is not null, sent) is { } mail)
            {
                sent.Add(mail);
                if (!On(ctx, mail switch { CheckinMail => OnCheckin, ArrivalMail => OnArrival, DepartureMail => OnDeparture, _ => OnThanks })) continue;
                var unit = await store.UnitAsync(b.UnitId, ct);
                var house = unit is null ? null : await store.PropertyAsync(unit.PropertyId, ct);
                var key = await BookingFlow.NewKeyAsync(ctx.Data, b.Id, ct);
                var values = BookingMail.Values(ctx, b, unit, house, key);
                var guide = mail is CheckinMail or ArrivalMail && await BookingGuide.LinkAsync(ctx, b, unit, true, ct) is { } g
                    ? (g.Url.Length > 0 ? g.Url : (ctx.Site.Origin ?? "").TrimEnd('/') + g.Path) : "";
                values["checkin_link"] = values["link"] + "/checkin";
                values["gaestemappe"] = guide.Length > 0 ? "\n" + BookingStrings.German("booking.public.guide") + ": " + guide + "\n" : "";
                values["anfahrt"] = house?.Directions ?? "";
                values["hausregeln"] = house?.HouseRules ?? "";
                values["zugang"] = unit?.AccessInfo ?? "";
                values["wlan"] = unit?.Wifi ?? "";
                values["abreise_info"] = house?.CheckoutInfo ?? "";
                values["bewertung"] = ctx.Settings.Get(ReviewKey) is { Length: > 0 } review ? "Über eine Bewertung würden wir uns sehr freuen:\n" + review : "";
                await BookingFlow.NoteAsync(ctx.Data, b.Id, "Gästemail " + mail + ": " + await BookingMail.SendAsync(ctx, mail, b.Email, values, ct), ct);
            }
            if (sent.Count > count)
                await ctx.Data.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object?> { ["mails"] = string.Join(",", sent) }, ct);
        }
    }
}
