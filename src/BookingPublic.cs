/*
 * Registers the guest-facing booking routes and supplies the HTML helpers their handlers share.
 * Configure wires five paths under the booking prefix: the request route accepts only rate-limited
 * posts, the guest page and check-in set antiforgery, and the request and guest page handlers are
 * wrapped by BookingFederation.Pushing. Shell wraps any body in a scoped stylesheet and a no-index
 * page, Bill renders quote lines and a total as a table, and Persons and When format counts and
 * times through the translator. GuestPdfAsync serves the confirmation PDF only for confirmed or
 * cancelled bookings reached by a non-guide key.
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

    /// <summary>
    /// One static array is shared by every Shell page, so it must not be modified.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] NoIndex = [new("robots", "noindex, nofollow")];
}
