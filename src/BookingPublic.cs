/*
 * Registers the guest-facing booking routes and supplies the HTML helpers their handlers share.
 * Configure wires five paths under the booking prefix: the request route accepts only rate-limited
 * posts, the guest page and check-in set antiforgery, and the request and guest page handlers are
 * wrapped by BookingFederation.Pushing. Shell wraps any body in a scoped stylesheet and a no-index
 * page, Bill renders quote lines and a total as a table, and Persons and When format counts and
 * times through the translator. GuestPdfAsync serves the confirmation PDF only for confirmed or
 * cancelled bookings reached by a non-guide key. RequestAsync checks the request form and holds the
 * nights, GuestAsync shows a booking by its key and takes the acceptance of an offer, and
 * CheckinAsync takes the registration data of every traveller.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Booking;

public static partial class BookingPublic
{
    /// <summary>
    /// Public so other code can target the same path Configure registers; changing it moves the
    /// route for every caller.
    /// </summary>
    public const string RequestPath = "/buchung/anfrage";

    public static void Configure(IPluginBuilder b)
    {
        // Only POST is accepted here, at most six posts per minute.
        b.Route(RequestPath, BookingFederation.Pushing(RequestAsync), new PublicRouteOptions { Methods = PluginMethod.Post, PostsPerMinute = 6 });
        // {key} is bound from the path; handlers read it with ctx.Request.R("key").
        b.Route("/buchung/gast/{key}", BookingFederation.Pushing(GuestAsync), new PublicRouteOptions { Antiforgery = true });
        b.Route("/buchung/gast/{key}/pdf", GuestPdfAsync, new PublicRouteOptions { Methods = PluginMethod.Get });
        b.Route("/buchung/gast/{key}/checkin", CheckinAsync, new PublicRouteOptions { Antiforgery = true });
        // The guest guide is handled by BookingGuide and only answers GET.
        b.Route("/buchung/gast/{key}/mappe", BookingGuide.OpenAsync, new PublicRouteOptions { Methods = PluginMethod.Get });
    }

    /// <summary>
    /// Every body gets the stylesheet prepended, so pages look alike without a site theme; each
    /// custom property falls back from a site variable such as --accent to a fixed colour. The page
    /// carries the NoIndex robots entry. Body is inserted as raw HTML, so callers must escape their
    /// own content first.
    /// </summary>
    internal static PluginResult Shell(string title, string body)
    {
        // .bk-hp moves an element off-screen instead of using display:none, and .bk-price:empty
        // hides the price box until it has content. Under 640px the stay row becomes two columns
        // with the dates spanning both, and the paged calendar drops to one column.
        const string css = "<style>.bk{--bk-accent:var(--accent,#2563eb);--bk-line:var(--line,#e5e7eb);--bk-muted:var(--muted,#6b7280);--bk-bg:var(--bg,#fff);--bk-ok:var(--ok,#16a34a);--bk-err:var(--err,#dc2626);--bk-err-text:var(--err-text,#b91c1c);--bk-off:#9ca3af}\r\n.bk-narrow{max-width:760px}\r\n.bk h1{margin:.2em 0 .4em}.bk-kicker{color:var(--bk-muted);font-size:.9em;margin:0}\r\n.bk-card{border:1px solid var(--bk-line);border-radius:12px;padding:18px 20px;margin:16px 0;background:var(--bk-bg)}\r\n.bk-card h2{margin:0 0 10px;font-size:1.2em}\r\n.bk-facts{display:grid;grid-template-columns:max-content 1fr;gap:4px 16px;margin:0 0 14px}.bk-facts dt{color:var(--bk-muted)}.bk-facts dd{margin:0}\r\n.bk-bill{width:100%;border-collapse:collapse}.bk-bill td{padding:6px 0;border-top:1px solid var(--bk-line);vertical-align:top}.bk-bill td:last-child{text-align:right;white-space:nowrap;padding-left:12px}\r\n.bk-bill small{display:block;color:var(--bk-muted);font-size:.85em}.bk-bill tfoot td{font-weight:700;border-top:2px solid currentColor}\r\n.bk-status{padding:12px 16px;border-radius:10px;background:color-mix(in srgb,var(--bk-accent) 10%,transparent)}\r\n.bk-status-declined,.bk-status-expired,.bk-status-cancelled{background:color-mix(in srgb,var(--bk-off) 18%,transparent)}\r\n.bk-status-confirmed{background:color-mix(in srgb,var(--bk-ok) 14%,transparent)}\r\n.bk-alert{padding:12px 16px;border-radius:10px;background:color-mix(in srgb,var(--bk-err) 12%,transparent)}\r\n.bk-btn{cursor:pointer;text-align:center}button.bk-btn{font-family:inherit}\r\n.bk-btn:not(.btn){display:inline-block;border:0;border-radius:999px;padding:12px 22px;background:var(--bk-accent);color:#fff;font:inherit;font-weight:600;text-decoration:none}\r\n.bk-btn-ghost:not(.btn){background:transparent;color:var(--bk-accent);border:1px solid var(--bk-accent)}\r\n.bk-btn[disabled]{opacity:.5;cursor:not-allowed}\r\n.bk-muted{color:var(--bk-muted);font-size:.9em}.bk-pre{white-space:pre-line}\r\n.bk-accept{margin:18px 0}\r\n.bk-form{display:grid;gap:18px;max-width:880px;margin:0 auto}.bk-form .form-field{margin:0}\r\n.bk-row{display:grid;grid-template-columns:repeat(auto-fit,minmax(180px,1fr));gap:16px}\r\n.bk-row-stay{grid-template-columns:minmax(0,2fr) minmax(0,1fr) minmax(0,1fr)}\r\n@media(max-width:640px){.bk-row-stay{grid-template-columns:1fr 1fr}.bk-row-stay .bk-dates{grid-column:1/-1}.bk-form button.bk-btn{width:100%}}\r\n.bk-form .bk-check{display:flex;gap:10px;align-items:flex-start;font-size:.95em}.bk-form .bk-check input{width:auto;margin-top:4px;accent-color:var(--bk-accent)}\r\n\r\n.bk-hp{position:absolute!important;left:-9999px!important;width:1px;height:1px;overflow:hidden}\r\n.bk-price{border:1px solid var(--bk-line);border-radius:12px;padding:14px 16px}.bk-price:empty{display:none}\r\n.bk-price .bk-total{font-size:1.3em;font-weight:700}.bk-price .bk-no{color:var(--bk-err-text)}\r\n.bk-cal{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:20px}\r\n.bk-cal-wrap{position:relative;max-width:760px;margin:0 auto}.bk-cal.bk-cal-paged{grid-template-columns:1fr 1fr;gap:28px}.bk-month[hidden]{display:none}\r\n@media(max-width:640px){.bk-cal.bk-cal-paged{grid-template-columns:1fr}}\r\n.bk-cal-nav{position:absolute;inset:-4px 0 auto 0;display:flex;justify-content:space-between;pointer-events:none}\r\n.bk-cal-nav button{pointer-events:auto;width:34px;height:34px;border-radius:50%;border:1px solid var(--bk-line);background:var(--bk-bg);color:inherit;font-size:20px;line-height:1;cursor:pointer}\r\n.bk-cal-nav button:disabled{opacity:.3;cursor:default}\r\n.bk-month h3{margin:0 0 8px;font-size:1em;text-align:center}\r\n.bk-month table{width:100%;border-collapse:separate;border-spacing:3px;table-layout:fixed}\r\n.bk-month th{font-size:.75em;color:var(--bk-muted);font-weight:500}\r\n.bk-month td{text-align:center;padding:6px 0;border-radius:6px;font-size:.9em;background:color-mix(in srgb,var(--bk-ok) 12%,transparent)}\r\n.bk-month td.bk-taken{background:color-mix(in srgb,var(--bk-err) 16%,transparent);color:color-mix(in srgb,currentColor 55%,transparent);text-decoration:line-through}\r\n.bk-month td.bk-past{background:transparent;color:var(--bk-muted);opacity:.5}\r\n.bk-month td.bk-empty{background:transparent}\r\n.bk-month td.bk-free{cursor:pointer}.bk-month td.bk-sel{background:var(--bk-accent);color:#fff}\r\n.bk-legend{display:flex;gap:16px;flex-wrap:wrap;justify-content:center;font-size:.85em;color:var(--bk-muted);margin-top:14px}\r\n.bk-legend i{display:inline-block;width:12px;height:12px;border-radius:3px;margin-right:6px;vertical-align:-1px}\r\n.bk-legend i.bk-lg-free{background:color-mix(in srgb,var(--bk-ok) 25%,transparent)}.bk-legend i.bk-lg-taken{background:color-mix(in srgb,var(--bk-err) 30%,transparent)}\r\n.bk-units{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,230px),1fr));gap:22px}\r\n.bk-unit{border:1px solid var(--bk-line);border-radius:14px;overflow:hidden;display:flex;flex-direction:column;background:var(--bk-bg)}\r\n.bk-unit img{width:100%;aspect-ratio:4/3;object-fit:cover;display:block}\r\n.bk-unit-body{padding:16px 18px 18px;display:flex;flex-direction:column;gap:8px;flex:1}.bk-unit h3{margin:0;font-size:1.15em}.bk-unit-body p{margin:0}\r\n.bk-unit .bk-from{font-weight:700;margin-top:auto;padding-top:6px}.bk-unit .bk-btn{align-self:flex-start;flex:0 0 auto;margin-top:auto}.bk-unit .bk-from+.bk-btn{margin-top:4px}</style>";
        return PluginResult.Page(css + "<section class=\"section bk\"><div class=\"container bk-narrow\">" + body + "</div></section>", title, null, NoIndex);
    }

    [GeneratedRegex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")]
    private static partial Regex MailRe();

    /// <summary>
    /// Returns a local path from the referer only when it is an absolute URL beginning with the
    /// site origin plus a slash, compared case-insensitively; otherwise "/". With origin O, a
    /// referer O/haus?x=1 yields /haus?x=1, while O.other/x or a null referer yields "/".
    /// </summary>
    private static string SafeBack(string referer, IPluginContext ctx)
    {
        // Trimming and re-adding the slash makes the prefix the same whether Origin ends in one or
        // not. A null origin becomes empty, which the Length check turns into the "/" fallback.
        var origin = (ctx.Site.Origin ?? "").TrimEnd('/');
        if (Uri.TryCreate(referer, UriKind.Absolute, out var uri) && origin.Length > 0 && referer.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase))
            return uri.PathAndQuery;
        return "/";
    }

    /// <summary>
    /// The PDF exists only for confirmed or cancelled bookings. Unknown keys, other statuses and
    /// keys that BookingFlow reports as guide keys all get 404, so a guide link cannot be turned
    /// into a PDF link.
    /// </summary>
    private static async Task<PluginResult> GuestPdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        var b = await BookingFlow.ByKeyAsync(ctx.Data, ctx.Request.R("key"), ct);
        if (b is null || b.Status is not ("confirmed" or "cancelled") || await BookingFlow.IsGuideKeyAsync(ctx.Data, ctx.Request.R("key"), ct))
            return PluginResult.NotFound();
        // The header keeps the PDF out of search indexes, matching the noindex meta that Shell
        // puts on HTML pages.
        return (await BookingAdminBookings.ConfirmationPdfAsync(ctx, b, ct)).WithHeader("X-Robots-Tag", "noindex");
    }

    /// <summary>
    /// Writes one row per quote line, then a footer with total. The total is shown as given, not
    /// summed from lines, so the caller must keep the two consistent. An empty list leaves only the
    /// total row. Without a Tr, German strings are used.
    /// </summary>
    internal static string Bill(IReadOnlyList<QuoteLine> lines, long total, string cur, Tr? tr = null)
    {
        Tr t = tr ?? BookingStrings.German;
        var sb = new StringBuilder("<table class=\"bk-bill\"><tbody>");
        foreach (var line in lines)
        {
            // An empty Detail adds no small element, so the row stays single-line.
            sb.Append("<tr><td>").Append(B.H(line.Text))
              .Append(line.Detail.Length > 0 ? "<small>" + B.H(line.Detail) + "</small>" : "")
              .Append("</td><td>")
              .Append(B.H(B.Money(t, line.Amount, cur)))
              .Append("</td></tr>");
        }
        sb.Append("</tbody><tfoot><tr><td>")
          .Append(t("booking.public.total"))
          .Append("</td><td>")
          .Append(B.H(B.Money(t, total, cur)))
          .Append("</td></tr></tfoot></table>");
        return sb.ToString();
    }

    /// <summary>
    /// Picks the singular or counted plural key. For example, (1,0) gives only the adult text,
    /// while (2,1) gives the adults text with 2, a comma, then the child text. Children of zero or
    /// below are left out, but zero adults still uses the plural key with 0.
    /// </summary>
    internal static string Persons(Tr t, int adults, int children)
    {
        var grown = adults == 1 ? t("booking.public.adult") : t("booking.public.adults", adults);
        if (children <= 0) return grown;
        return grown + ", " + (children == 1 ? t("booking.public.child") : t("booking.public.children", children));
    }

    /// <summary>
    /// BookingMail.Local gives local time text. If it ends in " Uhr", those four characters are cut
    /// off and the rest goes to the translated time key, so "14:30 Uhr" is passed on as "14:30".
    /// Any other text is returned unchanged.
    /// </summary>
    private static string When(IPluginContext ctx, DateTime? utc)
    {
        var local = BookingMail.Local(utc);
        if (!local.EndsWith(" Uhr", StringComparison.Ordinal)) return local;
        return ctx.T("booking.public.time", local[..^4]);
    }

    /// <summary>The stay a form or query names: the range ("zeitraum" as from..to, else anreise and
    /// abreise), the party and the chosen optional fees ("extras", a comma list of fee ids).</summary>
    internal static (DateOnly? From, DateOnly? To, int Adults, int Children, long[] Extras) StayOf(
        Func<string, string> value)
    {
        var range = value("zeitraum").Split("..");
        // A count that does not parse takes its default; one that does is kept within 0..50.
        int Count(string k, int def) => int.TryParse(value(k), out var n) ? Math.Clamp(n, 0, 50) : def;
        return (B.Day(range.Length == 2 ? range[0] : value("anreise")),
            B.Day(range.Length == 2 ? range[1] : value("abreise")),
            Count("erwachsene", 1), Count("kinder", 0),
            [.. value("extras").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.TryParse(x, out var id) ? id : 0).Where(id => id > 0)]);
    }

    /// <summary>Die Anfrage aus dem Formular: geprüft, mit vorgemerkten Nächten und je einer Mail an
    /// Gast und Gastgeber.</summary>
    private static async Task<PluginResult> RequestAsync(IPluginContext ctx, CancellationToken ct)
    {
        var f = ctx.Request;
        Tr t = ctx.T;
        var store = new BookingStore(ctx.Data);
        var unit = await store.UnitBySlugAsync(B.Slug(f.F("einheit")), ct);
        var (from, to, adults, children, extras) = StayOf(f.F);
        var (name, email, cur) = (B.Clip(f.F("name"), 120), f.F("email").Trim(), BookingPlugin.Currency(ctx));
        // The first thing missing or wrong in the form is the problem the guest is shown.
        var problem = unit is not { Active: true } ? t("booking.public.chooseUnit")
            : from is null || to is null ? t("booking.public.datesNeeded")
            : from < B.Today ? t("booking.public.pastArrival")
            : name.Length == 0 ? t("booking.public.nameNeeded")
            : !MailRe().IsMatch(email) ? t("booking.public.emailNeeded")
            : !B.Checked(f.F("consent")) ? t("booking.public.consentNeeded") : null;
        if (problem is null)
            try
            {
                // The flow checks the stay against the rules and holds the nights for the hold
                // time; a refusal comes back as a BookingException with its text.
                var (b, key) = await BookingFlow.RequestAsync(ctx.Data,
                    new(unit!, new Stay(from!.Value, to!.Value, adults, children, extras), name, email,
                        f.F("telefon"), f.F("nachricht"), t("booking.fmt.lang")),
                    BookingPlugin.HoldHours(ctx), cur, ct, tr: t);
                // Guest and host get their mails from the same values; the guest's outcome is noted.
                var values = BookingMail.Values(ctx, b, unit, await store.PropertyAsync(unit!.PropertyId, ct), key);
                var sent = await BookingMail.SendAsync(ctx, BookingMail.RequestGuest, b.Email, values, ct);
                await BookingMail.SendAsync(ctx, BookingMail.RequestHost, BookingPlugin.NotifyAddress(ctx), values, ct);
                await BookingFlow.NoteAsync(ctx.Data, b.Id, "Mail an den Gast: " + sent, ct);
                // The thank-you page: number, how long the nights are held, the bill and the link
                // to the guest's own page.
                return Shell(t("booking.public.thanksTitle"),
                    $"<p class=\"bk-kicker\">{B.H(t("booking.public.number", b.Number))}</p><h1>"
                    + $"{t("booking.public.thanks")}</h1>"
                    + $"<p class=\"bk-status\">"
                    + $"{B.H(t("booking.public.leadNew", When(ctx, b.HoldUntil)))}</p>"
                    + Bill(b.Lines, b.Total, cur, t)
                    + $"<p><a class=\"bk-btn\" href=\"{BookingFlow.GuestPath}{key}\">{t("booking.public.yourRequest")}</a></p>");
            }
            catch (BookingException e) { problem = e.Text(ctx); }
        // Not sent: the problem and a way back to the page the form was on.
        return Shell(t("booking.public.notSent"),
            $"<h1>{t("booking.public.notSent")}</h1><p class=\"bk-alert\">{B.H(problem)}</p>"
            + $"<p><a class=\"bk-btn bk-btn-ghost\" href=\"{B.H(SafeBack(f.Header("Referer"), ctx))}\">"
            + $"{t("booking.public.backToForm")}</a></p>");
    }

    /// <summary>Die Seite des Gastes zu seinem Schlüssel: Stand, Rechnung, Zahlung, Check-in und
    /// Gästemappe; ein POST nimmt das Angebot an (es gilt die Version, die der Gast gesehen hat).</summary>
    private static async Task<PluginResult> GuestAsync(IPluginContext ctx, CancellationToken ct)
    {
        var key = ctx.Request.R("key");
        var b = await BookingFlow.ByKeyAsync(ctx.Data, key, ct);
        // A guide key opens the check-in and the guide only, never this page.
        if (b is null || await BookingFlow.IsGuideKeyAsync(ctx.Data, key, ct)) return PluginResult.NotFound();
        Tr t = ctx.T;
        var store = new BookingStore(ctx.Data);
        var unit = await store.UnitAsync(b.UnitId, ct);
        var house = unit is null ? null : await store.PropertyAsync(unit.PropertyId, ct);
        var cur = BookingPlugin.Currency(ctx);
        var open = b.Status == BookingStatus.Offer && b.OfferUntil > DateTime.UtcNow;
        string? problem = null;
        if (ctx.Request.IsPost && ctx.Request.Action == "accept" && open)
            try
            {
                // Accepted is the offer the guest saw, and only while it is valid; a changed or
                // expired offer fails with its text.
                var version = ctx.Request.F("version");
                b = await BookingFlow.MoveAsync(ctx.Data, b.Id, BookingStatus.Confirmed, "Angebot angenommen (Gast)",
                    ct: ct, still: x => BookingFlow.OfferVersion(x) == version && x.OfferUntil > DateTime.UtcNow);
                var values = BookingMail.Values(ctx, b, unit, house, key);
                await BookingMail.SendAsync(ctx, BookingMail.Confirmed, b.Email, values, ct);
                await BookingMail.SendAsync(ctx, BookingMail.AcceptedHost, BookingPlugin.NotifyAddress(ctx), values, ct);
                return PluginResult.Redirect(BookingFlow.GuestPath + key);
            }
            catch (BookingException e) { problem = e.Text(ctx); }
        // Heading and lead follow the status; an offer past its time says it has expired.
        var sb = new StringBuilder($"<p class=\"bk-kicker\">{B.H(t("booking.public.number", b.Number))}</p><h1>")
            .Append(t(b.Status switch
            {
                "offer" => "booking.public.ourOffer",
                "confirmed" or "cancelled" => "booking.public.yourBooking",
                _ => "booking.public.yourRequest",
            })).Append("</h1>")
            .Append(problem is null ? "" : $"<p class=\"bk-alert\">{B.H(problem)}</p>")
            .Append($"<p class=\"bk-status bk-status-{b.Status}\">").Append(B.H(b.Status switch
            {
                "request" => t("booking.public.leadRequest", When(ctx, b.HoldUntil)),
                "offer" => open ? t("booking.public.leadOffer", When(ctx, b.OfferUntil))
                    : t("booking.public.offerExpired"),
                _ => t("booking.public.lead" + char.ToUpperInvariant(b.Status[0]) + b.Status[1..]),
            }))
            // The stay: unit and house, arrival and departure with the house's times, nights,
            // guests, and the bill.
            .Append("</p><div class=\"bk-card\"><h2>")
            .Append(B.H(unit?.Name + (house is null ? "" : ", " + house.Name)))
            .Append("</h2><dl class=\"bk-facts\">")
            .Append($"<dt>{t("booking.public.arrival")}</dt><dd>{B.Date(t, b.Arrival)}"
                + $"{(house?.CheckIn is { Length: > 0 } ci
                    ? B.H(t("booking.public.fromTime", ci)) : "")}</dd>")
            .Append($"<dt>{t("booking.public.departure")}</dt><dd>{B.Date(t, b.Departure)}"
                + $"{(house?.CheckOut is { Length: > 0 } co
                    ? B.H(t("booking.public.untilTime", co)) : "")}</dd>")
            .Append($"<dt>{t("booking.public.nights")}</dt><dd>{b.Nights}</dd><dt>"
                + $"{t("booking.public.guests")}</dt><dd>"
                + $"{B.H(Persons(t, b.Adults, b.Children))}</dd></dl>")
            .Append(Bill(b.Lines, b.Total, cur, t)).Append("</div>");
        // A valid offer can be accepted here; the form carries the offer's version.
        if (open)
            sb.Append($"<form method=\"post\" class=\"bk-accept\">{ctx.Request.Antiforgery}"
                  + $"<input type=\"hidden\" name=\"action\" value=\"accept\">")
              .Append($"<input type=\"hidden\" name=\"version\" value=\""
                  + $"{BookingFlow.OfferVersion(b)}\"><p class=\"bk-muted\">"
                  + $"{t("booking.public.acceptNote")}</p>")
              .Append($"<button class=\"btn bk-btn\" type=\"submit\">"
                  + $"{t("booking.public.acceptButton")}</button></form>");
        if (b.Status == BookingStatus.Confirmed)
        {
            // Payment: deposit and rest (or the whole amount) with their due days, what is paid
            // and open, the site's payment details with the booking number as reference, the PDF.
            var plan = await BookingPayments.PlanAsync(ctx, b, ct);
            var split = plan.Deposit > 0 && plan.Deposit < plan.Total;
            sb.Append($"<div class=\"bk-card\"><h2>"
                  + $"{t("booking.public.payment")}</h2><dl class=\"bk-facts\">")
              .Append(split ? $"<dt>{t("booking.public.deposit")}</dt><dd>"
                  + $"{B.H(t("booking.public.dueBy", B.Money(t, plan.Deposit, cur),
                      B.Date(t, plan.DepositDue)))}</dd>" : "")
              .Append($"<dt>{t(split ? "booking.public.rest" : "booking.public.totalAmount")}</dt><dd>"
                  + $"{B.H(t("booking.public.dueBy", B.Money(t, split ? plan.Rest : plan.Total, cur),
                      B.Date(t, split ? plan.RestDue : plan.DepositDue)))}</dd>")
              .Append($"<dt>{t("booking.public.paid")}</dt><dd>"
                  + $"{B.H(B.Money(t, plan.Paid, cur))}</dd><dt>"
                  + $"{t("booking.public.open")}</dt><dd>{B.H(B.Money(t, plan.Open, cur))}</dd></dl>")
              .Append(ctx.Settings.Get(BookingPlugin.PaymentInfoKey) is { Length: > 0 } info
                  ? $"<p class=\"bk-pre\">{B.H(info)}</p><p>"
                    + $"{B.H(t("booking.public.reference", b.Number))}</p>" : "")
              .Append($"<p><a class=\"bk-btn bk-btn-ghost\" href=\"{BookingFlow.GuestPath}{key}/pdf\">"
                  + $"{t("booking.public.pdf")}</a></p></div>");
            // Check-in: done (with the arrival time given) or still to do, and the way to it.
            var row = await ctx.Data.Table("bookings").GetAsync(b.Id, ct);
            var done = row?.Timestamp("checkin_at") is not null;
            sb.Append($"<div class=\"bk-card\"><h2>{t("booking.public.checkinTitle")}</h2><p>")
              .Append(done
                  ? t("booking.public.checkinDone") + B.H(row!.Text("arrival_time") is { Length: > 0 } at
                      ? " " + t("booking.public.arrivalAt", BookingCheckin.ArrivalText(t, at)) : "")
                  : t("booking.public.checkinPrompt"))
              .Append($"</p><p><a class=\"bk-btn\" href=\"{BookingFlow.GuestPath}{key}/checkin\">"
                  + $"{t(done ? "booking.public.checkinChange" : "booking.public.checkinNow")}</a></p></div>")
              .Append($"<div class=\"bk-card\"><h2>{t("booking.public.yourArrival")}</h2>");
            // Arrival: directions and house rules always, access and wifi only from the day
            // before arrival on.
            foreach (var (label, text) in new[]
                     { ("booking.public.directions", house?.Directions), ("booking.public.houseRules", house?.HouseRules) })
                if (text is { Length: > 0 })
                    sb.Append($"<h3>{t(label)}</h3><p class=\"bk-pre\">{B.H(text)}</p>");
            if (b.Arrival.AddDays(-1) > B.Today)
                sb.Append($"<p class=\"bk-muted\">{t("booking.public.accessLater")}</p>");
            else
                foreach (var (label, text) in new[] { ("booking.public.access", unit?.AccessInfo), ("booking.public.wifi", unit?.Wifi) })
                    if (text is { Length: > 0 })
                        sb.Append($"<h3>{t(label)}</h3><p class=\"bk-pre\">{B.H(text)}</p>");
            sb.Append("</div>");
            // The guide card shows only when a guide module says the booking has a guide.
            if (await BookingGuide.LinkAsync(ctx, b, unit, false, ct) is not null)
                sb.Append($"<div class=\"bk-card\"><h2>{t("booking.public.guide")}</h2><p>"
                      + $"{t("booking.public.guideText")}</p>")
                  .Append($"<p><a class=\"bk-btn\" href=\"{BookingFlow.GuestPath}{key}/mappe\">"
                      + $"{t("booking.public.guideOpen")}</a></p></div>");
        }
        sb.Append($"<p class=\"bk-muted\">{t("booking.public.linkOnly")}</p>");
        return Shell(t("booking.public.number", b.Number), sb.ToString());
    }

    /// <summary>Der Online-Check-in: je Person die Meldefelder des Profils. Mit dem Schlüssel der
    /// Gästemappe lässt sich ein erledigter Check-in nicht mehr ändern und nichts an der Gästekarte
    /// merken.</summary>
    private static async Task<PluginResult> CheckinAsync(IPluginContext ctx, CancellationToken ct)
    {
        var key = ctx.Request.R("key");
        var b = await BookingFlow.ByKeyAsync(ctx.Data, key, ct);
        // Only a confirmed stay that is not over has a check-in.
        if (b is null || b.Status != BookingStatus.Confirmed || b.Departure < B.Today)
            return PluginResult.NotFound();
        Tr t = ctx.T;
        var guide = await BookingFlow.IsGuideKeyAsync(ctx.Data, key, ct);
        var unit = await new BookingStore(ctx.Data).UnitAsync(b.UnitId, ct);
        // The house's country chooses the profile, i.e. which fields are asked for.
        var profile = BookingCheckin.ProfileFor(ctx,
            unit is null ? null : await new BookingStore(ctx.Data).PropertyAsync(unit.PropertyId, ct));
        var row = (await ctx.Data.Table("bookings").GetAsync(b.Id, ct))!;
        var done = row.Timestamp("checkin_at") is not null;
        // The way back to the booking page is offered to the booking's own key only.
        var back = guide ? ""
            : $"<p><a class=\"bk-btn bk-btn-ghost\" href=\"{BookingFlow.GuestPath}{key}\">"
                + $"{t("booking.public.backToBooking")}</a></p>";
        string Page(string body) => $"<p class=\"bk-kicker\">{B.H(t("booking.public.number", b.Number))}</p><h1>"
            + $"{t("booking.public.checkinTitle")}</h1>{body}{back}";
        if (guide && done)
            return Shell(t("booking.public.checkinTitle"),
                Page($"<p class=\"bk-status bk-status-confirmed\">{t("booking.public.checkinDoneGuide")}</p>"));
        List<Traveller> prefill;
        string? problem = null;
        if (ctx.Request.IsPost)
        {
            // One entry per guest, at least one; a missing field sends the form back with what
            // was typed.
            (prefill, problem) = BookingCheckin.Read(ctx.Request, profile, Math.Max(1, b.Adults + b.Children), t);
            if (problem is null)
            {
                await BookingCheckin.SaveAsync(ctx.Data, b, prefill,
                    ctx.Request.F("arrival_time"), ctx.Request.F("travel"),
                    !guide && B.Checked(ctx.Request.F("remember")), ct, touchCard: !guide);
                return Shell(t("booking.public.checkinTitle"),
                    Page($"<p class=\"bk-status bk-status-confirmed\">{t("booking.public.checkinThanks")}</p>"));
            }
        }
        // A check-in already done is shown to be changed; else what the guest card remembers.
        else prefill = done ? await BookingCheckin.TravellersAsync(ctx.Data, b.Id, ct)
            : await BookingCheckin.RememberedAsync(ctx.Data, b.GuestId, ct);
        return Shell(t("booking.public.checkinTitle"), Page($"<p>{t("booking.public.checkinIntro")}</p>"
            + BookingCheckin.Form(profile, Math.Max(1, b.Adults + b.Children), prefill,
                row.Text("arrival_time"), row.Text("travel"), ctx.Request.Antiforgery, problem, t,
                BookingFederation.Role(ctx) != "solo", !guide)));
    }

    /// <summary>
    /// One static array is shared by every Shell page, so it must not be modified.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] NoIndex = [new("robots", "noindex, nofollow")];
}
