/*
 * Registers the print settings (logo, header and footer lines, accent colour) and renders a
 * booking confirmation as a PDF. Confirmation fills a PrintLayout in page order with the
 * letterhead, a facts block, the price table from the booking's stored lines and, for confirmed
 * bookings only, the payment schedule. Result wraps the PDF bytes as an inline response. SiteLogo
 * reads the host's logo through a separate non-inlined method, and Lines splits multi-line setting
 * text into at most max trimmed, non-empty lines. LetterheadAsync puts these parts together from
 * the print settings, falling back to the site's name, address and logo.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// Die Menüeinstellungen, die auf jedem ausgedruckten Beleg stehen: Logo des
/// Hauses, Kopf- und Fußzeile, Akzentfarbe.
/// </summary>
public static class BookingPrint
{
    /// <summary>
    /// These constants are the setting ids registered in Declare.
    /// </summary>
    public const string Logo = "printLogo";
    public const string Head = "printHead";
    public const string Foot = "printFoot";
    public const string Color = "printColor";

    /// <summary>
    /// Add returns the builder, so the four settings are chained in display order; only the colour
    /// has a default.
    /// </summary>
    public static void Declare(ISettingsBuilder s)
    {
        s.Add(new SettingSpec(Logo, "booking.print.set.logo", SettingKind.Image)
            { Group = "booking.print.set.group", Help = "booking.print.set.logoHelp" })
            .Add(new SettingSpec(Head, "booking.print.set.head", SettingKind.TextList)
                { AddLabel = "booking.print.set.line", Help = "booking.print.set.headHelp" })
            .Add(new SettingSpec(Foot, "booking.print.set.foot", SettingKind.TextList)
                { AddLabel = "booking.print.set.line", Help = "booking.print.set.footHelp" })
            .Add(new SettingSpec(Color, "booking.print.set.color", SettingKind.Color)
                { Default = "#334155", Help = "booking.print.set.colorHelp" });
    }

    /// <summary>
    /// Der Briefkopf für einen Beleg: Name, Kopf- und Fußzeile, das Logo und der
    /// Akzent, dazu die Sprache der Texte.
    /// </summary>
    internal sealed record Letterhead(
        string Name,
        IReadOnlyList<string> Head,
        IReadOnlyList<string> Foot,
        (double R, double G, double B) Accent,
        PluginImage? Logo)
    {
        // Sprache des Gasts; ohne Angabe bleibt der Beleg deutsch.
        public Tr T { get; init; } = BookingStrings.German;

        /// <summary>Papier und Ränder (mm) der Seite.</summary>
        public string Paper => "A4";
        public double Margins => 18;
    }

    /// <summary>Der Briefkopf aus den Druckeinstellungen, in der Sprache des Kontexts; ohne Kopfzeilen
    /// Name und Adresse der Website, ohne Logo das der Website.</summary>
    internal static Task<Letterhead> LetterheadAsync(IPluginContext ctx, CancellationToken ct)
    {
        var head = Lines(ctx.Settings.Get(Head), 8);
        var logo = ctx.Settings.Get(Logo) is { Length: > 0 } l ? l : SiteLogo(ctx.Site);
        var rgb = int.TryParse((ctx.Settings.Get(Color) ?? "").TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var c) ? c : 0x334155;
        return Task.FromResult(new Letterhead(ctx.Site.Name, head.Count > 0 ? head : [ctx.Site.Name, ctx.Site.Origin ?? ""],
            Lines(ctx.Settings.Get(Foot), 3), ((rgb >> 16) / 255.0, (rgb >> 8 & 255) / 255.0, (rgb & 255) / 255.0),
            logo.Length > 0 ? new PluginImage(logo) : null) { T = ctx.T });
    }

    // Ältere Hosts kennen LogoUrl nicht: Der Zugriff steht in einer eigenen, nicht
    // eingebetteten Methode, damit der fehlende Member hier abgefangen wird.
    private static string SiteLogo(IPluginSite site)
    {
        // Only MissingMethodException is caught, so other failures still propagate; a null LogoUrl
        // also yields an empty string.
        try { return LogoOf(site); }
        catch (MissingMethodException) { return ""; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string LogoOf(IPluginSite site) => site.LogoUrl ?? "";

    /// <summary>
    /// An inline Content-Disposition makes the browser show the PDF rather than save it, under a
    /// name passed through B.Slug.
    /// </summary>
    internal static PluginResult Result(byte[] pdf, string name)
        => PluginResult.File(pdf, "application/pdf")
            .WithHeader("Content-Disposition", "inline; filename=\"" + B.Slug(name) + ".pdf\"")
            // Enthält Adresse, Buchungsnummer, Betrag – nicht zwischenspeichern,
            // nicht herunterladen: direkt in den Tab.
            .WithHeader("X-Content-Type-Options", "nosniff")
            .WithHeader("Cache-Control", "private, no-store");

    // Kopf- und Fußzeile: Zeilen aus dem Menü (eine je Zeile im Editor), ohne Schnörkel.
    private static List<string> Lines(string? s, int max)
        => (s ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(max).ToList();

    internal static byte[] Confirmation(BookingPrint.Letterhead lh, Booking b, Unit? unit,
        Property? house, PaymentPlan plan, string paymentInfo, string currency)
    {
        Tr t = lh.T;
        var doc = new PrintLayout(lh, t("booking.print.title", b.Number));
        doc.Kicker(t("booking.print.kicker", b.Number));
        doc.Title(unit?.Name ?? t("booking.print.accommodation"));
        // Multi-line addresses are flattened to one line with commas, and check-in or check-out
        // times are appended only when the house sets them.
        doc.Facts((t("booking.print.guest"), b.Name),
            (t("booking.print.accommodation"), unit?.Name + (house is null ? "" : ", " + house.Name)),
            (t("booking.print.address"), house?.Address.Replace("\n", ", ") ?? ""),
            (t("booking.print.arrival"), B.Weekday(t, b.Arrival) + " " + B.Date(t, b.Arrival) + (string.IsNullOrEmpty(house?.CheckIn) ? "" : ", " + t("booking.print.from", house!.CheckIn!))),
            (t("booking.print.departure"), B.Weekday(t, b.Departure) + " " + B.Date(t, b.Departure) + (string.IsNullOrEmpty(house?.CheckOut) ? "" : ", " + t("booking.print.until", house!.CheckOut!))),
            (t("booking.print.nights"), B.Num(b.Nights)),
            (t("booking.print.guests"), BookingMail.Persons(t, b.Adults, b.Children)),
            (t("booking.print.status"), BookingStatus.Label(t, b.Status)));
        doc.Heading(t("booking.print.price"));
        // The column widths add up to 1; each stored line contributes its text, its detail string
        // and its amount, and the total row comes last.
        doc.Table([t("booking.print.item"), t("booking.print.calc"), t("booking.print.amount")],
            [0.36, 0.44, 0.20], b.Lines.Select(l => new string[] { l.Text, l.Detail, B.Money(t, l.Amount, currency) })
                .Append(new string[] { t("booking.print.total"), "", B.Money(t, b.Total, currency) }).ToList());
        if (b.Status == "confirmed")
        {
            // Nach der Bestätigung gehört zur Buchung die Zahlung: Anzahlung, die Restzahlung und was davon schon eingegangen ist.
            doc.Heading(t("booking.print.payment"));
            var last = new List<string[]>();
            // Deposit and rest appear as two rows only when the deposit lies strictly between 0
            // and the total: with total 1000 and deposit 300 the rows are 300 and 700 due at
            // RestDue, while a deposit of 0 or at least 1000 gives one full-amount row of 1000 due
            // at DepositDue.
            if (plan.Deposit > 0 && plan.Deposit < b.Total)
                last.Add([t("booking.print.deposit"), t("booking.print.due", B.Date(t, plan.DepositDue)), B.Money(t, plan.Deposit, currency)]);
            last.Add([plan.Deposit > 0 && plan.Deposit < b.Total ? t("booking.print.rest") : t("booking.print.fullAmount"),
                t("booking.print.due", B.Date(t, plan.Deposit > 0 && plan.Deposit < b.Total ? plan.RestDue : plan.DepositDue)),
                B.Money(t, b.Total - (plan.Deposit < b.Total ? plan.Deposit : 0), currency)]);
            if (plan.Paid > 0)
                last.Add([t("booking.print.paid"), "", B.Money(t, plan.Paid, currency)]);
            // The open amount never goes below zero: a total of 1000 with 1200 paid shows 0.
            last.Add([t("booking.print.open"), "", B.Money(t, Math.Max(0, b.Total - plan.Paid), currency)]);
            // Uses the same widths as the price table, so the columns of both tables line up.
            doc.Table(["", "", t("booking.print.amount")], [0.36, 0.44, 0.20], last);
            // Payment instructions print only when not blank, followed by a reference line that
            // carries the booking number.
            if (paymentInfo.Trim().Length > 0) doc.Body(paymentInfo.Trim() + "\n" + t("booking.print.reference", b.Number));
        }
        return doc.ToBytes();
    }
}
