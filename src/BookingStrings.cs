/*
 * Holds every interface text as one (key, German, English) row and joins six arrays of rows into
 * All. Register builds one dictionary per language from All for the plugin builder. German looks
 * up the German column in a lazily built dictionary, which it shares with Has, and fills
 * placeholders with invariant culture. Pack, Item and List write a key and its arguments into one
 * flat string using control-character separators, so a message can travel as plain text and be
 * rendered later. Shown reverses this: it splits the string, renders list entries through Arg, and
 * calls the given t with the key and the rendered arguments.
 */
using System.Globalization;

namespace NorreRo.Plugin.Booking;

/// <summary>Die Texte des Plugins, deutsch und englisch.</summary>
internal static class BookingStrings
{
    // Ein Eintrag je Zeile: (Schlüssel, Deutsch, Englisch).
    // Der Schlüssel steht links, beide Sprachen nebeneinander – ein Text, der
    // in nur einer Sprache da ist, fällt sichtbar auf der anderen Seite auf.

    // Einmal aufgebaut und danach wiederverwendet.
    private static (string Key, string De, string En)[]? _all;
    /// <summary>
    /// Maps each key to its German text only. The first call of either German or Has fills it, and
    /// both reuse it afterwards. It is never reset. Register does not use it and builds two
    /// dictionaries of its own. As a result, the rows are copied into a dictionary up to three
    /// times over the life of the process. The content never differs between these copies, because
    /// the row arrays are static readonly and All is assembled only once.
    /// </summary>
    private static Dictionary<string, string>? _de;

    /// <summary>
    /// Trägt die deutschen und englischen Texte beim Plugin ein.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // ToDictionary throws ArgumentException when a key occurs twice, so every key must be
        // unique across all six arrays together. A repeated key makes Register fail instead of
        // letting one text silently replace the other. Keys that look alike but differ, such as
        // booking.admin.nobody and booking.fed.nobody, are separate keys. This first access to All
        // also assembles _all, and German, Has and the English dictionary below then reuse it.
        b.Strings("de", All.ToDictionary(r => r.Key, r => r.De));
        // The English dictionary is keyed exactly like the German one, so both languages always
        // register the same set of keys. Each tuple carries both columns, so no row can give a
        // text to one language alone. An empty cell would still register, as an empty string. No
        // row here is empty, although booking.public.time and booking.mail.time shrink to the bare
        // "{0}" in English.
        b.Strings("en", All.ToDictionary(r => r.Key, r => r.En));
    }

    /// <summary>
    /// Alle Texte.
    /// </summary>
    internal static (string Key, string De, string En)[] All => _all ??= [..Core, ..AdminRows, ..BookingsRows, ..PublicRows, ..ServiceRows, ..ChannelRows];

    /// <summary>
    /// Der deutsche Text eines Schlüssels, mit den Argumenten formatiert.
    /// Ist ein Schlüssel unbekannt, wird der Schlüssel selbst zurückgegeben;
    /// passt das Format nicht, der Text ohne Argumente.
    /// </summary>
    public static string German(string key, params object[] args)
    {
        // The dictionary is built only while _de is still null, that is on the first call of
        // German or Has, whichever comes first. It is built from the same All array that Register
        // used, so its German texts match the registered German strings key for key.
        _de ??= All.ToDictionary(r => r.Key, r => r.De);
        // A missing row shows up as its own key, so nothing throws and the gap is visible on
        // screen. For example, German("booking.nope", 3) returns "booking.nope", and the argument
        // is ignored. Shown avoids reaching this path for unknown keys because it checks Has first
        // and returns the whole message instead.
        if (!_de.TryGetValue(key, out var v)) return key;
        // A null or empty args array skips formatting entirely, so the text comes back exactly as
        // stored, with any placeholder still visible. For example,
        // German("booking.price.maxNights") returns "Höchstens {0} Nächte am Stück.". Texts
        // without placeholders that are called with no arguments also never pass through
        // string.Format. A stray brace in such a text therefore causes no trouble in that case.
        if (args is not { Length: > 0 }) return v;
        try
        {
            // Invariant culture fixes how numbers and other formattable arguments are written,
            // whatever culture the server runs in. For example, German("booking.price.maxNights",
            // 14) gives "Höchstens 14 Nächte am Stück.", and a decimal 12.5m would appear as
            // "12.5", never "12,5". Arguments beyond the highest placeholder are ignored by
            // string.Format. So German("booking.admin.saved", "x") still returns "Gespeichert.".
            return string.Format(CultureInfo.InvariantCulture, v, args);
        }
        catch (FormatException)
        {
            // string.Format throws FormatException when a placeholder index points past the end of
            // the argument array, or when a text holds an unpaired brace. In either case the
            // unformatted text is returned. For example, German("booking.price.maxGuests",
            // "Apartment") supplies one argument for {0} and {1}, so the result is "{0} ist für
            // höchstens {1} Personen." unchanged. A literal brace in any row would have to be
            // doubled, or the row could never be formatted.
            return v;
        }
    }

    /// <summary>Gibt es den Schlüssel?</summary>
    public static bool Has(string key)
    {
        // This is the same lazy build as in German. Shown and Arg call Has to decide whether a
        // string is a real key. Has consults the German column only, but every row carries both
        // columns, so a key found here is also registered for English. Has does no trimming and no
        // case folding, so "booking.Admin.save" is not found.
        _de ??= All.ToDictionary(r => r.Key, r => r.De);
        return _de.ContainsKey(key);
    }

    /// <summary>
    /// Die Übersetzung des Kontexts; ohne Kontext die deutsche über
    /// <see cref="German"/>.
    /// </summary>
    public static Tr Of(IPluginContext? ctx) => ctx != null ? ctx.T : German;

    // Trennzeichen für gepackte Texte: Argumente, Listeneinträge und die Art eines Eintrags.
    private const char ArgSep = '\u001F', ListSep = '\u001D', ItemSep = '\u001E';

    /// <summary>
    /// Packt Schlüssel und Argumente in einen Text; <see cref="Shown"/>
    /// übersetzt ihn.
    /// </summary>
    public static string Pack(string key, params object[] args) =>
        key + string.Concat(args.Select(a => ArgSep + Convert.ToString(a, CultureInfo.InvariantCulture)));

    /// <summary>Ein Eintrag aus Art und Wert für <see cref="List"/>.</summary>
    public static string Item(string key, string arg = "") => key + ItemSep + arg;

    /// <summary>
    /// List joins finished entries with the list separator. Arg later splits them again and joins
    /// the rendered parts with ", ". For example, List([Item("booking.day.6"),
    /// Item("booking.day.7")]) holds two entries, each ending in the item separator. Packed as {1}
    /// of booking.price.arrivalOnly with "Anreise" as {0}, it renders in German as "Anreise nur Sa,
    /// So.". An empty sequence gives an empty string, which passes through as an empty argument.
    /// Entries must not themselves contain any of the three separators.
    /// </summary>
    public static string List(IEnumerable<string> items) => string.Join(ListSep, items);

    /// <summary>
    /// Renders a message built by Pack and returns anything else unchanged, so the same field can
    /// hold either a packed key or a finished sentence. If the leading key is still unknown after
    /// the bracket rule below, the whole message is returned as given, with its separators and
    /// unrendered arguments intact. Nothing here catches exceptions. Any exception from t or B.Date
    /// reaches the caller.
    /// </summary>
    public static string Shown(Tr t, string? message)
    {
        // A null message is treated like an empty one and comes back as an empty string, so
        // callers never receive null from Shown.
        message ??= "";
        // The prefix check is ordinal and case-sensitive. "Booking failed" or "BOOKING.err.taken"
        // is returned untouched, while "booking.err.taken" goes on to be rendered. An empty
        // message returns at once, before any split or dictionary lookup, which also keeps the
        // first call of Shown on empty input from building _de.
        if (message.Length == 0 || !message.StartsWith("booking.", StringComparison.Ordinal)) return message;
        // Pack writes the key first and then puts one argument separator before each argument. So
        // parts[0] is always the key, and parts[1] onwards are the arguments in order. For
        // example, Pack("booking.price.maxNights", 28) is the key, a separator and "28", which
        // gives two parts. An argument that itself contained the argument separator would split
        // into two and shift every later placeholder by one.
        var parts = message.Split(ArgSep);
        // Split always returns at least one element, so parts[0] exists even for a message without
        // any separator. For such a message it is the whole string.
        var key = parts[0];
        // The suffix stays empty unless the bracket rule below applies. It is added after t has
        // produced its text, so the suffix itself is never translated and appears the same in
        // every language.
        var suffix = "";
        // Ein Schlüssel mit angehängtem Zusatz in Klammern: der Zusatz bleibt hinten stehen.
        if (!Has(key) && parts.Length == 1)
        {
            // Only a message with no arguments and an unknown key is tried this way. The cut is
            // made at the first " (". For example, "booking.err.unknownUnit (7)" gives the key
            // "booking.err.unknownUnit" and the suffix " (7)", which renders in German as
            // "Unbekannte Einheit. (7)". The condition cut > 0 excludes a match at position zero,
            // which the "booking." prefix already rules out.
            var cut = key.IndexOf(" (", StringComparison.Ordinal);
            // If the shortened key is still unknown, Has below fails and the original message is
            // returned, not the shortened one. A message without " (" leaves key and suffix as
            // they were.
            if (cut > 0) { suffix = key[cut..]; key = key[..cut]; }
        }
        // Each argument passes through Arg before t is called, so list and date entries arrive as
        // finished text and all arguments reach t as strings. A message with a single part gives t
        // an empty argument array. For example, a message packed from "booking.err.cannotMove"
        // with Item("booking.status.confirmed") as its argument becomes
        // t("booking.err.cannotMove", ["bestätigt"]) when t is German. The result is "Nicht
        // möglich: die Buchung ist bestätigt.".
        return Has(key)
            ? t(key, parts.Skip(1).Select(a => Arg(t, a)).ToArray()) + suffix
            : message;
    }

    /// <summary>
    /// An argument with no item separator anywhere in it is returned verbatim. Plain values such as
    /// "28" or a unit name therefore need no wrapping, and an empty list stays empty. Otherwise the
    /// argument is split on the list separator, each entry is rendered on its own, and the results
    /// are joined with ", " in every language. A single Item without List also takes this path,
    /// because splitting it yields one entry.
    /// </summary>
    private static string Arg(Tr t, string a) => a.IndexOf(ItemSep) < 0 ? a
        : string.Join(", ", a.Split(ListSep).Select(item =>
        {
            // Each entry is checked again because a list may mix Item entries with plain strings.
            // Only the first item separator counts, so any later one stays inside the value.
            var cut = item.IndexOf(ItemSep);
            // A plain entry inside a list, such as a unit name, is kept exactly as it is and
            // joined with the rendered entries around it.
            if (cut < 0) return item;
            // The kind is the text before the first item separator. It is an empty string when an
            // entry starts with the separator, and the empty kind then falls through to the plain
            // value below.
            var kind = item[..cut];
            // The value is everything after the first item separator. Item with its default
            // argument gives an empty value. For example, Item("booking.status.offer") has kind
            // "booking.status.offer" and value "", and German then formats "Angebot" with that one
            // empty argument, which changes nothing.
            var value = item[(cut + 1)..];
            // The literal kind "date" is checked first and handed, together with t and the value,
            // to B.Date, so "date" never reaches the key lookup. A known key is rendered through t
            // with the value as its only argument. For example, Item("booking.price.nNights", "5")
            // becomes "5 Nächte" in German. An unknown kind yields just the value and drops the
            // kind, so Item("x", "North wing") shows "North wing".
            return kind == "date" ? B.Date(t, value)
                : Has(kind) ? t(kind, value) : value;
        }));

    /// <summary>
    /// These rows are shared by several screens. The day keys run from 1 for Monday to 7 for Sunday
    /// and the month keys from 1 to 12, so a key can be built from a number. booking.fmt.lang holds
    /// "de" and "en", so looking it up gives that language's code. Singular and plural are separate
    /// rows, for example booking.price.night and booking.price.nights. The caller chooses between
    /// them, since nothing here picks by count. Placeholder indices match in both columns, because
    /// one argument array fills either language.
    /// </summary>
    private static readonly (string Key, string De, string En)[] Core =
    [
        ("booking.fmt.lang", "de", "en"),
        ("booking.day.1", "Mo", "Mon"),
        ("booking.day.2", "Di", "Tue"),
        ("booking.day.3", "Mi", "Wed"),
        ("booking.day.4", "Do", "Thu"),
        ("booking.day.5", "Fr", "Fri"),
        ("booking.day.6", "Sa", "Sat"),
        ("booking.day.7", "So", "Sun"),
        ("booking.month.1", "Januar", "January"),
        ("booking.month.2", "Februar", "February"),
        ("booking.month.3", "März", "March"),
        ("booking.month.4", "April", "April"),
        ("booking.month.5", "Mai", "May"),
        ("booking.month.6", "Juni", "June"),
        ("booking.month.7", "Juli", "July"),
        ("booking.month.8", "August", "August"),
        ("booking.month.9", "September", "September"),
        ("booking.month.10", "Oktober", "October"),
        ("booking.month.11", "November", "November"),
        ("booking.month.12", "Dezember", "December"),
        ("booking.status.request", "Anfrage", "Request"),
        ("booking.status.offer", "Angebot", "Offer"),
        ("booking.status.confirmed", "bestätigt", "confirmed"),
        ("booking.status.declined", "abgelehnt", "declined"),
        ("booking.status.expired", "abgelaufen", "expired"),
        ("booking.status.cancelled", "storniert", "cancelled"),
        ("booking.per.stay", "je Aufenthalt", "per stay"),
        ("booking.per.night", "je Nacht", "per night"),
        ("booking.per.person", "je Person", "per person"),
        ("booking.per.person_night", "je Person und Nacht", "per person and night"),
        ("booking.price.departureAfterArrival", "Die Abreise muss nach der Anreise liegen.", "Departure must be after arrival."),
        ("booking.price.maxNights", "Höchstens {0} Nächte am Stück.", "At most {0} nights in a row."),
        ("booking.price.oneAdult", "Mindestens ein Erwachsener.", "At least one adult."),
        ("booking.price.maxGuests", "{0} ist für höchstens {1} Personen.", "{0} sleeps at most {1} people."),
        ("booking.price.minNights", "Mindestaufenthalt: {0} Nächte.", "Minimum stay: {0} nights."),
        ("booking.price.minNightsIn", "Mindestaufenthalt ({0}): {1} Nächte.", "Minimum stay ({0}): {1} nights."),
        ("booking.price.arrival", "Anreise", "Arrival"),
        ("booking.price.arrivalOnly", "{0} nur {1}.", "{0} only on {1}."),
        ("booking.price.or", "oder", "or"),
        ("booking.price.base", "Grundpreis", "Base price"),
        ("booking.price.week", "1 Woche {0}", "1 week {0}"),
        ("booking.price.weeks", "{0} Wochen {1}", "{0} weeks {1}"),
        ("booking.price.night", "1 Nacht {0}", "1 night {0}"),
        ("booking.price.nights", "{0} Nächte {1}", "{0} nights {1}"),
        ("booking.price.extraPerson", "1 weitere Person (ab {0}. Person)", "1 extra person (from person {0})"),
        ("booking.price.extraPersons", "{0} weitere Personen (ab {1}. Person)", "{0} extra people (from person {1})"),
        ("booking.price.adult", "1 Erw.", "1 adult"),
        ("booking.price.adults", "{0} Erw.", "{0} adults"),
        ("booking.price.child", "1 Kind", "1 child"),
        ("booking.price.children", "{0} Kinder", "{0} children"),
        ("booking.price.childHalf", "zur Hälfte", "half price"),
        ("booking.price.childFree", "frei", "free"),
        ("booking.price.oneNight", "1 Nacht", "1 night"),
        ("booking.price.nNights", "{0} Nächte", "{0} nights"),
        ("booking.price.discount", "Nachlass", "Discount"),
        ("booking.price.surcharge", "Aufschlag", "Surcharge"),
        ("booking.err.notBookable", "Diese Unterkunft ist nicht buchbar.", "This accommodation cannot be booked."),
        ("booking.err.noLongerFree", "Der Zeitraum ist leider nicht mehr frei.", "Sorry, these dates are no longer available."),
        ("booking.err.noSuchBooking", "Diese Buchung gibt es nicht.", "This booking does not exist."),
        ("booking.err.cannotMove", "Nicht möglich: die Buchung ist {0}.", "Not possible: the booking is {0}."),
        ("booking.err.arrivalPassed", "Die Anreise ist vorbei – dafür geht kein Angebot mehr.", "The arrival day has passed – no offer can be sent for it."),
        ("booking.err.changed", "Die Buchung hat sich inzwischen geändert – bitte sehen Sie sich den neuen Stand an.", "The booking has changed in the meantime – please look at its new state."),
        ("booking.err.tooManyOpen", "Unter dieser E-Mail-Adresse sind schon mehrere Anfragen offen. Bitte warten Sie unsere Antwort ab oder schreiben Sie uns direkt.", "There are already several open requests under this e-mail address. Please wait for our answer or write to us directly."),
        ("booking.err.negativeTotal", "Der Gesamtbetrag kann nicht unter null liegen.", "The total cannot be below zero."),
        ("booking.err.taken", "Belegt: {0}", "Taken: {0}"),
        ("booking.err.takenJustNow", "Belegt – gerade eben von einer anderen Buchung.", "Taken – just now by another booking."),
        ("booking.err.unknownUnit", "Unbekannte Einheit.", "Unknown unit."),
        ("booking.err.datesNeeded", "Bitte An- und Abreise angeben (JJJJ-MM-TT).", "Please give arrival and departure (YYYY-MM-DD)."),
        ("booking.set.groupGeneral", "Allgemein", "General"),
        ("booking.set.currency", "Währung", "Currency"),
        ("booking.set.currencyHelp", "Eine Währung für alle Preise dieser Website.", "One currency for every price on this website."),
        ("booking.set.eur", "Euro (€)", "Euro (€)"),
        ("booking.set.chf", "Schweizer Franken", "Swiss franc"),
        ("booking.set.gbp", "Pfund (£)", "Pound (£)"),
        ("booking.set.usd", "US-Dollar ($)", "US dollar ($)"),
        ("booking.set.notify", "Neue Anfragen an", "Send new requests to"),
        ("booking.set.notifyHelp", "E-Mail-Adresse des Gastgebers. Leer = keine Mail, die Anfrage steht trotzdem im Admin.", "The host's e-mail address. Empty = no mail, the request still shows in the admin."),
        ("booking.set.hold", "Anfrage hält den Zeitraum (Stunden)", "A request holds the dates (hours)"),
        ("booking.set.holdHelp", "So lange sind die Nächte nach einer Anfrage für den Gast vorgemerkt – danach sind sie wieder frei, wenn nichts passiert ist.", "How long the nights stay reserved for the guest after a request – after that they are free again unless something happened."),
        ("booking.set.offer", "Angebot gilt (Tage)", "Offer valid (days)"),
        ("booking.set.paymentInfo", "Zahlungshinweis", "Payment note"),
        ("booking.set.paymentInfoHelp", "Steht in der Buchungsbestätigung und auf der Seite des Gastes, z. B. Bankverbindung, Anzahlung und bis wann.", "Shown in the booking confirmation and on the guest's page, e.g. bank details, deposit and due date."),
        ("booking.set.privacy", "Datenschutzerklärung", "Privacy policy"),
        ("booking.set.privacyHelp", "Die Seite, auf die das Anfrageformular verweist.", "The page the request form links to."),
        ("booking.attn.oneRequest", "1 neue Buchungsanfrage", "1 new booking request"),
        ("booking.attn.requests", "{0} neue Buchungsanfragen", "{0} new booking requests"),
        ("booking.attn.requestsText", "Annehmen, Angebot schicken oder ablehnen – sonst läuft die Vormerkung ab.", "Accept, send an offer or decline – otherwise the hold runs out."),
        ("booking.attn.doubleBooking", "Doppelbuchung über {0}", "Double booking via {0}"),
        ("booking.attn.feedNotRead", "Kalender von {0} wird nicht gelesen", "Calendar of {0} is not being read"),
    ];

    /// <summary>
    /// These are the admin screen texts under booking.admin. Country names are keyed by a
    /// two-letter code appended to booking.admin.country. A code without a row comes back from
    /// German as the whole key. booking.admin.perNightSlash begins with a space in both columns,
    /// and that space survives because no row is trimmed. booking.admin.seasonsCopied takes a count
    /// as {0} and a target as {1} in both languages. For example, with 3 and "2026" it reads "3
    /// Saison(s) mit Preisen nach 2026 kopiert.".
    /// </summary>
    private static readonly (string Key, string De, string En)[] AdminRows =
    [
        ("booking.admin.nav", "Buchungen", "Bookings"),
        ("booking.admin.badge.new", "Neue Anfragen: {0}", "New requests: {0}"),
        ("booking.admin.badge.feeds", "Portal-Kalender mit Fehler: {0}", "Portal calendars with errors: {0}"),
        ("booking.admin.badge.mapError", "Rentlio: Belegung nicht gesendet ({0} Einheiten)", "Rentlio: occupancy not sent ({0} units)"),
        ("booking.admin.badge.rentlioBad", "Rentlio-Abgleich fehlgeschlagen ({0})", "Rentlio sync failed ({0})"),
        ("booking.admin.badge.fedError", "Verbund: Abgleich mit der Zentrale scheitert ({0})", "Federation: sync with the lead fails ({0})"),
        ("booking.admin.navOverview", "Übersicht", "Overview"),
        ("booking.admin.navBookings", "Anfragen & Buchungen", "Requests & bookings"),
        ("booking.admin.navPlan", "Belegungsplan", "Occupancy"),
        ("booking.admin.navGuests", "Gäste", "Guests"),
        ("booking.admin.navChannels", "Kanäle", "Channels"),
        ("booking.admin.navCheckins", "Meldungen", "Registrations"),
        ("booking.admin.navCleaning", "Reinigung", "Cleaning"),
        ("booking.admin.navFederation", "Verbund", "Federation"),
        ("booking.admin.navSetup", "Einrichtung", "Setup"),
        ("booking.admin.navProperties", "Objekte", "Properties"),
        ("booking.admin.navUnits", "Einheiten", "Units"),
        ("booking.admin.navSeasons", "Saisons & Preise", "Seasons & prices"),
        ("booking.admin.navFees", "Gebühren & Kurtaxe", "Fees & tourist tax"),
        ("booking.admin.navCheck", "Preis prüfen", "Check price"),
        ("booking.admin.navSettings", "Einstellungen", "Settings"),
        ("booking.admin.save", "Speichern", "Save"),
        ("booking.admin.saved", "Gespeichert.", "Saved."),
        ("booking.admin.containsBusy", "Das ganze Haus hat kommende Buchungen oder Sperren – solange kann keine weitere Einheit dazukommen (sie sähe darunter frei aus).", "The whole house has coming bookings or blocks – until they are over no further unit can be added (it would look free under them)."),
        ("booking.admin.delete", "Löschen", "Delete"),
        ("booking.admin.remove", "Entfernen", "Remove"),
        ("booking.admin.name", "Name", "Name"),
        ("booking.admin.sort", "Reihenfolge", "Order"),
        ("booking.admin.nameNeeded", "Bitte einen Namen eingeben.", "Please enter a name."),
        ("booking.admin.property", "Objekt", "Property"),
        ("booking.admin.properties", "Objekte", "Properties"),
        ("booking.admin.unit", "Einheit", "Unit"),
        ("booking.admin.units", "Einheiten", "Units"),
        ("booking.admin.season", "Saison", "Season"),
        ("booking.admin.seasons", "Saisons & Preise", "Seasons & prices"),
        ("booking.admin.fee", "Gebühr", "Fee"),
        ("booking.admin.fees", "Gebühren & Kurtaxe", "Fees & tourist tax"),
        ("booking.admin.amount", "Betrag", "Amount"),
        ("booking.admin.calculation", "Berechnung", "Calculation"),
        ("booking.admin.appliesTo", "Gilt für", "Applies to"),
        ("booking.admin.arrival", "Anreise", "Arrival"),
        ("booking.admin.departure", "Abreise", "Departure"),
        ("booking.admin.adults", "Erwachsene", "Adults"),
        ("booking.admin.children", "Kinder", "Children"),
        ("booking.admin.minNights", "Mindestnächte", "Minimum nights"),
        ("booking.admin.country", "Land", "Country"),
        ("booking.admin.bookable", "buchbar", "bookable"),
        ("booking.admin.inactive", "inaktiv", "inactive"),
        ("booking.admin.nInactive", "{0} inaktiv", "{0} inactive"),
        ("booking.admin.open", "offen", "open"),
        ("booking.admin.done", "erledigt", "done"),
        ("booking.admin.colStay", "Einheit", "Unit"),
        ("booking.admin.colGuest", "Gast", "Guest"),
        ("booking.admin.colPersons", "Personen", "Guests"),
        ("booking.admin.colStatus", "Status", "Status"),
        ("booking.admin.colPeriod", "Zeitraum", "Dates"),
        ("booking.admin.colNights", "Nächte", "Nights"),
        ("booking.admin.stay", "Aufenthalt", "Stay"),
        ("booking.admin.stays", "Aufenthalte", "Stays"),
        ("booking.admin.noHouse", "Noch kein Objekt.", "No property yet."),
        ("booking.admin.addHouse", "Objekt anlegen", "Add property"),
        ("booking.admin.noBookableUnit", "Noch keine buchbare Einheit.", "No bookable unit yet."),
        ("booking.admin.addUnit", "Einheit anlegen", "Add unit"),
        ("booking.admin.stepHouse", "Objekt anlegen (Haus, Villa)", "Add a property (house, villa)"),
        ("booking.admin.stepUnits", "Einheiten anlegen (Apartments, Zimmer, ganzes Haus)", "Add units (apartments, rooms, whole house)"),
        ("booking.admin.stepSeasons", "Saisons und Preise festlegen", "Set seasons and prices"),
        ("booking.admin.stepFees", "Gebühren und Kurtaxe (Endreinigung, Bettwäsche …)", "Fees and tourist tax (final cleaning, bed linen …)"),
        ("booking.admin.nobody", "Niemand.", "Nobody."),
        ("booking.admin.statOpen", "Offene Anfragen", "Open requests"),
        ("booking.admin.statComing", "Kommende Buchungen", "Upcoming bookings"),
        ("booking.admin.statUnpaid", "Unbezahlt", "Unpaid"),
        ("booking.admin.arrivalsToday", "Anreisen heute", "Arrivals today"),
        ("booking.admin.departuresToday", "Abreisen heute", "Departures today"),
        ("booking.admin.setUp", "Einrichten", "Set up"),
        ("booking.admin.colPlace", "Ort", "Location"),
        ("booking.admin.newHouse", "Neues Objekt", "New property"),
        ("booking.admin.allHouses", "Alle Objekte", "All properties"),
        ("booking.admin.houseHasUnits", "Zuerst die Einheiten dieses Objekts löschen oder verschieben.", "Delete or move this property's units first."),
        ("booking.admin.houseDeleted", "Objekt gelöscht.", "Property deleted."),
        ("booking.admin.houseNameHelp", "z. B. „Haus Seeblick“", "e.g. “Haus Seeblick”"),
        ("booking.admin.address", "Adresse", "Address"),
        ("booking.admin.checkIn", "Check-in ab", "Check-in from"),
        ("booking.admin.checkOut", "Check-out bis", "Check-out until"),
        ("booking.admin.descriptionInternal", "Beschreibung (intern)", "Description (internal)"),
        ("booking.admin.forGuests", "Für die Gäste", "For the guests"),
        ("booking.admin.directions", "Anfahrt", "Directions"),
        ("booking.admin.directionsHelp", "Steht in der Mail mit dem Check-in-Link (einige Tage vor Anreise) und auf der Seite des Gastes.", "Shown in the mail with the check-in link (a few days before arrival) and on the guest's page."),
        ("booking.admin.houseRules", "Hausregeln", "House rules"),
        ("booking.admin.checkoutInfo", "Hinweise zur Abreise", "Departure notes"),
        ("booking.admin.checkoutInfoHelp", "Schlüssel, Müll, Geschirr … – Mail am Morgen des Abreisetags.", "Keys, rubbish, dishes … – mailed on the morning of departure."),
        ("booking.admin.confirmDeleteHouse", "Objekt mit Saisons und Gebühren löschen?", "Delete the property with its seasons and fees?"),
        ("booking.admin.country.HR", "Kroatien", "Croatia"),
        ("booking.admin.country.DE", "Deutschland", "Germany"),
        ("booking.admin.country.AT", "Österreich", "Austria"),
        ("booking.admin.country.IT", "Italien", "Italy"),
        ("booking.admin.country.ES", "Spanien", "Spain"),
        ("booking.admin.country.PT", "Portugal", "Portugal"),
        ("booking.admin.country.FR", "Frankreich", "France"),
        ("booking.admin.country.GR", "Griechenland", "Greece"),
        ("booking.admin.country.SI", "Slowenien", "Slovenia"),
        ("booking.admin.country.ME", "Montenegro", "Montenegro"),
        ("booking.admin.country.CH", "Schweiz", "Switzerland"),
        ("booking.admin.country.NL", "Niederlande", "Netherlands"),
        ("booking.admin.country.DK", "Dänemark", "Denmark"),
        ("booking.admin.colBasePrice", "Grundpreis", "Base price"),
        ("booking.admin.wholeHouse", "ganzes Haus", "whole house"),
        ("booking.admin.perNightSlash", " / Nacht", " / night"),
        ("booking.admin.noUnit", "Noch keine Einheit.", "No unit yet."),
        ("booking.admin.newUnit", "Neue Einheit", "New unit"),
        ("booking.admin.allUnits", "Alle Einheiten", "All units"),
        ("booking.admin.unitHasNights", "Die Einheit hat noch belegte Nächte – zuerst die Sperren entfernen (oder die Einheit auf inaktiv setzen).", "The unit still has taken nights – remove the blocks first (or set the unit to inactive)."),
        ("booking.admin.unitDeleted", "Einheit gelöscht.", "Unit deleted."),
        ("booking.admin.blockDatesNeeded", "Bitte Von und Bis angeben (Bis = der Tag, ab dem wieder frei ist).", "Please give From and To (To = the day it is free again)."),
        ("booking.admin.blocked", "Gesperrt.", "Blocked."),
        ("booking.admin.blockRemoved", "Sperre entfernt.", "Block removed."),
        ("booking.admin.unitNameHelp", "z. B. „Apartment Meerblick“ oder „Ganze Villa“", "e.g. “Sea View Apartment” or “Whole villa”"),
        ("booking.admin.slug", "Adresse (Slug)", "Address (slug)"),
        ("booking.admin.slugHelp", "Leer = aus dem Namen.", "Empty = from the name."),
        ("booking.admin.image", "Titelbild", "Cover image"),
        ("booking.admin.description", "Beschreibung", "Description"),
        ("booking.admin.bedrooms", "Schlafzimmer", "Bedrooms"),
        ("booking.admin.guestsStd", "Personen im Preis", "Guests included"),
        ("booking.admin.guestsMax", "Personen höchstens", "Maximum guests"),
        ("booking.admin.bufferDays", "Puffertage", "Buffer days"),
        ("booking.admin.bufferDaysHelp", "Freie Tage zwischen zwei Gästen", "Free days between two guests"),
        ("booking.admin.basePriceHeading", "Grundpreis (außerhalb jeder Saison)", "Base price (outside every season)"),
        ("booking.admin.pricePerNight", "Preis je Nacht ({0})", "Price per night ({0})"),
        ("booking.admin.extraPersonNight", "+ Person/Nacht ({0})", "+ person/night ({0})"),
        ("booking.admin.consistsOf", "Ganzes Haus – besteht aus", "Whole house – consists of"),
        ("booking.admin.arrivalCleaning", "Ankunft und Reinigung", "Arrival and cleaning"),
        ("booking.admin.access", "Zugang (Schlüssel, Türcode, Schlüsselbox)", "Access (keys, door code, key box)"),
        ("booking.admin.accessHelp", "Geht erst am Tag vor der Anreise an den Gast – nie in einer früheren Mail.", "Sent to the guest only the day before arrival – never in an earlier mail."),
        ("booking.admin.wifi", "WLAN (Name und Passwort)", "Wi-Fi (name and password)"),
        ("booking.admin.checklist", "Reinigungs-Checkliste (ein Punkt je Zeile)", "Cleaning checklist (one item per line)"),
        ("booking.admin.active", "Buchbar (auf der Website sichtbar)", "Bookable (visible on the website)"),
        ("booking.admin.confirmDeleteUnit", "Einheit löschen?", "Delete unit?"),
        ("booking.admin.blocks", "Sperren (Eigennutzung, Renovierung)", "Blocks (own use, renovation)"),
        ("booking.admin.from", "Von", "From"),
        ("booking.admin.toFree", "Bis (wieder frei)", "To (free again)"),
        ("booking.admin.reason", "Grund", "Reason"),
        ("booking.admin.confirmRemoveBlock", "Sperre entfernen?", "Remove block?"),
        ("booking.admin.noBlocks", "Keine Sperren.", "No blocks."),
        ("booking.admin.block", "Sperren", "Block"),
        ("booking.admin.arrAny", "beliebig", "any day"),
        ("booking.admin.arrSat", "nur Samstag", "Saturday only"),
        ("booking.admin.arrSun", "nur Sonntag", "Sunday only"),
        ("booking.admin.arrSatSun", "Samstag oder Sonntag", "Saturday or Sunday"),
        ("booking.admin.arrFri", "nur Freitag", "Friday only"),
        ("booking.admin.arrMon", "nur Montag", "Monday only"),
        ("booking.admin.arrFriSun", "Fr, Sa oder So", "Fri, Sat or Sun"),
        ("booking.admin.noSeasonToCopy", "In {0} gibt es keine Saison zum Kopieren.", "There is no season in {0} to copy."),
        ("booking.admin.seasonsCopied", "{0} Saison(s) mit Preisen nach {1} kopiert.", "{0} season(s) with prices copied to {1}."),
        ("booking.admin.noPrices", "keine Preise", "no prices"),
        ("booking.admin.rank", "Rang", "Rank"),
        ("booking.admin.colPricePerNight", "Preis je Nacht", "Price per night"),
        ("booking.admin.noSeason", "Noch keine Saison – bis dahin gilt überall der Grundpreis der Einheit.", "No season yet – until then the unit's base price applies everywhere."),
        ("booking.admin.newSeason", "Neue Saison", "New season"),
        ("booking.admin.allSeasons", "Alle Saisons", "All seasons"),
        ("booking.admin.copySeasons", "Saisons kopieren", "Copy seasons"),
        ("booking.admin.year", "Jahr", "Year"),
        ("booking.admin.copy", "Kopieren", "Copy"),
        ("booking.admin.seasonDeleted", "Saison gelöscht.", "Season deleted."),
        ("booking.admin.seasonFieldsNeeded", "Bitte Name, Von und Bis angeben.", "Please give name, from and to."),
        ("booking.admin.rateNight", "Nacht ({0})", "Night ({0})"),
        ("booking.admin.rateNightHelp", "Leer = Grundpreis {0}", "Empty = base price {0}"),
        ("booking.admin.arrivalDays", "Anreisetage", "Arrival days"),
        ("booking.admin.rateWeek", "Woche ({0})", "Week ({0})"),
        ("booking.admin.rateWeekHelp", "Leer = 7 × Nacht", "Empty = 7 × night"),
        ("booking.admin.ratePerson", "+ Person ({0})", "+ person ({0})"),
        ("booking.admin.fromPerson", "ab der {0}. Person", "from guest {0}"),
        ("booking.admin.seasonNameHelp", "z. B. Hauptsaison, Weihnachten, Silvester", "e.g. high season, Christmas, New Year's Eve"),
        ("booking.admin.firstNight", "Erste Nacht", "First night"),
        ("booking.admin.lastNight", "Letzte Nacht", "Last night"),
        ("booking.admin.rankHelp", "Höher gewinnt bei Überschneidung (z. B. Neben 1, Haupt 2, Silvester 5).", "Higher wins on overlap (e.g. low 1, high 2, New Year's Eve 5)."),
        ("booking.admin.color", "Farbe", "Colour"),
        ("booking.admin.noUnitInHouse", "Noch keine Einheit in diesem Objekt.", "No unit in this property yet."),
        ("booking.admin.pricesPerUnit", "Preise je Einheit", "Prices per unit"),
        ("booking.admin.confirmDeleteSeason", "Saison mit ihren Preisen löschen?", "Delete the season with its prices?"),
        ("booking.admin.colKind", "Art", "Type"),
        ("booking.admin.allUnitsLower", "alle Einheiten", "all units"),
        ("booking.admin.touristTax", "Kurtaxe", "Tourist tax"),
        ("booking.admin.optional", "wählbar", "optional"),
        ("booking.admin.mandatory", "Pflicht", "mandatory"),
        ("booking.admin.noFees", "Keine Gebühren.", "No fees."),
        ("booking.admin.newFee", "Neue Gebühr", "New fee"),
        ("booking.admin.allFees", "Alle Gebühren", "All fees"),
        ("booking.admin.feeDeleted", "Gebühr gelöscht.", "Fee deleted."),
        ("booking.admin.feeFieldsNeeded", "Bitte Name und Betrag angeben.", "Please give name and amount."),
        ("booking.admin.feeNameHelp", "z. B. Endreinigung, Bettwäsche, Haustier, Kurtaxe", "e.g. final cleaning, bed linen, pet, tourist tax"),
        ("booking.admin.amountCur", "Betrag ({0})", "Amount ({0})"),
        ("booking.admin.optionalCheck", "Wählbar (nur wenn der Gast es dazubucht)", "Optional (only when the guest adds it)"),
        ("booking.admin.touristTaxCheck", "Das ist die Kurtaxe (eigene Zeile auf der Rechnung)", "This is the tourist tax (own line on the bill)"),
        ("booking.admin.childrenTax", "Kinder bei der Kurtaxe", "Children and the tourist tax"),
        ("booking.admin.childFull", "zahlen voll", "pay in full"),
        ("booking.admin.childHalf", "zahlen die Hälfte", "pay half"),
        ("booking.admin.childFree", "sind frei", "are free"),
        ("booking.admin.confirmDeleteFee", "Gebühr löschen?", "Delete fee?"),
        ("booking.admin.calculate", "Berechnen", "Calculate"),
        ("booking.admin.unitNotBookable", "Diese Einheit ist nicht buchbar.", "This unit is not bookable."),
        ("booking.admin.free", "frei", "free"),
        ("booking.admin.taken", "belegt", "taken"),
        ("booking.admin.doesNotFit", "passt nicht", "does not fit"),
        ("booking.admin.colItem", "Posten", "Item"),
        ("booking.admin.perWeek", "je Woche", "per week"),
        ("booking.admin.total", "Gesamt", "Total"),
        ("booking.admin.partTakenTitle", "Nicht buchbar: ein Teil des Hauses ist belegt", "Not bookable: part of the house is taken"),
        ("booking.admin.legendFeed", "Portal-Kalender", "Portal calendar"),
        ("booking.admin.legendConflict", "Überschneidung", "Overlap"),
        ("booking.admin.partTaken", "Teil belegt", "Part taken"),
        ("booking.admin.newBookingFrom", "Neue Buchung ab {0}", "New booking from {0}"),
        ("booking.admin.via", "(über {0})", "(via {0})"),
        ("booking.admin.otherUnit", "andere Einheit", "another unit"),
        ("booking.admin.blockedTitle", "Gesperrt", "Blocked"),
        ("booking.admin.blockedLower", "gesperrt", "blocked"),
        ("booking.admin.planTitle", "Belegungsplan {0}", "Occupancy {0}"),
        ("booking.admin.today", "Heute", "Today"),
        ("booking.admin.colContact", "Kontakt", "Contact"),
        ("booking.admin.colLast", "Neueste Anreise", "Latest arrival"),
        ("booking.admin.colTurnover", "Umsatz", "Revenue"),
        ("booking.admin.plusOneRequest", "(+1 Anfrage)", "(+1 request)"),
        ("booking.admin.plusRequests", "(+{0} Anfragen)", "(+{0} requests)"),
        ("booking.admin.guestSearch", "Name, E-Mail oder Telefon …", "Name, e-mail or phone …"),
        ("booking.admin.noGuests", "Noch keine Gäste – sie kommen mit der ersten Anfrage.", "No guests yet – they come with the first request."),
        ("booking.admin.guestHasBooking", "Der Gast hat noch eine offene oder kommende Buchung – erst danach (oder nach einer Stornierung) löschen.", "The guest still has an open or upcoming booking – delete only after it (or after a cancellation)."),
        ("booking.admin.guestErased", "Gast gelöscht, {0} Aufenthalt(e) anonymisiert.", "Guest deleted, {0} stay(s) anonymised."),
        ("booking.admin.phone", "Telefon", "Phone"),
        ("booking.admin.noteInternal", "Notiz (intern)", "Note (internal)"),
        ("booking.admin.guestNoteHelp", "z. B. Stammgast, Hund", "e.g. regular guest, dog"),
        ("booking.admin.eraseData", "Daten löschen", "Delete data"),
        ("booking.admin.confirmErase", "Name, Kontakt und Nachrichten dieses Gastes löschen? Seine Aufenthalte bleiben anonym stehen, seine Links gehen nicht mehr.", "Delete this guest's name, contact and messages? The stays remain anonymously, the guest's links stop working."),
        ("booking.admin.allGuests", "Alle Gäste", "All guests"),
        ("booking.admin.colNo", "Nr.", "No."),
        ("booking.admin.noStays", "Keine Aufenthalte.", "No stays."),
        ("booking.admin.chooseUnit", "Bitte eine Einheit wählen.", "Please choose a unit."),
        ("booking.admin.feedUrlNeeded", "Bitte die Kalender-Adresse des Portals eingeben (oder einen Kalender einfügen).", "Please enter the portal's calendar address (or paste a calendar)."),
        ("booking.admin.feedAddedNotRead", "{0} angelegt, aber noch nicht gelesen: {1}", "{0} added, but not read yet: {1}"),
        ("booking.admin.feedRead", "{0} gelesen: {1} Belegung(en).", "{0} read: {1} booked period(s)."),
        ("booking.admin.feedReadConflicts", "{0} gelesen: {1} Belegung(en) – mit Überschneidungen, siehe unten.", "{0} read: {1} booked period(s) – with overlaps, see below."),
        ("booking.admin.feedNoUrl", "Dieser Kalender hat keine Adresse – bitte den Kalender-Inhalt einfügen.", "This calendar has no address – please paste the calendar content."),
        ("booking.admin.feedRemoved", "Kalender entfernt – seine Belegungen sind wieder frei.", "Calendar removed – its booked periods are free again."),
        ("booking.admin.tokensRenewed", "Neue Adressen erzeugt. Die alten gehen nicht mehr – bitte die neuen bei den Portalen eintragen.", "New addresses created. The old ones no longer work – please enter the new ones at the portals."),
        ("booking.admin.unitCalendar", "Kalender dieser Einheit", "This unit's calendar"),
        ("booking.admin.noPortal", "Noch kein Portal verbunden.", "No portal connected yet."),
        ("booking.admin.portal", "Portal", "Portal"),
        ("booking.admin.colState", "Stand", "Status"),
        ("booking.admin.colOccupations", "Belegungen", "Booked periods"),
        ("booking.admin.colPortalUrl", "Adresse für das Portal", "Address for the portal"),
        ("booking.admin.pasted", "eingefügt, nicht abgerufen", "pasted, not fetched"),
        ("booking.admin.error", "Fehler: {0}", "Error: {0}"),
        ("booking.admin.notReadYet", "noch nicht gelesen", "not read yet"),
        ("booking.admin.readAt", "gelesen {0}", "read {0}"),
        ("booking.admin.readNow", "Jetzt lesen", "Read now"),
        ("booking.admin.confirmRemoveFeed", "Kalender entfernen? Seine Belegungen werden hier wieder frei.", "Remove calendar? Its booked periods become free here again."),
        ("booking.admin.renewTokens", "Neue Adressen erzeugen", "Create new addresses"),
        ("booking.admin.confirmRenewTokens", "Alle Kalender-Adressen dieser Einheit ändern? Die alten gehen danach nicht mehr – bei jedem Portal neu eintragen.", "Change all calendar addresses of this unit? The old ones stop working – enter them again at every portal."),
        ("booking.admin.connectPortal", "Portal verbinden", "Connect portal"),
        ("booking.admin.portalGoogle", "Google Kalender", "Google Calendar"),
        ("booking.admin.portalOther", "Andere", "Other"),
        ("booking.admin.portalName", "Name (bei „Andere“)", "Name (for “Other”)"),
        ("booking.admin.feedUrl", "Kalender-Adresse des Portals (https://…/….ics)", "Portal's calendar address (https://…/….ics)"),
        ("booking.admin.feedUrlHelp", "Export-Adresse aus dem Portal (Airbnb: Kalender → Verfügbarkeit). Danach die Adresse aus der Tabelle dort als „Kalender importieren“ eintragen.", "Export address from the portal (Airbnb: Calendar → Availability). Then enter the address from the table there as “Import calendar”."),
        ("booking.admin.pasteIcs", "… oder einmalig einen Kalender einfügen (Inhalt einer .ics-Datei)", "… or paste a calendar once (content of an .ics file)"),
        ("booking.admin.connectRead", "Verbinden und lesen", "Connect and read"),
        ("booking.admin.channelsNote", "Zwischen zwei Abrufen eines Portals ist eine Doppelbuchung möglich – sie wird hier rot gemeldet.", "A double booking is possible between two fetches of a portal – it is reported here in red."),
        ("booking.admin.allCsv", "Alle als CSV", "All as CSV"),
        ("booking.admin.arrivalFrom", "Anreise von", "Arrival from"),
        ("booking.admin.until", "Anreise bis", "Arrival to"),
        ("booking.admin.show", "Anzeigen", "Show"),
        ("booking.admin.colCheckin", "Check-in", "Check-in"),
        ("booking.admin.filledN", "ausgefüllt ({0})", "filled in ({0})"),
        ("booking.admin.regForm", "Meldeschein", "Registration form"),
        ("booking.admin.noArrivals", "Keine Anreisen in diesem Zeitraum.", "No arrivals in this period."),
        ("booking.admin.regFormN", "Meldeschein {0}", "Registration form {0}"),
        ("booking.admin.onlineCheckin", "Online-Check-in", "Online check-in"),
        ("booking.admin.notFilled", "noch nicht ausgefüllt", "not filled in yet"),
        ("booking.admin.filledAt", "ausgefüllt {0}", "filled in {0}"),
        ("booking.admin.arrivalTime", "Ankunft: {0}", "Arrival: {0}"),
        ("booking.admin.travelBy", "Anreise mit: {0}", "Travelling by: {0}"),
        ("booking.admin.regFormPdf", "Meldeschein (PDF)", "Registration form (PDF)"),
        ("booking.admin.sent", "Gesendet: {0}", "Sent: {0}"),
        ("booking.admin.noGuestMail", "noch keine Gästemail", "no guest mail yet"),
        ("booking.admin.mailCheckin", "Check-in-Link", "check-in link"),
        ("booking.admin.mailArrival", "Zugang", "access"),
        ("booking.admin.mailDeparture", "Abreise", "departure"),
        ("booking.admin.mailThanks", "Danke", "thank-you"),
    ];

    /// <summary>
    /// These rows cover the booking list and detail, payment settings under booking.pay, and the
    /// federation screens under booking.fed. The payment state and method rows end in a short name
    /// that can be appended to booking.pay.state. or booking.pay.method. to form the key.
    /// booking.fed.synced takes three counts in the same order in both columns. For example, 3, 5
    /// and 0 give "Abgeglichen: 3 Gäste und 5 Buchungen gesendet, 0 Gäste übernommen.". If only two
    /// arguments are passed, German returns the raw text with its placeholders showing.
    /// </summary>
    private static readonly (string Key, string De, string En)[] BookingsRows =
    [
        ("booking.bookings.title", "Buchung {0}", "Booking {0}"),
        ("booking.bookings.listTitle", "Anfragen & Buchungen", "Requests & bookings"),
        ("booking.bookings.tabOpen", "Offen", "Open"),
        ("booking.bookings.tabComing", "Kommend", "Upcoming"),
        ("booking.bookings.tabPast", "Vergangen", "Past"),
        ("booking.bookings.tabAll", "Alle", "All"),
        ("booking.bookings.paid", "bezahlt", "paid"),
        ("booking.bookings.partPaid", "angezahlt", "deposit paid"),
        ("booking.bookings.unpaid", "unbezahlt", "unpaid"),
        ("booking.bookings.colNumber", "Nr.", "No."),
        ("booking.bookings.colGuest", "Gast", "Guest"),
        ("booking.bookings.colUnit", "Einheit", "Unit"),
        ("booking.bookings.colPeriod", "Zeitraum", "Dates"),
        ("booking.bookings.colAmount", "Betrag", "Amount"),
        ("booking.bookings.colStatus", "Status", "Status"),
        ("booking.bookings.colPayment", "Zahlung", "Payment"),
        ("booking.bookings.colHouse", "Haus", "House"),
        ("booking.bookings.colPersons", "Personen", "Guests"),
        ("booking.bookings.search", "Name, E-Mail oder Nummer …", "Name, e-mail or number …"),
        ("booking.bookings.noOpen", "Keine offenen Anfragen.", "No open requests."),
        ("booking.bookings.none", "Keine Buchungen.", "No bookings."),
        ("booking.bookings.new", "Neue Buchung", "New booking"),
        ("booking.bookings.all", "Alle Buchungen", "All bookings"),
        ("booking.bookings.unitFirst", "Zuerst eine buchbare Einheit anlegen.", "Add a bookable unit first."),
        ("booking.bookings.fillIn", "Bitte Einheit, Anreise, Abreise und Name angeben.", "Please give unit, arrival, departure and name."),
        ("booking.bookings.created", "Buchung {0} angelegt.", "Booking {0} created."),
        ("booking.bookings.arrival", "Anreise", "Arrival"),
        ("booking.bookings.departure", "Abreise", "Departure"),
        ("booking.bookings.adults", "Erwachsene", "Adults"),
        ("booking.bookings.children", "Kinder", "Children"),
        ("booking.bookings.name", "Name", "Name"),
        ("booking.bookings.email", "E-Mail", "E-mail"),
        ("booking.bookings.phone", "Telefon", "Phone"),
        ("booking.bookings.note", "Notiz", "Note"),
        ("booking.bookings.sendConfirmation", "Buchungsbestätigung an den Gast schicken", "Send the booking confirmation to the guest"),
        ("booking.bookings.create", "Buchung anlegen", "Create booking"),
        ("booking.bookings.offerSent", "Angebot geschickt.", "Offer sent."),
        ("booking.bookings.confirmed", "Bestätigt.", "Confirmed."),
        ("booking.bookings.declined", "Abgelehnt – der Zeitraum ist wieder frei.", "Declined – the dates are free again."),
        ("booking.bookings.cancelled", "Storniert – der Zeitraum ist wieder frei.", "Cancelled – the dates are free again."),
        ("booking.bookings.paymentAdded", "Zahlung eingetragen.", "Payment recorded."),
        ("booking.bookings.paymentRemoved", "Zahlung entfernt.", "Payment removed."),
        ("booking.bookings.noteSaved", "Notiz gespeichert.", "Note saved."),
        ("booking.bookings.offerAgain", "Angebot erneut schicken", "Send offer again"),
        ("booking.bookings.sendOffer", "Angebot schicken", "Send offer"),
        ("booking.bookings.confirm", "Bestätigen", "Confirm"),
        ("booking.bookings.decline", "Ablehnen", "Decline"),
        ("booking.bookings.adjust", "Nachlass (−) oder Aufschlag", "Discount (−) or surcharge"),
        ("booking.bookings.adjustText", "Text dazu", "Label"),
        ("booking.bookings.adjustHelp", "z. B. „Stammgast-Rabatt“", "e.g. “Regular guest discount”"),
        ("booking.bookings.validDays", "Gültig (Tage)", "Valid (days)"),
        ("booking.bookings.confirmDirect", "Direkt bestätigen", "Confirm directly"),
        ("booking.bookings.reason", "Grund (steht in der Mail)", "Reason (shown in the mail)"),
        ("booking.bookings.sendDecline", "Absage an den Gast schicken", "Send the refusal to the guest"),
        ("booking.bookings.confirmDecline", "Anfrage ablehnen? Der Zeitraum wird wieder frei.", "Decline the request? The dates become free again."),
        ("booking.bookings.cancel", "Stornieren", "Cancel booking"),
        ("booking.bookings.sendCancel", "Stornierung an den Gast schicken", "Send the cancellation to the guest"),
        ("booking.bookings.confirmCancel", "Buchung stornieren? Der Zeitraum wird wieder frei.", "Cancel the booking? The dates become free again."),
        ("booking.bookings.pdf", "Buchungsbestätigung (PDF)", "Booking confirmation (PDF)"),
        ("booking.bookings.stay", "Aufenthalt", "Stay"),
        ("booking.bookings.byAdmin", "im Admin angelegt", "created in the admin"),
        ("booking.bookings.website", "Website", "Website"),
        ("booking.bookings.nights", "Nächte", "Nights"),
        ("booking.bookings.guests", "Gäste", "Guests"),
        ("booking.bookings.heldUntil", "Vorgemerkt bis", "Held until"),
        ("booking.bookings.offerUntil", "Angebot gilt bis", "Offer valid until"),
        ("booking.bookings.colItem", "Posten", "Item"),
        ("booking.bookings.colCalc", "Berechnung", "Calculation"),
        ("booking.bookings.total", "Gesamt", "Total"),
        ("booking.bookings.guestCard", "Gästekarte", "Guest card"),
        ("booking.bookings.message", "Nachricht", "Message"),
        ("booking.bookings.hostNote", "Interne Notiz", "Internal note"),
        ("booking.bookings.saveNote", "Notiz speichern", "Save note"),
        ("booking.bookings.payments", "Zahlungen", "Payments"),
        ("booking.bookings.paidOf", "{0} von {1} bezahlt", "{0} of {1} paid"),
        ("booking.bookings.deposit", "Anzahlung", "Deposit"),
        ("booking.bookings.totalAmount", "Gesamtbetrag", "Total amount"),
        ("booking.bookings.rest", "Rest: {0}", "Balance: {0}"),
        ("booking.bookings.dueBy", "{0} bis {1}", "{0} by {1}"),
        ("booking.bookings.colDay", "Tag", "Day"),
        ("booking.bookings.colMethod", "Art", "Method"),
        ("booking.bookings.remove", "Entfernen", "Remove"),
        ("booking.bookings.confirmRemovePayment", "Zahlung entfernen?", "Remove payment?"),
        ("booking.bookings.amount", "Betrag", "Amount"),
        ("booking.bookings.receivedOn", "Eingang am", "Received on"),
        ("booking.bookings.addPayment", "Zahlung eintragen", "Record payment"),
        ("booking.bookings.history", "Verlauf", "History"),
        ("booking.bookings.colWhat", "Was", "What"),
        ("booking.bookings.colWhen", "Wann", "When"),
        ("booking.pay.group", "Zahlung", "Payment"),
        ("booking.pay.deposit", "Anzahlung (%)", "Deposit (%)"),
        ("booking.pay.depositHelp", "Anteil am Gesamtbetrag. 0 = keine Anzahlung, alles zum Restzahlungstermin.", "Share of the total. 0 = no deposit, everything due on the balance date."),
        ("booking.pay.depositDays", "Anzahlung fällig nach (Tagen)", "Deposit due after (days)"),
        ("booking.pay.depositDaysHelp", "Gezählt ab der Bestätigung.", "Counted from the confirmation."),
        ("booking.pay.restDays", "Rest fällig vor Anreise (Tagen)", "Balance due before arrival (days)"),
        ("booking.pay.restDaysHelp", "Liegt die Anreise näher, ist alles mit der Anzahlung fällig.", "If the arrival is closer, everything is due with the deposit."),
        ("booking.pay.remind", "An fällige Zahlungen erinnern", "Send payment reminders"),
        ("booking.pay.remindHelp", "Eine Mail je Fälligkeit, wenn der Betrag zwei Tage danach noch nicht eingetragen ist.", "One mail per due date if the amount has not been recorded two days later."),
        ("booking.pay.state.open", "offen", "open"),
        ("booking.pay.state.paid", "bezahlt", "paid"),
        ("booking.pay.state.deposit", "angezahlt", "deposit paid"),
        ("booking.pay.state.partly", "teilweise", "partly paid"),
        ("booking.pay.method.transfer", "Überweisung", "Bank transfer"),
        ("booking.pay.method.cash", "Bar", "Cash"),
        ("booking.pay.method.card", "Karte", "Card"),
        ("booking.pay.method.paypal", "PayPal", "PayPal"),
        ("booking.pay.method.portal", "über ein Portal", "via a portal"),
        ("booking.pay.amountNeeded", "Bitte einen Betrag eingeben.", "Please enter an amount."),
        ("booking.fed.group", "Verbund", "Federation"),
        ("booking.fed.role", "Rolle dieser Seite", "Role of this site"),
        ("booking.fed.roleSolo", "für sich", "on its own"),
        ("booking.fed.roleLead", "Zentrale – Gästekartei und Anfragen aller Häuser", "Central site – guest index and requests of all houses"),
        ("booking.fed.roleMember", "Haus im Verbund – meldet an die Zentrale", "House in the federation – reports to the central site"),
        ("booking.fed.roleHelp", "Für mehrere Häuser eines Gastgebers. Gemeinsame Verarbeitung – jede Datenschutzerklärung muss den Verbund nennen (Hinweis, keine Rechtsberatung). Meldedaten werden nie geteilt.", "For several houses of one host. Joint processing – every privacy policy must name the federation (a hint, not legal advice). Registration data is never shared."),
        ("booking.fed.url", "Adresse der Zentrale", "Address of the central site"),
        ("booking.fed.urlHelp", "Nur für ein Haus im Verbund, z. B. https://haus-seeblick.example", "Only for a house in the federation, e.g. https://haus-seeblick.example"),
        ("booking.fed.key", "API-Schlüssel der Zentrale", "API key of the central site"),
        ("booking.fed.keyHelp", "In der Zentrale unter Admin → API-Schlüssel angelegt, Recht „Buchungen: Personendaten“.", "Created on the central site under Admin → API keys, right “Bookings: personal data”."),
        ("booking.fed.never", "noch nie", "never"),
        ("booking.fed.title", "Verbund", "Federation"),
        ("booking.fed.settings", "Einstellungen", "Settings"),
        ("booking.fed.tabOverview", "Übersicht", "Overview"),
        ("booking.fed.noConnection", "Keine Verbindung: {0}", "No connection: {0}"),
        ("booking.fed.connected", "Verbindung steht.", "Connected."),
        ("booking.fed.synced", "Abgeglichen: {0} Gäste und {1} Buchungen gesendet, {2} Gäste übernommen.", "Synced: {0} guests and {1} bookings sent, {2} guests taken over."),
        ("booking.fed.syncFailed", "Abgleich nicht möglich: {0} Die Änderungen bleiben in der Warteschlange.", "Sync not possible: {0} The changes stay in the queue."),
        ("booking.fed.lastFailed", "Letzter Abgleich ging nicht: {0} Anfragen gehen trotzdem und werden nachgereicht.", "Last sync failed: {0} Requests still work and are sent later."),
        ("booking.fed.memberCard", "Haus im Verbund", "House in the federation"),
        ("booking.fed.central", "Zentrale", "Central site"),
        ("booking.fed.notSet", "nicht eingetragen", "not set"),
        ("booking.fed.lastSynced", "Zuletzt abgeglichen", "Last synced"),
        ("booking.fed.waiting", "Wartet", "Waiting"),
        ("booking.fed.oneGuest", "1 Gast", "1 guest"),
        ("booking.fed.guests", "{0} Gäste", "{0} guests"),
        ("booking.fed.oneBooking", "1 Buchung", "1 booking"),
        ("booking.fed.bookings", "{0} Buchungen", "{0} bookings"),
        ("booking.fed.syncNow", "Jetzt abgleichen", "Sync now"),
        ("booking.fed.probe", "Verbindung prüfen", "Check connection"),
        ("booking.fed.solo", "Diese Seite arbeitet für sich", "This site works on its own"),
        ("booking.fed.soloText", "Mehrere Häuser verbinden: eine Seite wird Zentrale, die anderen melden an sie.", "Connect several houses: one site becomes the central site, the others report to it."),
        ("booking.fed.setRole", "Rolle einstellen", "Set role"),
        ("booking.fed.nobody", "Niemand.", "Nobody."),
        ("booking.fed.openRequests", "Offene Anfragen", "Open requests"),
        ("booking.fed.arrivalsToday", "Anreisen heute", "Arrivals today"),
        ("booking.fed.departuresToday", "Abreisen heute", "Departures today"),
        ("booking.fed.houses", "Häuser", "Houses"),
        ("booking.fed.openAll", "Offene Anfragen aller Häuser", "Open requests of all houses"),
        ("booking.fed.housesIn", "Häuser im Verbund", "Houses in the federation"),
        ("booking.fed.colKey", "Schlüssel", "Key"),
        ("booking.fed.colLastReport", "Zuletzt gemeldet", "Last report"),
        ("booking.fed.noHouse", "Noch kein Haus verbunden. Ein Haus verbinden: hier unter Admin → API-Schlüssel einen Schlüssel mit „Buchungen: Personendaten“ anlegen; im Haus Rolle „Haus im Verbund“, Adresse {0} und Schlüssel eintragen.", "No house connected yet. To connect a house: create a key with “Bookings: personal data” here under Admin → API keys; in the house set the role “House in the federation”, the address {0} and the key."),
        ("booking.fed.search", "Haus, Gast, E-Mail oder Nummer …", "House, guest, e-mail or number …"),
        ("booking.fed.unreachable", "Die Zentrale ist gerade nicht erreichbar: {0}", "The central site cannot be reached right now: {0}"),
        ("booking.fed.unknownThere", "In der Zentrale noch nicht bekannt – kommt mit dem nächsten Abgleich.", "Not yet known on the central site – comes with the next sync."),
        ("booking.fed.otherHouses", "In anderen Häusern", "In other houses"),
        ("booking.fed.noOtherStays", "Keine Aufenthalte in anderen Häusern.", "No stays in other houses."),
    ];

    /// <summary>
    /// These are the guest pages, the page blocks under booking.block, and the online check-in.
    /// booking.checkin.errMissing reorders its placeholders. German writes person {0} before field
    /// {1}, while English writes “{1}” first. This works because each index names an argument
    /// rather than a position. For example, 2 and "PLZ" give "Bitte bei Person 2 „PLZ“ angeben.".
    /// booking.public.fromTime begins with a comma and a space, and booking.public.time adds "Uhr"
    /// only in German, but both languages still take the same single argument.
    /// </summary>
    private static readonly (string Key, string De, string En)[] PublicRows =
    [
        ("booking.public.requestTitle", "Anfrage", "Request"),
        ("booking.public.notSent", "Anfrage nicht gesendet", "Request not sent"),
        ("booking.public.backToForm", "Zurück zum Formular", "Back to the form"),
        ("booking.public.thanksTitle", "Danke", "Thank you"),
        ("booking.public.thanks", "Danke!", "Thank you!"),
        ("booking.public.received", "Ihre Anfrage ist eingegangen.", "Your request has been received."),
        ("booking.public.chooseUnit", "Bitte eine Unterkunft wählen.", "Please choose an accommodation."),
        ("booking.public.datesNeeded", "Bitte An- und Abreise angeben.", "Please give arrival and departure."),
        ("booking.public.pastArrival", "Die Anreise liegt in der Vergangenheit.", "The arrival date is in the past."),
        ("booking.public.nameNeeded", "Bitte Ihren Namen angeben.", "Please give your name."),
        ("booking.public.emailNeeded", "Bitte eine gültige E-Mail-Adresse angeben.", "Please give a valid e-mail address."),
        ("booking.public.consentNeeded", "Bitte der Verarbeitung Ihrer Angaben zustimmen.", "Please agree to the processing of your details."),
        ("booking.public.number", "Nr. {0}", "No. {0}"),
        ("booking.public.time", "{0} Uhr", "{0}"),
        ("booking.public.yourRequest", "Ihre Anfrage", "Your request"),
        ("booking.public.ourOffer", "Unser Angebot", "Our offer"),
        ("booking.public.yourBooking", "Ihre Buchung", "Your booking"),
        ("booking.public.leadNew", "Vielen Dank! Ihre Anfrage ist eingegangen und der Zeitraum für Sie vorgemerkt bis {0}. Wir melden uns per E-Mail.", "Thank you! Your request has been received and the dates are held for you until {0}. We will reply by e-mail."),
        ("booking.public.leadRequest", "Ihre Anfrage liegt uns vor. Der Zeitraum ist für Sie vorgemerkt bis {0}.", "We have your request. The dates are held for you until {0}."),
        ("booking.public.offerExpired", "Dieses Angebot ist abgelaufen.", "This offer has expired."),
        ("booking.public.leadOffer", "Gerne können Sie bei uns wohnen. Das Angebot gilt bis {0}.", "You are welcome to stay with us. The offer is valid until {0}."),
        ("booking.public.leadConfirmed", "Ihre Buchung ist bestätigt – wir freuen uns auf Sie!", "Your booking is confirmed – we look forward to seeing you!"),
        ("booking.public.leadDeclined", "Leider können wir Ihre Anfrage nicht annehmen.", "Unfortunately we cannot accept your request."),
        ("booking.public.leadExpired", "Diese Anfrage ist abgelaufen, der Zeitraum ist wieder frei.", "This request has expired, the dates are free again."),
        ("booking.public.leadCancelled", "Diese Buchung ist storniert.", "This booking has been cancelled."),
        ("booking.public.arrival", "Anreise", "Arrival"),
        ("booking.public.departure", "Abreise", "Departure"),
        ("booking.public.fromTime", ", ab {0} Uhr", ", from {0}"),
        ("booking.public.untilTime", ", bis {0} Uhr", ", until {0}"),
        ("booking.public.nights", "Nächte", "Nights"),
        ("booking.public.guests", "Gäste", "Guests"),
        ("booking.public.adult", "1 Erwachsener", "1 adult"),
        ("booking.public.adults", "{0} Erwachsene", "{0} adults"),
        ("booking.public.child", "1 Kind", "1 child"),
        ("booking.public.children", "{0} Kinder", "{0} children"),
        ("booking.public.total", "Gesamt", "Total"),
        ("booking.public.acceptNote", "Mit dem Klick buchen Sie verbindlich zu den genannten Bedingungen.", "By clicking you make a binding booking on the terms stated."),
        ("booking.public.acceptButton", "Verbindlich buchen", "Book now"),
        ("booking.public.payment", "Zahlung", "Payment"),
        ("booking.public.deposit", "Anzahlung", "Deposit"),
        ("booking.public.rest", "Rest", "Balance"),
        ("booking.public.totalAmount", "Gesamtbetrag", "Total amount"),
        ("booking.public.dueBy", "{0} bis {1}", "{0} by {1}"),
        ("booking.public.paid", "Bezahlt", "Paid"),
        ("booking.public.open", "Noch offen", "Outstanding"),
        ("booking.public.reference", "Verwendungszweck: {0}", "Payment reference: {0}"),
        ("booking.public.pdf", "Buchungsbestätigung (PDF)", "Booking confirmation (PDF)"),
        ("booking.public.checkinTitle", "Online-Check-in", "Online check-in"),
        ("booking.public.checkinThanks", "Danke! Ihr Check-in ist bei uns angekommen.", "Thank you! We have received your check-in."),
        ("booking.public.checkinDone", "Erledigt", "Done"),
        ("booking.public.arrivalAt", "– Ankunft {0}", "– arrival {0}"),
        ("booking.public.checkinPrompt", "Bitte vor der Anreise die Angaben aller Personen eintragen.", "Please enter the details of everyone before arrival."),
        ("booking.public.checkinChange", "Angaben ändern", "Change details"),
        ("booking.public.checkinNow", "Jetzt einchecken", "Check in now"),
        ("booking.public.directions", "Anfahrt", "Directions"),
        ("booking.public.access", "Zugang", "Access"),
        ("booking.public.wifi", "WLAN", "Wi-Fi"),
        ("booking.public.houseRules", "Hausregeln", "House rules"),
        ("booking.public.yourArrival", "Ihre Anreise", "Your arrival"),
        ("booking.public.guide", "Ihre Gästemappe", "Your guest guide"),
        ("booking.public.checkinDoneGuide", "Der Online-Check-in ist erledigt – danke! Ändern können Sie die Angaben über den Link aus unserer E-Mail.", "The online check-in is done – thank you! You can change the details through the link in our e-mail."),
        ("booking.public.guideText", "Anreise, Schlüsselübergabe, WLAN, Hausregeln und unsere Tipps für die Umgebung – Schritt für Schritt, auch auf dem Handy.", "Getting here, key handover, Wi-Fi, house rules and our tips for the area – step by step, on your phone too."),
        ("booking.public.guideOpen", "Gästemappe öffnen", "Open the guest guide"),
        ("booking.public.accessLater", "Den Zugang (Schlüssel/Code) und das WLAN finden Sie hier ab dem Tag vor Ihrer Anreise.", "You will find access (key/code) and Wi-Fi here from the day before your arrival."),
        ("booking.public.linkOnly", "Diese Seite ist nur über den Link in Ihrer E-Mail erreichbar. Fragen? Antworten Sie einfach auf unsere E-Mail.", "This page can only be reached through the link in your e-mail. Questions? Simply reply to our e-mail."),
        ("booking.public.checkinIntro", "Bitte für jede Person ausfüllen – wir sind gesetzlich verpflichtet, unsere Gäste zu melden. Die Angaben gehen nur an uns und werden nach der gesetzlichen Frist gelöscht.", "Please fill in for every person – we are required by law to register our guests. The details go to us only and are deleted after the legal period."),
        ("booking.public.backToBooking", "Zurück zur Buchung", "Back to the booking"),
        ("booking.block.request", "Buchungsanfrage", "Booking request"),
        ("booking.block.requestDesc", "Das Anfrageformular: Unterkunft, Zeitraum, Personen – der Preis erscheint sofort, die Anfrage merkt den Zeitraum vor.", "The request form: accommodation, dates, guests – the price shows at once, the request holds the dates."),
        ("booking.block.calendar", "Belegungskalender", "Availability calendar"),
        ("booking.block.calendarDesc", "Freie und belegte Nächte einer Unterkunft, zwei Monate zum Blättern. Steht das Anfrageformular auf derselben Seite, füllen zwei Klicks An- und Abreise.", "Free and taken nights of an accommodation, two months to browse. With the request form on the same page, two clicks fill arrival and departure."),
        ("booking.block.units", "Unterkünfte", "Accommodations"),
        ("booking.block.unitsDesc", "Alle buchbaren Unterkünfte als Karten mit Bild, Personen und „ab … € / Nacht“.", "All bookable accommodations as cards with picture, guests and “from … € / night”."),
        ("booking.block.heading", "Überschrift", "Heading"),
        ("booking.block.intro", "Einleitung", "Introduction"),
        ("booking.block.unit", "Unterkunft", "Accommodation"),
        ("booking.block.unitHelp", "Leer = der Gast wählt im Formular.", "Empty = the guest chooses in the form."),
        ("booking.block.months", "Monate zum Blättern", "Months to browse"),
        ("booking.block.monthsHelp", "Zu sehen sind zwei Monate nebeneinander (auf dem Handy einer), die Pfeile blättern weiter.", "Two months are shown side by side (one on a phone), the arrows browse on."),
        ("booking.block.link", "Ziel des Knopfs", "Button target"),
        ("booking.block.linkHelp", "Die Seite mit dem Anfrageformular, z. B. „/anfrage“ oder „#anfrage“ auf derselben Seite. Die Unterkunft wird vorausgewählt.", "The page with the request form, e.g. “/anfrage” or “#anfrage” on the same page. The accommodation is preselected."),
        ("booking.block.button", "Text des Knopfs", "Button text"),
        ("booking.block.requestHeading", "Jetzt anfragen", "Enquire now"),
        ("booking.block.noUnits", "Noch keine Unterkunft eingerichtet.", "No accommodation set up yet."),
        ("booking.block.upTo", "(bis {0} Personen)", "(up to {0} guests)"),
        ("booking.block.dates", "Anreise – Abreise", "Arrival – departure"),
        ("booking.block.pickDates", "Zeitraum wählen", "Choose dates"),
        ("booking.block.adults", "Erwachsene", "Adults"),
        ("booking.block.children", "Kinder", "Children"),
        ("booking.block.name", "Name", "Name"),
        ("booking.block.email", "E-Mail", "E-mail"),
        ("booking.block.phone", "Telefon", "Phone"),
        ("booking.block.message", "Nachricht (freiwillig)", "Message (optional)"),
        ("booking.block.consent", "Ich bin einverstanden, dass meine Angaben zur Bearbeitung der Anfrage gespeichert werden", "I agree that my details are stored to handle the request"),
        ("booking.block.privacy", "Datenschutz", "Privacy"),
        ("booking.block.submit", "Unverbindlich anfragen", "Send request (non-binding)"),
        ("booking.block.takenNote", "In diesem Zeitraum ist die Unterkunft leider belegt.", "Sorry, the accommodation is taken on these dates."),
        ("booking.block.night", "Nacht", "night"),
        ("booking.block.nights", "Nächte", "nights"),
        ("booking.block.occupancy", "Belegung", "Availability"),
        ("booking.block.occupancyOf", "Belegung – {0}", "Availability – {0}"),
        ("booking.block.prevMonth", "Vorheriger Monat", "Previous month"),
        ("booking.block.nextMonth", "Nächster Monat", "Next month"),
        ("booking.block.taken", "belegt", "taken"),
        ("booking.block.free", "frei", "free"),
        ("booking.block.legend", "Ein Tag steht für die Nacht ab diesem Tag – zwei Klicks wählen An- und Abreise.", "Each day stands for the night that starts on it – click arrival, then departure."),
        ("booking.block.unitsHeading", "Unsere Unterkünfte", "Our accommodations"),
        ("booking.block.enquire", "Anfragen", "Enquire"),
        ("booking.block.persons", "{0} Personen", "{0} guests"),
        ("booking.block.personsRange", "{0}–{1} Personen", "{0}–{1} guests"),
        ("booking.block.bedroom", "1 Schlafzimmer", "1 bedroom"),
        ("booking.block.bedrooms", "{0} Schlafzimmer", "{0} bedrooms"),
        ("booking.block.fromPerNight", "ab {0} / Nacht", "from {0} / night"),
        ("booking.checkin.f.first", "Vorname", "First name"),
        ("booking.checkin.f.last", "Nachname", "Last name"),
        ("booking.checkin.f.gender", "Geschlecht", "Gender"),
        ("booking.checkin.f.born", "Geburtsdatum", "Date of birth"),
        ("booking.checkin.f.birthplace", "Geburtsort", "Place of birth"),
        ("booking.checkin.f.nationality", "Staatsangehörigkeit", "Nationality"),
        ("booking.checkin.f.doc_type", "Ausweisart", "ID type"),
        ("booking.checkin.f.doc_no", "Ausweisnummer", "ID number"),
        ("booking.checkin.f.street", "Straße und Hausnummer", "Street and number"),
        ("booking.checkin.f.zip", "PLZ", "Postcode"),
        ("booking.checkin.f.city", "Wohnort", "City"),
        ("booking.checkin.f.res_country", "Wohnland", "Country of residence"),
        ("booking.checkin.opt.female", "weiblich", "female"),
        ("booking.checkin.opt.male", "männlich", "male"),
        ("booking.checkin.opt.diverse", "divers", "diverse"),
        ("booking.checkin.opt.idcard", "Personalausweis", "ID card"),
        ("booking.checkin.opt.passport", "Reisepass", "Passport"),
        ("booking.checkin.profile.simple", "Einfach (Name, Geburtsdatum, Staatsangehörigkeit)", "Simple (name, date of birth, nationality)"),
        ("booking.checkin.profile.hr", "Kroatien (eVisitor)", "Croatia (eVisitor)"),
        ("booking.checkin.profile.de", "Deutschland/Österreich (Meldeschein)", "Germany/Austria (registration form)"),
        ("booking.checkin.profile.it", "Italien (Alloggiati Web)", "Italy (Alloggiati Web)"),
        ("booking.checkin.group", "Check-in und Gästemails", "Check-in and guest mails"),
        ("booking.checkin.set.profile", "Meldedaten", "Registration data"),
        ("booking.checkin.set.auto", "nach dem Land des Objekts", "by the property's country"),
        ("booking.checkin.set.profileHelp", "Welche Angaben der Online-Check-in je Person verlangt.", "Which details the online check-in asks for each person."),
        ("booking.checkin.set.days", "Check-in-Link (Tage vor Anreise)", "Check-in link (days before arrival)"),
        ("booking.checkin.set.retention", "Meldedaten löschen nach (Monaten)", "Delete registration data after (months)"),
        ("booking.checkin.set.retentionHelp", "Gezählt ab der Abreise. Die Buchung bleibt, nur die Angaben der Personen werden gelöscht.", "Counted from departure. The booking stays, only the people's details are deleted."),
        ("booking.checkin.errMissing", "Bitte bei Person {0} „{1}“ angeben.", "Please give “{1}” for person {0}."),
        ("booking.checkin.errBorn", "Bitte bei Person {0} ein gültiges Geburtsdatum angeben.", "Please give a valid date of birth for person {0}."),
        ("booking.checkin.errChoose", "Bitte bei Person {0} „{1}“ auswählen.", "Please choose “{1}” for person {0}."),
        ("booking.checkin.person", "Person {0}", "Person {0}"),
        ("booking.checkin.mainGuest", "(Hauptgast)", "(main guest)"),
        ("booking.checkin.choose", "bitte wählen", "please choose"),
        ("booking.checkin.expectedArrival", "Voraussichtliche Ankunft", "Expected arrival"),
        ("booking.checkin.unclear", "noch unklar", "not sure yet"),
        ("booking.checkin.arr.1", "vor 14 Uhr (nach Absprache)", "before 2 pm (by arrangement)"),
        ("booking.checkin.arr.2", "14–16 Uhr", "2–4 pm"),
        ("booking.checkin.arr.3", "16–18 Uhr", "4–6 pm"),
        ("booking.checkin.arr.4", "18–20 Uhr", "6–8 pm"),
        ("booking.checkin.arr.5", "20–22 Uhr", "8–10 pm"),
        ("booking.checkin.arr.6", "nach 22 Uhr", "after 10 pm"),
        ("booking.checkin.travel", "Anreise mit (z. B. Auto mit Kennzeichen, Fähre, Flug)", "Travelling by (e.g. car with number plate, ferry, flight)"),
        ("booking.checkin.remember", "Für meinen nächsten Aufenthalt merken (sonst werden die Angaben nach der gesetzlichen Frist gelöscht).", "Remember for my next stay (otherwise the details are deleted after the legal period)."),
        ("booking.checkin.rememberNetwork", "Gemerkte Angaben stehen auch den anderen Häusern unseres Verbunds zur Verfügung.", "Remembered details are also available to the other houses of our federation."),
        ("booking.checkin.submit", "Check-in absenden", "Send check-in"),
        ("booking.checkin.unit", "Unterkunft", "Accommodation"),
        ("booking.checkin.booking", "Buchung", "Booking"),
        ("booking.checkin.personCol", "Person", "Person"),
        ("booking.checkin.form", "Meldeschein {0}", "Registration form {0}"),
        ("booking.checkin.formKicker", "Meldeschein · Gästeliste · Nr. {0}", "Registration form · guest list · no. {0}"),
        ("booking.checkin.property", "Objekt", "Property"),
        ("booking.checkin.persons", "Personen", "Guests"),
        ("booking.checkin.name", "Name", "Name"),
        ("booking.checkin.mainAddress", "Anschrift des Hauptgastes", "Main guest's address"),
        ("booking.checkin.placeDate", "Ort, Datum", "Place, date"),
        ("booking.checkin.signature", "Unterschrift des Gastes", "Guest's signature"),
    ];

    /// <summary>
    /// These rows cover cleaning lists, guest mail settings, calendar import errors under
    /// booking.ical, address checks under booking.net, federation errors, mail wording and the
    /// print template. booking.ical.clash fills four placeholders, {0} to {3}, in both languages,
    /// so its packed message must carry four arguments. With fewer, German falls back to the raw
    /// text. booking.print.page takes a page number and a page count. For example, 2 and 5 give
    /// "Seite 2 / 5" in German and "Page 2 / 5" in English.
    /// </summary>
    private static readonly (string Key, string De, string En)[] ServiceRows =
    [
        ("booking.clean.set.group", "Reinigung", "Cleaning"),
        ("booking.clean.set.cleaners", "Reinigung: Zuständige", "Cleaning: staff"),
        ("booking.clean.set.cleanersHelp", "Ein Name je Zeile (z. B. „Ana – 0385 91 123 456“). Erscheint in der Auswahl der Reinigungsliste.", "One name per line (e.g. “Ana – 0385 91 123 456”). Offered in the cleaning list."),
        ("booking.clean.booking", "Buchung {0}", "Booking {0}"),
        ("booking.clean.stay", "Aufenthalt", "Stay"),
        ("booking.clean.renewed", "Neue Kalender-Adresse erzeugt – die alte geht nicht mehr.", "New calendar address created – the old one no longer works."),
        ("booking.clean.assignee", "Zuständig", "Assigned to"),
        ("booking.clean.nobody", "– niemand –", "– nobody –"),
        ("booking.clean.done", "Erledigt", "Done"),
        ("booking.clean.doneBadge", "erledigt", "done"),
        ("booking.clean.undo", "Zurück", "Undo"),
        ("booking.clean.title", "Reinigung", "Cleaning"),
        ("booking.clean.asPdf", "Als PDF", "As PDF"),
        ("booking.clean.from", "Von", "From"),
        ("booking.clean.to", "Bis", "To"),
        ("booking.clean.show", "Anzeigen", "Show"),
        ("booking.clean.col.day", "Tag", "Day"),
        ("booking.clean.col.unit", "Einheit", "Unit"),
        ("booking.clean.col.departure", "Abreise", "Departure"),
        ("booking.clean.col.next", "Danach", "Next"),
        ("booking.clean.turnover", "Wechsel", "Changeover"),
        ("booking.clean.turnoverUntil", "Wechsel bis {0} Uhr", "Changeover by {0}"),
        ("booking.clean.turnoverParen", "(Wechsel)", "(changeover)"),
        ("booking.clean.today", "heute", "today"),
        ("booking.clean.persons", "{0} Pers.", "{0} ppl."),
        ("booking.clean.empty", "In diesem Zeitraum reist niemand ab.", "Nobody leaves in this period."),
        ("booking.clean.calendar", "Kalender für das Reinigungsteam", "Calendar for the cleaning team"),
        ("booking.clean.address", "Adresse", "Address"),
        ("booking.clean.calendarHelp", "Ohne Namen, zum Abonnieren im Handy-Kalender.", "Without names, to subscribe to in a phone calendar."),
        ("booking.clean.renew", "Neue Adresse erzeugen", "Create new address"),
        ("booking.clean.renewConfirm", "Die bisherige Kalender-Adresse geht danach nicht mehr. Fortfahren?", "The current calendar address will stop working. Continue?"),
        ("booking.clean.pdfTitle", "Reinigung {0} – {1}", "Cleaning {0} – {1}"),
        ("booking.clean.pdfKicker", "Reinigungsliste · {0} – {1}", "Cleaning list · {0} – {1}"),
        ("booking.clean.yes", "ja", "yes"),
        ("booking.clean.checklist", "Checkliste {0}", "Checklist {0}"),
        ("booking.clean.fileName", "Reinigung {0}", "Cleaning {0}"),
        ("booking.gm.set.checkin", "Mail mit Check-in-Link", "Mail with check-in link"),
        ("booking.gm.set.arrival", "Mail mit Zugang am Tag vor der Anreise", "Mail with access details the day before arrival"),
        ("booking.gm.set.departure", "Mail am Abreisetag", "Mail on departure day"),
        ("booking.gm.set.thanks", "Danke-Mail nach der Abreise", "Thank-you mail after departure"),
        ("booking.gm.set.review", "Link zur Bewertung", "Review link"),
        ("booking.gm.set.reviewHelp", "z. B. Ihr Google-Profil. Steht in der Danke-Mail; leer = ohne Bitte um Bewertung.", "e.g. your Google profile. Included in the thank-you mail; empty = no review request."),
        ("booking.ical.unitGone", "Die Einheit gibt es nicht mehr.", "The unit no longer exists."),
        ("booking.ical.tooBig", "Der Kalender ist größer als 2 MB.", "The calendar is larger than 2 MB."),
        ("booking.ical.noCalendar", "Unter der Adresse liegt kein Kalender (kein BEGIN:VCALENDAR).", "There is no calendar at this address (no BEGIN:VCALENDAR)."),
        ("booking.ical.timeout", "Keine Antwort innerhalb von 20 Sekunden.", "No answer within 20 seconds."),
        ("booking.ical.clash", "{0} {1}–{2} überschneidet sich mit {3}", "{0} {1}–{2} overlaps with {3}"),
        ("booking.ical.clashBooking", "Buchung {0}", "booking {0}"),
        ("booking.ical.clashBlock", "Sperre", "block"),
        ("booking.net.notPublic", "Die Adresse führt nicht ins öffentliche Internet.", "The address does not lead to the public internet."),
        ("booking.net.status", "Antwort {0}", "Response {0}"),
        ("booking.net.redirects", "Zu viele Weiterleitungen.", "Too many redirects."),
        ("booking.net.incomplete", "Das ist keine vollständige Adresse.", "That is not a complete address."),
        ("booking.net.httpsOnly", "Nur https-Adressen (die Portale liefern alle https).", "Only https addresses (all portals deliver https)."),
        ("booking.net.userInfo", "Die Adresse darf keinen Benutzernamen enthalten.", "The address must not contain a user name."),
        ("booking.fed.err.httpsOnly", "Die Zentrale muss über https erreichbar sein.", "The central site must be reachable over https."),
        ("booking.fed.err.noUrl", "Die Adresse der Zentrale fehlt (Einstellungen → Verbund).", "The central site's address is missing (Settings → Federation)."),
        ("booking.fed.err.noKey", "Der API-Schlüssel der Zentrale fehlt (Einstellungen → Verbund).", "The central site's API key is missing (Settings → Federation)."),
        ("booking.fed.err.tooBig", "Die Antwort der Zentrale ist zu groß.", "The central site's answer is too large."),
        ("booking.fed.err.notNorrero", "Die Zentrale antwortet nicht wie eine NorreRo-Seite mit dem Buchungs-Plugin.", "The central site does not answer like a NorreRo site with the booking plugin."),
        ("booking.fed.err.keyRefused", "Der API-Schlüssel wird von der Zentrale nicht angenommen.", "The central site does not accept the API key."),
        ("booking.fed.err.noRight", "Dem API-Schlüssel fehlt das Recht „Buchungen: Personendaten“.", "The API key lacks the right “Bookings: personal data”."),
        ("booking.fed.err.noPlugin", "Unter der Adresse gibt es kein Buchungs-Plugin (oder es ist abgeschaltet).", "There is no booking plugin at this address (or it is switched off)."),
        ("booking.fed.err.timeout", "Die Zentrale antwortet nicht (Zeitüberschreitung).", "The central site does not answer (timeout)."),
        ("booking.fed.err.noAnswer", "Die Zentrale antwortet nicht.", "The central site does not answer."),
        ("booking.mail.adult", "1 Erwachsener", "1 adult"),
        ("booking.mail.adults", "{0} Erwachsene", "{0} adults"),
        ("booking.mail.time", "{0} Uhr", "{0}"),
        ("booking.print.set.group", "Druckvorlage (PDF)", "Print template (PDF)"),
        ("booking.print.set.logo", "Logo", "Logo"),
        ("booking.print.set.logoHelp", "Oben links auf der Buchungsbestätigung. Leer = das Logo der Website.", "Top left on the booking confirmation. Empty = the website's logo."),
        ("booking.print.set.head", "Briefkopf (rechts oben)", "Letterhead (top right)"),
        ("booking.print.set.line", "Zeile", "Line"),
        ("booking.print.set.headHelp", "Die erste Zeile fett – z. B. Name, Anschrift, Telefon, E-Mail. Leer = Name der Website und ihre Adresse.", "The first line in bold – e.g. name, address, phone, e-mail. Empty = the website's name and address."),
        ("booking.print.set.foot", "Fußzeile", "Footer"),
        ("booking.print.set.footHelp", "Bis zu drei Zeilen unten, z. B. Bankverbindung, Steuernummer, Website.", "Up to three lines at the bottom, e.g. bank details, tax number, website."),
        ("booking.print.set.color", "Farbe", "Colour"),
        ("booking.print.set.colorHelp", "Titel, Überschriften und Linien.", "Title, headings and lines."),
        ("booking.print.title", "Buchungsbestätigung {0}", "Booking confirmation {0}"),
        ("booking.print.kicker", "Buchungsbestätigung · Nr. {0}", "Booking confirmation · No. {0}"),
        ("booking.print.accommodation", "Unterkunft", "Accommodation"),
        ("booking.print.guest", "Gast", "Guest"),
        ("booking.print.address", "Adresse", "Address"),
        ("booking.print.arrival", "Anreise", "Arrival"),
        ("booking.print.departure", "Abreise", "Departure"),
        ("booking.print.from", "ab {0} Uhr", "from {0}"),
        ("booking.print.until", "bis {0} Uhr", "by {0}"),
        ("booking.print.nights", "Nächte", "Nights"),
        ("booking.print.guests", "Gäste", "Guests"),
        ("booking.print.status", "Status", "Status"),
        ("booking.print.price", "Preis", "Price"),
        ("booking.print.item", "Posten", "Item"),
        ("booking.print.calc", "Berechnung", "Calculation"),
        ("booking.print.amount", "Betrag", "Amount"),
        ("booking.print.total", "Gesamt", "Total"),
        ("booking.print.payment", "Zahlung", "Payment"),
        ("booking.print.deposit", "Anzahlung", "Deposit"),
        ("booking.print.due", "fällig am {0}", "due on {0}"),
        ("booking.print.rest", "Restbetrag", "Balance"),
        ("booking.print.fullAmount", "Gesamtbetrag", "Total amount"),
        ("booking.print.paid", "Bereits bezahlt", "Already paid"),
        ("booking.print.open", "Noch offen", "Outstanding"),
        ("booking.print.reference", "Verwendungszweck: {0}", "Payment reference: {0}"),
        ("booking.print.asOf", "Stand: {0}", "As of: {0}"),
        ("booking.print.page", "Seite {0} / {1}", "Page {0} / {1}"),
    ];

    /// <summary>
    /// These rows cover portal-calendar settings under booking.ch and the channel-manager link
    /// under booking.rl. The two booking.attn rows at the end share the prefix of those in Core.
    /// Placing them here changes nothing, because lookup goes by key and the order of rows only
    /// matters for duplicate detection in ToDictionary. booking.rl.synced takes new, changed and
    /// cancelled counts. For example, 2, 1 and 0 read "Abgeglichen: 2 neu, 1 geändert, 0
    /// storniert.". In booking.rl.mapped, the quotes around {0} come from the text itself.
    /// </summary>
    private static readonly (string Key, string De, string En)[] ChannelRows =
    [
        ("booking.ch.group", "Kanäle", "Channels"),
        ("booking.ch.set.interval", "Portal-Kalender lesen alle", "Read portal calendars every"),
        ("booking.ch.set.intervalHelp", "Wie oft diese Seite die Kalender von Airbnb, Booking.com & Co. liest. Die Portale lesen den Kalender dieser Seite in ihrem eigenen Takt (Airbnb etwa alle 3 Stunden).", "How often this site reads the calendars of Airbnb, Booking.com & co. The portals read this site's calendar at their own pace (Airbnb about every 3 hours)."),
        ("booking.ch.set.min5", "5 Minuten", "5 minutes"),
        ("booking.ch.set.min15", "15 Minuten", "15 minutes"),
        ("booking.ch.set.min30", "30 Minuten", "30 minutes"),
        ("booking.ch.set.min60", "60 Minuten", "60 minutes"),
        ("booking.ch.paceAirbnb", "Airbnb liest den Kalender dieser Seite etwa alle 3 Stunden.", "Airbnb reads this site's calendar about every 3 hours."),
        ("booking.ch.paceBooking", "Booking.com liest den Kalender dieser Seite etwa alle 1–4 Stunden.", "Booking.com reads this site's calendar about every 1–4 hours."),
        ("booking.ch.paceVrbo", "Vrbo liest den Kalender dieser Seite in eigenem Takt (meist stündlich).", "Vrbo reads this site's calendar at its own pace (mostly hourly)."),
        ("booking.ch.readAllButton", "Alle jetzt lesen", "Read all now"),
        ("booking.ch.readAll", "{0} Kalender gelesen.", "{0} calendars read."),
        ("booking.ch.readAllFailed", "{0} Kalender gelesen, {1} mit Fehler.", "{0} calendars read, {1} with an error."),
        ("booking.ch.emptyKept", "Leer gelesen – Belegungen bleiben vorerst (eine Stunde, oder bis „Jetzt lesen“)", "Read empty – booked periods kept for now (an hour, or until “Read now”)"),
        ("booking.ch.changedAt", "geändert {0}", "changed {0}"),
        ("booking.ch.rentlioIsSource", "Diese Einheit ist mit Rentlio verbunden: Buchungen der Portale kommen von dort. Die Portal-Kalender hier sind dann überflüssig und melden jede Buchung als Überschneidung – am besten entfernen.", "This unit is connected to Rentlio: the portals' bookings come from there. The portal calendars here are then redundant and report every booking as an overlap – best remove them."),
        ("booking.rl.nav", "Rentlio", "Rentlio"),
        ("booking.rl.set.key", "Rentlio: API-Schlüssel", "Rentlio: API key"),
        ("booking.rl.set.keyHelp", "Aus Rentlio (Einstellungen → Entwickler). Leer = keine Verbindung. Die Zuordnung der Einheiten steht unter Buchungen → Kanäle → Rentlio.", "From Rentlio (settings → developers). Empty = no connection. Units are mapped under Bookings → Channels → Rentlio."),
        ("booking.rl.set.readOnly", "Rentlio: nur lesen", "Rentlio: read only"),
        ("booking.rl.set.readOnlyHelp", "Reservierungen aus Rentlio übernehmen, aber nichts an Rentlio schicken – zum Ausprobieren.", "Take reservations from Rentlio but send nothing to Rentlio – for trying it out."),
        ("booking.rl.set.url", "Rentlio: Adresse der API", "Rentlio: API address"),
        ("booking.rl.notConnected", "Nicht verbunden", "Not connected"),
        ("booking.rl.intro", "Rentlio ist ein Channel-Manager: Er ist mit Booking.com und Airbnb verbunden, diese Seite spricht mit Rentlio. Dann kommen Portal-Buchungen hier als echte Buchungen an (mit Gast und Preis), und was hier gebucht wird, schließt die Portale in Sekunden statt Stunden. Dazu den API-Schlüssel aus Rentlio eintragen.", "Rentlio is a channel manager: it is connected to Booking.com and Airbnb, and this site talks to Rentlio. Portal bookings then arrive here as real bookings (with guest and price), and what is booked here closes the portals within seconds instead of hours. Enter the API key from Rentlio to start."),
        ("booking.rl.enterKey", "API-Schlüssel eintragen", "Enter API key"),
        ("booking.rl.settings", "Einstellungen", "Settings"),
        ("booking.rl.connection", "Verbindung", "Connection"),
        ("booking.rl.lastRun", "Zuletzt abgeglichen", "Last synced"),
        ("booking.rl.never", "noch nie", "never"),
        ("booking.rl.lastError", "Letzter Abgleich fehlgeschlagen: {0}", "Last sync failed: {0}"),
        ("booking.rl.readOnlyOn", "Nur lesen ist an: diese Seite schickt nichts an Rentlio.", "Read only is on: this site sends nothing to Rentlio."),
        ("booking.rl.webhookUrl", "Webhook-Adresse", "Webhook address"),
        ("booking.rl.webhookToken", "Webhook-Token", "Webhook token"),
        ("booking.rl.webhookHelp", "In Rentlio unter Einstellungen → Entwickler → Webhooks diese Adresse und dieses Token eintragen – dann kommt jede Buchung sofort. Ohne Webhook holt diese Seite alle 10 Minuten nach.", "In Rentlio, enter this address and this token under settings → developers → webhooks – then every booking arrives at once. Without a webhook this site catches up every 10 minutes."),
        ("booking.rl.syncNow", "Jetzt abgleichen", "Sync now"),
        ("booking.rl.probe", "Verbindung prüfen", "Check connection"),
        ("booking.rl.renewToken", "Neues Token", "New token"),
        ("booking.rl.renewTokenConfirm", "Die bisherige Webhook-Adresse geht danach nicht mehr – in Rentlio muss die neue eingetragen werden. Fortfahren?", "The current webhook address will stop working – the new one must be entered in Rentlio. Continue?"),
        ("booking.rl.tokenRenewed", "Neues Webhook-Token erzeugt – bitte in Rentlio eintragen.", "New webhook token created – please enter it in Rentlio."),
        ("booking.rl.probeOk", "Verbindung steht – Objekte in Rentlio: {0}.", "Connected – properties in Rentlio: {0}."),
        ("booking.rl.synced", "Abgeglichen: {0} neu, {1} geändert, {2} storniert.", "Synced: {0} new, {1} changed, {2} cancelled."),
        ("booking.rl.syncFailed", "Abgleich fehlgeschlagen: {0}", "Sync failed: {0}"),
        ("booking.rl.mapping", "Einheiten zuordnen", "Map units"),
        ("booking.rl.colType", "Rentlio-Unit-Type", "Rentlio unit type"),
        ("booking.rl.none", "– nicht verbunden –", "– not connected –"),
        ("booking.rl.map", "Speichern", "Save"),
        ("booking.rl.mapped", "„{0}“ ist mit Rentlio verbunden.", "“{0}” is connected to Rentlio."),
        ("booking.rl.unmapped", "„{0}“ ist nicht mehr mit Rentlio verbunden.", "“{0}” is no longer connected to Rentlio."),
        ("booking.rl.notMapped", "nicht verbunden", "not connected"),
        ("booking.rl.notPushed", "noch nicht gesendet", "not sent yet"),
        ("booking.rl.pushedAt", "gesendet {0}", "sent {0}"),
        ("booking.rl.closedDays", "{0} Tage in Rentlio geschlossen", "{0} days closed in Rentlio"),
        ("booking.rl.noUnits", "Noch keine aktive Einheit.", "No active unit yet."),
        ("booking.rl.typesFailed", "Rentlio hat die Unit-Types nicht geliefert: {0}", "Rentlio did not return the unit types: {0}"),
        ("booking.rl.mappingHelp", "Je Einheit genau ein Unit-Type – das „ganze Haus“ ist ein eigener. Belegte Nächte schließen den Unit-Type in Rentlio (Stopp-Verkauf); geöffnet wird nur, was diese Seite selbst geschlossen hat.", "Exactly one unit type per unit – the “whole house” is one of its own. Taken nights close the unit type in Rentlio (stop sell); only what this site closed itself is ever opened."),
        ("booking.rl.badge", "{0} · Rentlio", "{0} · Rentlio"),
        ("booking.rl.changeThere", "Diese Buchung kam über Rentlio: ändern oder stornieren in Rentlio – hier folgt sie von selbst.", "This booking came through Rentlio: change or cancel it in Rentlio – it follows here by itself."),
        ("booking.rl.err.changeThere", "Diese Buchung kam über Rentlio und wird dort geändert oder storniert.", "This booking came through Rentlio and is changed or cancelled there."),
        ("booking.rl.err.noKey", "Kein Rentlio-API-Schlüssel eingetragen.", "No Rentlio API key entered."),
        ("booking.rl.err.noKeyShort", "Erst den API-Schlüssel eintragen.", "Enter the API key first."),
        ("booking.rl.err.keyRefused", "Rentlio hat den API-Schlüssel abgelehnt.", "Rentlio refused the API key."),
        ("booking.rl.err.rate", "Rentlio meldet zu viele Anfragen – der nächste Lauf versucht es wieder.", "Rentlio reports too many requests – the next run tries again."),
        ("booking.rl.err.timeout", "Rentlio hat nicht innerhalb von 20 Sekunden geantwortet.", "Rentlio did not answer within 20 seconds."),
        ("booking.rl.err.tooBig", "Die Antwort von Rentlio ist zu groß.", "Rentlio's answer is too large."),
        ("booking.rl.err.typeTaken", "Dieser Unit-Type gehört schon zu „{0}“.", "This unit type already belongs to “{0}”."),
        ("booking.rl.err.noType", "Rentlio kennt den Unit-Type {0} nicht.", "Rentlio does not know unit type {0}."),
        ("booking.rl.err.notReopened", "Zuordnung gelöst, aber die geschlossenen Tage konnten in Rentlio nicht geöffnet werden ({0}) – bitte dort prüfen.", "Mapping removed, but the closed days could not be opened in Rentlio ({0}) – please check there."),
        ("booking.attn.rentlioFailed", "Rentlio-Abgleich fehlgeschlagen", "Rentlio sync failed"),
        ("booking.attn.rentlioPush", "Rentlio: Belegung von „{0}“ nicht gesendet", "Rentlio: occupancy of “{0}” not sent"),
    ];
}
