/*
 * Defines the booking e-mails: a template id for each mail, the German default subject and body
 * for each, the placeholders each may use, the values filled into them, and a send helper. Specs
 * holds the defaults under the id constants. Values builds one dictionary from a booking, its unit
 * and house, and the site settings. SendAsync hands a template id, one recipient and that
 * dictionary to ctx.Mail, then turns the outcome into a short status text. A caller builds the
 * values first, may add keys that Values does not fill, and then sends.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Die Mails, die die Buchungsstrecke verschickt. Die Vorlagen stehen im
/// Mail-Registry des Hosts und sind dort vom Inhaber anpassbar (Betreff, Text),
/// verschickt wird über IPluginContext.Mail.
/// </summary>
public static class BookingMail
{
    /// <summary>
    /// These strings are the keys that tie a spec in Specs to the template name passed to
    /// SendAsync, so changing one changes the key under which that template is looked up.
    /// </summary>
    public const string RequestGuest = "booking.request.guest";
    public const string RequestHost = "booking.request.host";
    public const string Offer = "booking.offer";
    public const string Confirmed = "booking.confirmed";
    public const string Declined = "booking.declined";
    public const string Expired = "booking.expired";
    public const string AcceptedHost = "booking.accepted.host";
    public const string Cancelled = "booking.cancelled";
    public const string Reminder = "booking.reminder";
    public const string Conflict = "booking.conflict.host";

    /// <summary>
    /// Pairs a token, written as {{token}} in subject and body, with its description.
    /// </summary>
    static MailPlaceholder Ph(string t, string d) => new(t, d);

    /// <summary>
    /// Every template except the conflict alert uses these placeholders; the conflict alert lists
    /// its own. The others take this array as is or Concat their extras into a new array, so Common
    /// itself is never changed.
    /// </summary>
    private static readonly MailPlaceholder[] Common =
    {
        Ph("name", "Name des Gastes"),
        Ph("nummer", "Buchungsnummer"),
        Ph("haus", "Name des Objekts"),
        Ph("einheit", "Name der Unterkunft"),
        Ph("anreise", "Anreise (TT.MM.JJJJ)"),
        Ph("abreise", "Abreise"),
        Ph("naechte", "Anzahl Nächte (nur die Zahl)"),
        Ph("naechte_text", "„1 Nacht“ oder „3 Nächte“"),
        Ph("personen", "z. B. „2 Erwachsene, 1 Kind“"),
        Ph("betrag", "Gesamtbetrag"),
        Ph("rechnung", "Die Posten der Rechnung, eine Zeile je Posten"),
        Ph("link", "Die persönliche Seite der Buchung (geheimer Link)"),
        Ph("website", "Name der Website"),
    };

    /// <summary>
    /// Der Standardtext, wenn der Inhaber noch nichts im Admin angepasst hat.
    /// </summary>
    public static readonly MailTemplateSpec[] Specs =
    {
        new(RequestGuest,
            "Buchungen: Anfrage erhalten (an den Gast)",
            "Geht an den Gast, sobald seine Anfrage eingegangen ist.",
            "Ihre Anfrage {{nummer}} – {{einheit}}",
            "Hallo {{name}},\n\n" +
            "vielen Dank für Ihre Anfrage! Wir haben den Zeitraum für Sie vorgemerkt und melden uns so schnell wie möglich.\n\n" +
            "{{einheit}}, {{haus}}\n{{anreise}} – {{abreise}} ({{naechte_text}}), {{personen}}\n\n{{rechnung}}\nGesamt: {{betrag}}\n\n" +
            "Der Stand Ihrer Anfrage:\n{{link}}\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common },

        new(RequestHost,
            "Buchungen: neue Anfrage (an den Gastgeber)",
            "Geht an die Adresse aus den Einstellungen, sobald eine Anfrage eingeht.",
            "Neue Anfrage {{nummer}}: {{einheit}}, {{anreise}} – {{abreise}}",
            "Neue Anfrage über die Website:\n\n" +
            "{{name}} <{{email}}> {{telefon}}\n" +
            "{{einheit}}, {{anreise}} – {{abreise}} ({{naechte_text}}), {{personen}}\n" +
            "Betrag laut Preisliste: {{betrag}}\n\n" +
            "Nachricht:\n{{nachricht}}\n\n" +
            "Die Nächte sind vorgemerkt bis {{frist}}. Annehmen, Angebot schicken oder ablehnen:\n{{admin_link}}\n")
        { Placeholders = Common.Concat(new[]
        {
            Ph("email", "E-Mail des Gastes"), Ph("telefon", "Telefon des Gastes"),
            Ph("nachricht", "Nachricht des Gastes"), Ph("frist", "Bis wann die Nächte vorgemerkt sind"),
            Ph("admin_link", "Die Buchung im Admin"),
        }).ToArray() },

        new(Offer,
            "Buchungen: Angebot (an den Gast)",
            "Geht an den Gast, wenn im Admin „Angebot schicken“ geklickt wird.",
            "Unser Angebot {{nummer}} – {{einheit}}",
            "Hallo {{name}},\n\n" +
            "gerne können Sie bei uns wohnen. Hier unser Angebot:\n\n" +
            "{{einheit}}, {{haus}}\n{{anreise}} – {{abreise}} ({{naechte_text}}), {{personen}}\n\n{{rechnung}}\nGesamt: {{betrag}}\n\n" +
            "Das Angebot gilt bis {{frist}}. Verbindlich buchen können Sie hier:\n{{link}}\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common.Concat(new[] { Ph("frist", "Bis wann das Angebot gilt") }).ToArray() },

        new(Confirmed,
            "Buchungen: Buchungsbestätigung (an den Gast)",
            "Geht an den Gast, wenn die Buchung bestätigt ist (Gast hat angenommen oder Gastgeber hat direkt bestätigt).",
            "Buchungsbestätigung {{nummer}} – {{einheit}}",
            "Hallo {{name}},\n\n" +
            "Ihre Buchung ist bestätigt – wir freuen uns auf Sie!\n\n" +
            "{{einheit}}, {{haus}}\n{{anreise}} – {{abreise}} ({{naechte_text}}), {{personen}}\n" +
            "Check-in ab {{checkin}}, Check-out bis {{checkout}}\n\n{{rechnung}}\nGesamt: {{betrag}}\n\n{{zahlung}}\n\n" +
            "Ihre Buchung jederzeit hier:\n{{link}}\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common.Concat(new[]
        {
            Ph("checkin", "Check-in ab"), Ph("checkout", "Check-out bis"),
            Ph("zahlung", "Zahlungshinweis aus den Einstellungen (Bankverbindung)"),
        }).ToArray() },

        new(Declined,
            "Buchungen: Absage (an den Gast)",
            "Geht an den Gast, wenn eine Anfrage abgelehnt wird.",
            "Ihre Anfrage {{nummer}} – {{einheit}}",
            "Hallo {{name}},\n\n" +
            "leider können wir Ihre Anfrage für {{anreise}} – {{abreise}} nicht annehmen.\n\n{{grund}}\n\n" +
            "Vielleicht passt ein anderer Zeitraum? Wir würden uns freuen.\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common.Concat(new[] { Ph("grund", "Der Text, den der Gastgeber beim Ablehnen geschrieben hat") }).ToArray() },

        new(Expired,
            "Buchungen: abgelaufen (an den Gast)",
            "Geht an den Gast, wenn eine Anfrage oder ein Angebot ohne Antwort abgelaufen ist.",
            "Ihre Anfrage {{nummer}} ist abgelaufen",
            "Hallo {{name}},\n\n" +
            "Ihre Anfrage für {{einheit}}, {{anreise}} – {{abreise}}, ist abgelaufen und der Zeitraum wieder frei. " +
            "Wenn Sie noch kommen möchten, fragen Sie gerne erneut an.\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common },

        new(Cancelled,
            "Buchungen: Stornierung (an den Gast)",
            "Geht an den Gast, wenn eine Buchung im Admin storniert wird.",
            "Stornierung {{nummer}} – {{einheit}}",
            "Hallo {{name}},\n\n" +
            "Ihre Buchung {{nummer}} ({{einheit}}, {{anreise}} – {{abreise}}) ist storniert.\n\n{{grund}}\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common.Concat(new[] { Ph("grund", "Der Text, den der Gastgeber beim Stornieren geschrieben hat") }).ToArray() },

        new(Reminder,
            "Buchungen: Zahlungserinnerung (an den Gast)",
            "Geht einmal je Fälligkeit an den Gast, wenn Anzahlung oder Rest zwei Tage danach noch nicht eingetragen ist (abschaltbar in den Einstellungen).",
            "Zahlungserinnerung zu Ihrer Buchung {{nummer}}",
            "Hallo {{name}},\n\n" +
            "wir freuen uns auf Ihren Aufenthalt vom {{anreise}} bis {{abreise}} in {{einheit}}. " +
            "Bei uns ist {{was}} noch nicht eingegangen – offen sind {{faellig}}.\n\n" +
            "{{zahlung}}\nVerwendungszweck: {{nummer}}\n\n" +
            "Falls Sie schon überwiesen haben: vielen Dank, dann hat sich diese Mail überschnitten.\n\n" +
            "Ihre Buchung: {{link}}\n\n" +
            "Viele Grüße\n{{website}}\n")
        { Placeholders = Common.Concat(new[]
        {
            Ph("was", "„die Anzahlung“ oder „der Restbetrag“ (Nominativ: „Bei uns ist … noch nicht eingegangen“)"),
            Ph("faellig", "Der offene, fällige Betrag"),
            Ph("zahlung", "Zahlungshinweis aus den Einstellungen"),
        }).ToArray() },

        new(Conflict,
            "Buchungen: Doppelbuchung (an den Gastgeber)",
            "Geht an die Adresse aus den Einstellungen, wenn der Kalender eines Portals (Airbnb, Booking.com …) eine Belegung meldet, die sich mit einer Buchung oder Sperre hier überschneidet – einmal je neuem Konflikt.",
            "Achtung, Doppelbuchung: {{einheit}} ({{kanal}})",
            "Der Kalender von {{kanal}} meldet für {{einheit}} eine Belegung, die sich mit einer Buchung oder Sperre auf der Website überschneidet:\n\n{{konflikte}}\n\n" +
            "Bitte bei {{kanal}} oder hier klären – solange bleibt der Konflikt im Admin rot markiert:\n{{admin_link}}\n")
        { Placeholders = new[]
        {
            Ph("einheit", "Die Unterkunft"),
            Ph("kanal", "Name des Kalenders, z. B. Airbnb"),
            Ph("konflikte", "Je Konflikt eine Zeile: Zeitraum und womit er sich überschneidet"),
            Ph("admin_link", "Die Seite Kanäle im Admin"),
            Ph("website", "Name der Website"),
        } },

        new(AcceptedHost,
            "Buchungen: Angebot angenommen (an den Gastgeber)",
            "Geht an die Adresse aus den Einstellungen, wenn ein Gast ein Angebot annimmt.",
            "Gebucht: {{nummer}} {{einheit}}, {{anreise}} – {{abreise}}",
            "{{name}} hat das Angebot angenommen – die Buchung ist bestätigt.\n\n" +
            "{{einheit}}, {{anreise}} – {{abreise}} ({{naechte_text}}), {{personen}}\nGesamt: {{betrag}}\n\n" +
            "{{admin_link}}\n")
        { Placeholders = Common.Concat(new[] { Ph("admin_link", "Die Buchung im Admin") }).ToArray() },
    };

    /// <summary>Werte, die der Mailer in die Vorlagen einsetzt.</summary>
    public static Dictionary<string, string> Values(IPluginContext ctx, Booking b, Unit unit, Property house, string? key)
    {
        // Currency and origin are read once and reused for every amount and link in the
        // dictionary.
        var cur = BookingPlugin.Currency(ctx);
        var origin = (ctx.Site.Origin ?? "").TrimEnd('/');
        // Every key here is filled for every template, whether that template uses it or not;
        // grund, was, faellig, kanal and konflikte are not among them. Missing house or unit data
        // becomes an empty string and an empty message becomes a dash. Link is empty when key is
        // null. Frist takes OfferUntil while the status is "offer" and HoldUntil otherwise, and is
        // empty when that is null. Rechnung writes each line as "text: amount" on its own line.
        return new Dictionary<string, string>
        {
            ["name"] = b.Name,
            ["email"] = b.Email,
            ["telefon"] = b.Phone,
            ["nummer"] = b.Number,
            ["haus"] = house?.Name ?? "",
            ["einheit"] = unit?.Name ?? "",
            ["anreise"] = B.Date(b.Arrival),
            ["abreise"] = B.Date(b.Departure),
            ["naechte"] = B.Num(b.Nights),
            ["naechte_text"] = B.Num(b.Nights) + (b.Nights == 1 ? " Nacht" : " Nächte"),
            ["personen"] = Persons(b.Adults, b.Children),
            ["betrag"] = B.Money(b.Total, cur),
            ["rechnung"] = string.Join("\n", b.Lines.Select(l => l.Text + ": " + B.Money(l.Amount, cur))),
            ["link"] = key == null ? "" : origin + "/buchung/gast/" + key,
            ["website"] = ctx.Site.Name,
            ["nachricht"] = b.Message.Length > 0 ? b.Message : "–",
            ["frist"] = Local(b.Status == "offer" ? b.OfferUntil : b.HoldUntil),
            ["admin_link"] = origin + "/admin/p/booking/bookings/" + b.Id,
            ["checkin"] = house?.CheckIn ?? "",
            ["checkout"] = house?.CheckOut ?? "",
            ["zahlung"] = ctx.Settings.Get("paymentInfo") ?? "",
        };
    }

    /// <summary>
    /// Builds the German guest count: (2, 1) gives "2 Erwachsene, 1 Kind", and (1, 0) gives "1
    /// Erwachsener". The children part is left out whenever children is zero or less.
    /// </summary>
    public static string Persons(int adults, int children)
        => adults + (adults == 1 ? " Erwachsener" : " Erwachsene")
         + (children > 0 ? ", " + children + (children == 1 ? " Kind" : " Kinder") : "");

    /// <summary>
    /// Same shape, but every word comes from t with a key, and the count is passed only to the
    /// plural keys. Adults use booking.mail keys while children use booking.price keys.
    /// </summary>
    public static string Persons(Tr t, int adults, int children)
        => (adults == 1 ? t("booking.mail.adult") : t("booking.mail.adults", adults))
         + (children > 0 ? ", " + (children == 1 ? t("booking.price.child") : t("booking.price.children", children)) : "");

    /// <summary>
    /// Empty for null; otherwise the Bare text followed by " Uhr".
    /// </summary>
    public static string Local(DateTime? utc)
        => utc is { } d ? Bare(d) + " Uhr" : "";

    /// <summary>
    /// Same as the overload above, except the Bare text goes into t under booking.mail.time instead
    /// of getting a fixed suffix.
    /// </summary>
    public static string Local(Tr t, DateTime? utc)
        => utc is { } d ? t("booking.mail.time", Bare(d)) : "";

    /// <summary>
    /// Formats the result of B.Local with a fixed day-month-year pattern and invariant culture, so
    /// the text does not depend on the server's culture.
    /// </summary>
    static string Bare(DateTime utc)
        => B.Local(utc).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ein leerer oder keiner Adresse ähnlicher Empfänger überspringt still; sonst geht
    /// die Mail über den Registry einmal raus. Zurück kommt ein kurzer Stand als Text.
    /// </summary>
    public static async Task<string> SendAsync(IPluginContext ctx, string template, string to,
        Dictionary<string, string> values, CancellationToken ct)
    {
        // Anything without an '@' counts as no address and nothing is sent; beyond that the
        // address is not checked here.
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@')) return "keine Adresse";
        try
        {
            // The trimmed address goes to the mailer as a one-element array.
            var res = await ctx.Mail.SendAsync(template, new[] { to.Trim() }, values, null, null, ct);
            // A failed result without an error text is reported as mail not being set up.
            return res.Ok ? "verschickt an " + to : "nicht verschickt (" + (res.Error ?? "Mail nicht eingerichtet") + ")";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception becomes a status text, so a mail that fails does not abort the
            // caller; the filter excludes cancellation, which still propagates.
            return "nicht verschickt (" + ex.Message + ")";
        }
    }
}
