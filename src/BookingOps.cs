/*
 * Exposes the booking plugin's admin operations as named specs with handlers, which Register binds
 * on an IPluginBuilder. Every handler turns its JSON arguments into a JsonObject answer built by
 * Answer. Read handlers assemble JSON from BookingStore, BookingFlow and BookingPayments. Write
 * handlers validate input in a *Values helper, write through the store, and attach an undo record
 * that names a remove or restore operation together with the arguments it needs. The input readers
 * (Str, Flag, Whole, Cents, Day) throw Refused, and Guard turns that and network, timeout and
 * availability errors into a failed answer. The restore handlers read exactly the shapes produced
 * by HouseJson, UnitJson, SeasonJson and FeeJson, so each shape and its parser must change
 * together.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Die Betriebsoperationen des Buchungs-Plugins: Objekte, Einheiten, Saisons,
/// Gebühren, Preisprüfung, Anfragen/Buchungen und Kanäle.
///
/// Alle Beträge gehen in ganzen Cent (153000 = 1.530,00 €), immer in der
/// Währung des Plugins; jedes Datum geht als JJJJ-MM-TT ein und aus.
///
/// Schreibende Werkzeuge tragen in `undo` die Gegen-Operation, die etwas
/// rückgängig macht: aus `house.create` kommt `house.remove`, Änderungen
/// kommen mit dem alten Stand (`house.restore`), Saison und Gebühr genauso.
///
/// Fehler kommen als Fehlschlag mit deutschem Satz zurück (`failed` +
/// `message`) und lassen das Haus unberührt.
/// </summary>
internal static partial class BookingOps
{
    /// <summary>
    /// Every operation name that an undo record can carry (house.remove, house.restore,
    /// unit.remove, unit.restore, season.remove, season.restore, fee.remove, fee.restore,
    /// channel.restore) is bound here or in RegisterChannels. Each write's undo therefore points at
    /// an operation this class handles.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        b.Operation(HouseList, HouseListAsync);
        b.Operation(HouseRead, HouseReadAsync);
        b.Operation(HouseCreate, HouseCreateAsync);
        b.Operation(HouseUpdate, HouseUpdateAsync);
        b.Operation(HouseRemove, HouseRemoveAsync);
        b.Operation(HouseRestore, HouseRestoreAsync);
        b.Operation(UnitList, UnitListAsync);
        b.Operation(UnitRead, UnitReadAsync);
        b.Operation(UnitCreate, UnitCreateAsync);
        b.Operation(UnitUpdate, UnitUpdateAsync);
        b.Operation(UnitRemove, UnitRemoveAsync);
        b.Operation(UnitRestore, UnitRestoreAsync);
        b.Operation(SeasonList, SeasonListAsync);
        b.Operation(SeasonCreate, SeasonCreateAsync);
        b.Operation(SeasonUpdate, SeasonUpdateAsync);
        b.Operation(SeasonDelete, SeasonDeleteAsync);
        b.Operation(SeasonRemove, SeasonRemoveAsync);
        b.Operation(SeasonRestore, SeasonRestoreAsync);
        b.Operation(FeeList, FeeListAsync);
        b.Operation(FeeCreate, FeeCreateAsync);
        b.Operation(FeeUpdate, FeeUpdateAsync);
        b.Operation(FeeDelete, FeeDeleteAsync);
        b.Operation(FeeRemove, FeeRemoveAsync);
        b.Operation(FeeRestore, FeeRestoreAsync);
        b.Operation(PriceCheck, PriceCheckAsync);
        b.Operation(StayList, StayListAsync);
        b.Operation(StayRead, StayReadAsync);
        b.Operation(StayMove, StayMoveAsync);
        RegisterChannels(b);
    }

    // ------------------------- Operationen -------------------------------

    public static readonly PluginOperationSpec HouseList = new(
        "house.list",
        "Objekte (Ferienh\u00e4user, Villen) auflisten: id, Name, slug, Adresse, Land, Check-in/-out, Anzahl Einheiten.",
        "{}",
        false, false, false);

    /// <summary>
    /// The house key takes a numeric id or a slug, and HouseAsync also matches the name.
    /// HouseReadAsync falls back to the key id when house is absent, and to the only house when
    /// both are absent.
    /// </summary>
    public static readonly PluginOperationSpec HouseRead = new(
        "house.read",
        "Ein Objekt vollst\u00e4ndig lesen, mit seinen Einheiten, Saisons und Geb\u00fchren. Ohne Angabe: das einzige Objekt.",
        "{\"house\"?: 1 oder \"villa-slug\"}",
        false, false, false);

    public static readonly PluginOperationSpec HouseCreate = new(
        "house.create",
        "Neues Objekt anlegen. country: L\u00e4ndercode (HR, DE, AT, IT, ES, PT, FR, GR, SI, ME, CH, NL, DK) \u2014 bestimmt die Meldefelder beim Check-in. description ist intern; directions (Anfahrt), house_rules (Hausordnung), checkout_info (Abreise) sehen die G\u00e4ste.",
        "{\"name\": \"Haus Seerose\", \"address\"?: \"…\", \"country\"?: \"HR\", \"check_in\"?: \"15:00\", \"check_out\"?: \"10:00\", \"description\"?, \"directions\"?, \"house_rules\"?, \"checkout_info\"?, \"sort\"?: 0}",
        true, false, false);

    /// <summary>
    /// HouseValues never writes a slug, which is what keeps the slug fixed after creation.
    /// </summary>
    public static readonly PluginOperationSpec HouseUpdate = new(
        "house.update",
        "Ein Objekt ändern; nicht genannte Felder bleiben (der slug bleibt immer).",
        "{\"house\": 1, \"name\"?, \"address\"?, \"country\"?, \"check_in\"?, \"check_out\"?, \"description\"?, \"directions\"?, \"house_rules\"?, \"checkout_info\"?, \"sort\"?}",
        true, false, false);

    public static readonly PluginOperationSpec UnitList = new(
        "unit.list",
        "Buchbare Einheiten (Apartment, Zimmer, ganzes Haus) auflisten: id, Objekt, Name, slug, Personen (Standard/max.), Grundpreis je Nacht in Cent, Mindestnächte, aktiv, enthaltene Einheiten.",
        "{\"house\"?: 1, \"includeInactive\"?: true}",
        false, false, false);

    public static readonly PluginOperationSpec UnitRead = new(
        "unit.read",
        "Eine Einheit vollst\u00e4ndig lesen, mit ihren Saisonpreisen.",
        "{\"unit\": 3 oder \"apartment-slug\"}",
        false, false, false);

    /// <summary>
    /// UnitValuesAsync enforces that contains ids belong to the same house and that those units
    /// contain nothing themselves.
    /// </summary>
    public static readonly PluginOperationSpec UnitCreate = new(
        "unit.create",
        "Neue Einheit anlegen. Beträge in Cent: base_price_cents = Preis je Nacht außerhalb jeder Saison, extra_person_cents = Aufschlag je Person und Nacht über guests_std. image: url aus der Mediathek (/uploads/…) oder https. contains: ids der Einheiten desselben Objekts, aus denen ein „ganzes Haus“ besteht (es belegt sie mit). buffer_days: Reinigungstage zwischen zwei Aufenthalten.",
        "{\"house\": 1, \"name\": \"Apartment Meerblick\", \"slug\"?, \"description\"?, \"image\"?: \"/uploads/…\", \"bedrooms\"?: 1, \"guests_std\"?: 2, \"guests_max\"?: 4, \"base_price_cents\": 8000, \"base_min_nights\"?: 1, \"extra_person_cents\"?: 0, \"buffer_days\"?: 0, \"contains\"?: [2, 3], \"checklist\"?: \"Reinigungsliste\", \"sort\"?: 0, \"active\"?: true}",
        true, false, false);

    public static readonly PluginOperationSpec UnitUpdate = new(
        "unit.update",
        "Eine Einheit ändern; nicht genannte Felder bleiben. active: false nimmt sie aus der Buchung (gelöscht wird nie).",
        "{\"unit\": 3, \"name\"?, \"slug\"?, \"house\"?, \"description\"?, \"image\"?, \"bedrooms\"?, \"guests_std\"?, \"guests_max\"?, \"base_price_cents\"?, \"base_min_nights\"?, \"extra_person_cents\"?, \"buffer_days\"?, \"contains\"?: [], \"checklist\"?, \"sort\"?, \"active\"?: false}",
        true, false, false);

    public static readonly PluginOperationSpec SeasonList = new(
        "season.list",
        "Saisons eines Objekts (ohne house: aller Objekte) mit der Preistabelle: je Einheit Preis je Nacht, Mindestnächte, Anreisetage (1 = Montag … 7 = Sonntag), Wochenpreis, Personenaufschlag — alles in Cent.",
        "{\"house\"?: 1}",
        false, false, false);

    public static readonly PluginOperationSpec SeasonCreate = new(
        "season.create",
        "Neue Saison anlegen, optional gleich mit den Preisen je Einheit. from/to: erste und letzte NACHT (einschließlich). Überlappen erlaubt: der höhere rank gewinnt (Silvester in der Nebensaison). rates: je Einheit (id oder slug) price_cents je Nacht, min_nights, arrival_days ([6] = nur Samstag, [] = jeder Tag), week_price_cents (Preis für 7 Nächte, 0 = keiner), extra_person_cents. Mindestnächte und Anreisetage gelten nach der Saison der ANREISE-Nacht.",
        "{\"house\": 1, \"name\": \"Hauptsaison\", \"from\": \"2027-07-01\", \"to\": \"2027-08-31\", \"rank\"?: 2, \"color\"?: \"#2563eb\", \"rates\"?: [{\"unit\": 3, \"price_cents\": 20000, \"min_nights\"?: 7, \"arrival_days\"?: [6], \"week_price_cents\"?: 130000, \"extra_person_cents\"?: 2000}]}",
        true, false, false);

    /// <summary>
    /// The rule that price_cents: null removes a rate is carried out in RateChanges, which tells an
    /// explicit null apart from an absent key.
    /// </summary>
    public static readonly PluginOperationSpec SeasonUpdate = new(
        "season.update",
        "Eine Saison ändern; nicht genannte Felder bleiben. rates ändert nur die genannten Einheiten (nicht genannte Felder einer Rate bleiben); price_cents: null entfernt die Rate, dann gilt der Grundpreis der Einheit.",
        "{\"season\": 5, \"name\"?, \"from\"?, \"to\"?, \"rank\"?, \"color\"?, \"rates\"?: [{\"unit\": 3, \"price_cents\"?: 21000, \"min_nights\"?, \"arrival_days\"?, \"week_price_cents\"?, \"extra_person_cents\"?}]}",
        true, false, false);

    public static readonly PluginOperationSpec SeasonDelete = new(
        "season.delete",
        "Eine Saison samt ihren Preisen löschen (gebuchte Aufenthalte behalten ihre Rechnung).",
        "{\"season\": 5}",
        true, false, false);

    public static readonly PluginOperationSpec FeeList = new(
        "fee.list",
        "Gebühren und Kurtaxe eines Objekts (ohne house: aller Objekte): Betrag in Cent, per (stay = je Aufenthalt, night = je Nacht, person = je Person, person_night = je Person und Nacht), Einheit (0 = alle), wählbar, Kurtaxe, Kinder (full/half/free).",
        "{\"house\"?: 1}",
        false, false, false);

    public static readonly PluginOperationSpec FeeCreate = new(
        "fee.create",
        "Neue Gebühr (Endreinigung, Bettwäsche, Haustier …) oder Kurtaxe (tourist_tax: true) anlegen. optional: nur wenn der Gast sie wählt. children: wie Kinder zählen (full, half, free). unit: 0 = alle Einheiten des Objekts.",
        "{\"house\": 1, \"name\": \"Endreinigung\", \"amount_cents\": 6000, \"per\"?: \"stay|night|person|person_night\", \"unit\"?: 0, \"optional\"?: false, \"tourist_tax\"?: false, \"children\"?: \"full\", \"sort\"?: 0}",
        true, false, false);

    public static readonly PluginOperationSpec FeeUpdate = new(
        "fee.update",
        "Eine Gebühr ändern; nicht genannte Felder bleiben.",
        "{\"fee\": 7, \"name\"?, \"amount_cents\"?, \"per\"?, \"unit\"?, \"optional\"?, \"tourist_tax\"?, \"children\"?, \"sort\"?}",
        true, false, false);

    public static readonly PluginOperationSpec FeeDelete = new(
        "fee.delete",
        "Eine Gebühr löschen (gebuchte Aufenthalte behalten ihre Rechnung).",
        "{\"fee\": 7}",
        true, false, false);

    public static readonly PluginOperationSpec PriceCheck = new(
        "price.check",
        "Preis und Verfügbarkeit eines Aufenthalts berechnen — dieselbe Rechnung, die ein Gast bekommt (Zeilen, Summe in Cent, Gründe, wenn er nicht passt). Schreibt nichts. extras: ids wählbarer Gebühren.",
        "{\"unit\": 3 oder \"apartment-slug\", \"arrival\": \"2027-07-03\", \"departure\": \"2027-07-10\", \"adults\"?: 2, \"children\"?: 0, \"extras\"?: [9]}",
        false, false, false);

    /// <summary>
    /// The remove and restore specs are the targets of undo records and differ from the others by
    /// the third flag. Their example is empty because their arguments are the args object that the
    /// matching create, update or delete puts into its undo.
    /// </summary>
    public static readonly PluginOperationSpec HouseRemove = new(
        "house.remove",
        "Entfernt ein eben angelegtes Objekt (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec HouseRestore = new(
        "house.restore",
        "Stellt ein Objekt wieder her (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec UnitRemove = new(
        "unit.remove",
        "Entfernt eine eben angelegte Einheit (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec UnitRestore = new(
        "unit.restore",
        "Stellt eine Einheit wieder her (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec SeasonRemove = new(
        "season.remove",
        "Entfernt eine eben angelegte Saison (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec SeasonRestore = new(
        "season.restore",
        "Stellt eine Saison mit ihren Preisen wieder her (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec FeeRemove = new(
        "fee.remove",
        "Entfernt eine eben angelegte Gebühr (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec FeeRestore = new(
        "fee.restore",
        "Stellt eine Gebühr wieder her (Rückgängig).",
        "{}",
        true, false, true);

    public static readonly PluginOperationSpec ChannelList = new(
        "channel.list",
        "Kanäle auflisten: die eingelesenen Portal-Kalender (iCal) je Einheit mit Stand (zuletzt gelesen, zuletzt geändert, Fehler, Zahl der Belegungen, Überschneidungen, „leer gelesen – Belegungen bleiben“) und die Rentlio-Anbindung (verbunden, letzter Abgleich, Fehler, Zuordnung Einheit → Rentlio-Unit-Type, Zahl der in Rentlio geschlossenen Tage). Adressen nur als Hostname.",
        "{}",
        false, false, false);

    public static readonly PluginOperationSpec ChannelSync = new(
        "channel.sync",
        "Kanäle jetzt abgleichen statt auf den nächsten Lauf zu warten: feed = einen Portal-Kalender lesen, all: true = alle Portal-Kalender, rentlio: true = Reservierungen aus Rentlio übernehmen und die Belegung an Rentlio schicken. Ohne Angabe: alles. Nicht rückgängig zu machen (es übernimmt nur, was die Portale sagen).",
        "{\"feed\"?: 4, \"all\"?: true, \"rentlio\"?: true}",
        true, false, false);

    public static readonly PluginOperationSpec ChannelTypes = new(
        "channel.types",
        "Die Unit-Types des verbundenen Rentlio-Kontos auflisten (Objekt, id, Name, max. Personen) — die Auswahl für channel.map.",
        "{}",
        false, false, false);

    public static readonly PluginOperationSpec ChannelMap = new(
        "channel.map",
        "Eine Einheit einem Rentlio-Unit-Type zuordnen (type: id aus channel.types) oder die Zuordnung lösen (type: null). Danach kommen Rentlio-Reservierungen dieses Unit-Types als Buchungen dieser Einheit herein, und belegte Nächte schließen ihn in Rentlio (und damit auf Booking.com/Airbnb). Ein Unit-Type gehört zu höchstens einer Einheit; „ganzes Haus“ ist ein eigener Unit-Type. Lösen öffnet in Rentlio wieder, was diese Seite dort geschlossen hatte.",
        "{\"unit\": 3 oder \"apartment-slug\", \"type\": 12345 oder null}",
        true, false, false);

    public static readonly PluginOperationSpec ChannelRestore = new(
        "channel.restore",
        "Stellt die vorige Rentlio-Zuordnung einer Einheit wieder her (Rückgängig).",
        "{}",
        true, false, true);

    /// <summary>
    /// stay.list, stay.read and stay.move are the only specs here with the second flag set.
    /// </summary>
    public static readonly PluginOperationSpec StayList = new(
        "stay.list",
        "Anfragen und Buchungen auflisten (nach Anreise): id, Nummer, Status (request = Anfrage, offer = Angebot verschickt, confirmed = gebucht, declined, expired, cancelled), Einheit, Anreise, Abreise, Personen, Betrag und bezahlt in Cent, Gast (Name, E-Mail), Quelle. open: nur offene (Anfrage/Angebot); from/to: Aufenthalte, die den Zeitraum berühren.",
        "{\"status\"?: \"request\" oder [\"request\",\"offer\"], \"open\"?: true, \"from\"?: \"2027-07-01\", \"to\"?: \"2027-08-31\", \"unit\"?: 3, \"search\"?: \"Name, E-Mail oder Nummer\", \"limit\"?: 50}",
        false, true, false);

    public static readonly PluginOperationSpec StayRead = new(
        "stay.read",
        "Eine Anfrage oder Buchung vollständig lesen: Rechnung (Zeilen in Cent), Gast mit Telefon und Nachricht, interne Notiz, Fristen, Zahlungen und Zahlungsplan, Verlauf. Ohne Meldedaten der Reisenden.",
        "{\"stay\": 12} oder {\"number\": \"2027-0004\"}",
        false, true, false);

    public static readonly PluginOperationSpec StayMove = new(
        "stay.move",
        "Eine Anfrage oder Buchung weiterschalten (wie die Knöpfe im Admin): to = offer (Angebot, optional adjust_cents als Rabatt < 0 oder Aufschlag > 0 mit adjust_text, gültig valid_days Tage — schickt dem Gast IMMER die Angebotsmail mit seinem Link), confirmed (bestätigen), declined (ablehnen, reason), cancelled (eine Buchung stornieren, reason; gibt die Nächte frei). Bei confirmed/declined/cancelled geht eine Mail an den Gast NUR mit notify: true. Erlaubt: Anfrage → Angebot/bestätigt/abgelehnt/storniert, Angebot → bestätigt/abgelehnt/storniert, bestätigt → storniert. Nicht rückgängig zu machen.",
        "{\"stay\": 12 oder \"number\": \"2027-0004\", \"to\": \"offer|confirmed|declined|cancelled\", \"notify\"?: false, \"reason\"?: \"…\", \"adjust_cents\"?: -5000, \"adjust_text\"?: \"Stammgast-Rabatt\", \"valid_days\"?: 3}",
        true, true, false);

    /// <summary>
    /// The status values used in this class are applied, failed, skipped, skipped-exists, unchanged
    /// and ok. When data or undo is null, the key is left out entirely rather than written as JSON
    /// null.
    /// </summary>
    private static JsonObject Answer(
        string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        var o = new JsonObject { ["status"] = status, ["message"] = message };
        if (data is not null) o["data"] = data;
        if (undo is not null) o["undo"] = undo;
        return o;
    }

    /// <summary>
    /// An undo record is the name of another registered operation plus the arguments to pass to it.
    /// The restore handlers parse exactly these args, so the JSON passed here is the contract
    /// between a write and its reversal.
    /// </summary>
    private static JsonObject Undo(string name, JsonNode args)
        => new() { ["name"] = name, ["args"] = args };

    /// <summary>
    /// Non-object arguments (null, an array, a bare value) become an empty object, so every reader
    /// can look up keys without null checks. A required field that is then missing surfaces as
    /// Refused or a failed answer.
    /// </summary>
    private static JsonObject Args(JsonNode? args)
        => args as JsonObject ?? new JsonObject();

    /// <summary>
    /// A JSON string is returned as is, and any other JSON scalar as its ToString text, so the
    /// number 3 reads as "3" and true as "true". Objects, arrays, JSON null and missing keys give
    /// null, which lets callers accept ids as numbers or as text.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToString() : null;

    /// <summary>
    /// Only a real JSON boolean counts. The string "true" or the number 1 give null, which callers
    /// either treat as absent or refuse.
    /// </summary>
    private static bool? Flag(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// Eine ganze Zahl aus der Operation: als Zahl 178 oder als Text „178“.
    /// Fehlt das Feld, ist das Ergebnis null; alles andere wird abgelehnt.
    /// </summary>
    private static long? Whole(JsonObject o, string key)
    {
        // A key that is present but holds JSON null is treated like a missing key. Args built from
        // nullable values, such as a null type in a channel undo, therefore read back as null.
        if (!o.TryGetPropertyValue(key, out var raw) || raw is null) return null;
        if (raw is JsonValue v)
        {
            // The readers go from narrow to wide: long first, then int, then a double only if it
            // has no fraction and stays below 1e15 in magnitude. So 178.0 becomes 178, while 12.5
            // or 1e20 fall through to the refusal.
            if (v.TryGetValue<long>(out var l)) return l;
            if (v.TryGetValue<int>(out var i)) return i;
            if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < 1e15) return (long)d;
            // Text is trimmed and may carry a leading sign, but no thousands separators or
            // decimals. " -3 " gives -3, while "1.000" and "12,5" are refused.
            if (v.TryGetValue<string>(out var s) && long.TryParse(s.Trim(),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }
        // This is reached for arrays, objects, booleans and unparseable text alike. The key name
        // opens the message so the caller sees which field was wrong.
        throw new Refused(key + " muss eine ganze Zahl sein.");
    }

    /// <summary>
    /// Out-of-range numbers are clamped, not refused: limit 9999 becomes 500 and sort -5000 becomes
    /// -999. The clamp runs on the long before the int cast, so very large inputs cannot wrap
    /// around.
    /// </summary>
    private static int? IntIn(JsonObject o, string key, int min, int max)
        => Whole(o, key) is { } w ? (int)Math.Clamp(w, min, max) : null;

    /// <summary>
    /// Zero is accepted and negatives are refused. A missing field stays null so callers can fall
    /// back to an existing value or a default.
    /// </summary>
    private static long? Cents(JsonObject o, string key)
        => Whole(o, key) is not { } w ? null : w >= 0 ? w : throw new Refused(key + " darf nicht negativ sein (ganze Cent).");

    /// <summary>
    /// Carriage returns are stripped before B.Clip sees the text. A missing key stays null, so the
    /// field is left unchanged, while an empty string is kept and written.
    /// </summary>
    private static string? Text(JsonObject o, string key, int max)
    {
        var s = Str(o, key);
        return s is null ? null : B.Clip(s.Replace("\r", ""), max);
    }

    /// <summary>
    /// Eine Bild-Adresse: aus der Mediathek (/uploads/…) oder eine https-Adresse.
    /// Leer entfernt das Bild.
    /// </summary>
    private static string Image(string? url)
    {
        // A missing or blank url becomes the empty string, which the caller writes to clear the
        // image. unit.update with image: null therefore removes the image too.
        url = (url ?? "").Trim();
        if (url.Length == 0) return "";
        if (url.StartsWith("/uploads/", StringComparison.Ordinal) && !url.Contains(".."))
            return B.Clip(url, 500);
        if (url.StartsWith("https://", StringComparison.Ordinal))
            return B.Clip(url, 500);
        throw new Refused("image muss ein Bild aus der Mediathek (/uploads/…) oder eine https-Adresse sein.");
    }

    /// <summary>Ein Datum, als Text verlangt: JJJJ-MM-TT.</summary>
    private static string Day(JsonObject o, string key)
        => B.Day(Str(o, key)) is { } d ? B.Iso(d) : throw new Refused(key + " braucht ein Datum (JJJJ-MM-TT).");

    /// <summary>
    /// Hours run from 0 to 23 with an optional leading zero, and minutes always have two digits.
    /// "9:05" and "09:05" pass; "24:00" and "9:5" do not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TimeOfDay =
        new("^([01]?\\d|2[0-3]):[0-5]\\d$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Only the six-digit form is accepted, so "#fff" or a colour name is refused by SeasonValues.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HexColor =
        new("^#[0-9a-fA-F]{6}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Built once from the first element of each BookingAdmin.Countries entry. HouseValues checks
    /// the upper-cased input against it and lists all codes in its refusal.
    /// </summary>
    private static readonly string[] CountryCodes = BookingAdmin.Countries.Select(c => c.Code).ToArray();

    // ------------------------- Helfer ------------------------------------

    /// <summary>
    /// Führt eine Operation aus; Ablehnungen, Netz- und Zeitfehler kommen als
    /// `failed` mit deutschem Satz zurück.
    /// </summary>
    private static async Task<JsonNode> Guard(Func<Task<JsonNode>> run)
    {
        // Only the four listed exception types become a failed answer; any other exception passes
        // through Guard. Several list handlers are not wrapped in Guard and instead catch Refused
        // from HouseAsync themselves.
        try { return await run(); }
        catch (Refused e) { return Answer("failed", e.Message); }
        catch (HttpRequestException e) { return Answer("failed", BookingStrings.Shown(BookingStrings.German, e.Message)); }
        catch (TaskCanceledException) { return Answer("failed", "Keine Antwort innerhalb von 20 Sekunden."); }
        catch (UnavailableException e) { return Answer("failed", e.Message); }
    }

    /// <summary>
    /// Joins at most the first 12 items with commas and falls back to "keine" for an empty
    /// sequence. Used to append the available choices to a not-found message.
    /// </summary>
    private static string Names<T>(IEnumerable<T> items, Func<T, string> name)
        => string.Join(", ", items.Take(12).Select(name)) is { Length: > 0 } s ? s : "keine";

    /// <summary>
    /// Ein Objekt nach id, slug oder Name; ohne Angabe das einzige Objekt.
    /// </summary>
    private static async Task<Property> HouseAsync(BookingStore store, JsonObject o, CancellationToken ct, string key = "house", bool required = true)
    {
        // The matching order matters: the id text is tried first, then the input passed through
        // B.Slug against each slug, then the name ignoring case. An input "2" thus selects house 2
        // even if another house has the slug "2".
        var all = await store.PropertiesAsync(ct);
        var s = Str(o, key)?.Trim();
        if (s is { Length: > 0 })
            return all.FirstOrDefault(h => B.Num(h.Id) == s)
                ?? all.FirstOrDefault(h => h.Slug == B.Slug(s))
                ?? all.FirstOrDefault(h => string.Equals(h.Name, s, StringComparison.OrdinalIgnoreCase))
                ?? throw new Refused($"Objekt „{s}“ nicht gefunden. Vorhanden: {Names(all, h => h.Id + " " + h.Name)}.");
        // && binds before ||. Without a key, a single house is returned as the default, and with
        // required false the first house is returned even when there are several. No houses at
        // all, or several with required true, is refused, listing ids and names.
        if (all.Count == 1 || !required && all.Count > 0) return all[0];
        throw new Refused(all.Count == 0
            ? "Es gibt noch kein Objekt – zuerst house.create."
            : "Bitte das Objekt angeben (house: id oder slug). Vorhanden: " + Names(all, h => h.Id + " " + h.Name) + ".");
    }

    /// <summary>
    /// Eine Einheit nach id oder slug.
    /// </summary>
    private static Unit UnitOf(List<Unit> all, string? key)
    {
        // Units resolve only by id text or slug, never by name as houses do. A blank key is
        // refused before any search, so an empty string never matches.
        key = (key ?? "").Trim();
        if (key.Length == 0) throw new Refused("Bitte die Einheit angeben (unit: id oder slug).");
        return all.FirstOrDefault(u => B.Num(u.Id) == key)
            ?? all.FirstOrDefault(u => u.Slug == B.Slug(key))
            ?? throw new Refused($"Einheit „{key}“ nicht gefunden. Vorhanden: {Names(all, u => u.Id + " " + u.Slug)}.");
    }

    /// <summary>
    /// Falls back to the generic id key, so {"unit": 3} and {"id": 3} address the same unit. The
    /// named key is checked first.
    /// </summary>
    private static string? KeyOf(JsonObject o, string key)
        => Str(o, key) ?? Str(o, "id");

    private static async Task<Fee?> FeeAsync(BookingStore store, long id, CancellationToken ct)
    {
        // The raw row is read only to learn its property_id; the typed Fee then comes from that
        // house's fee list. A missing row gives null, which callers turn into skipped or a
        // refusal.
        var row = await store.Fees.GetAsync(id, ct);
        return row is null ? null : (await store.FeesAsync(row.Int("property_id"), ct)).FirstOrDefault(f => f.Id == id);
    }

    /// <summary>
    /// A numeric stay or id wins over number, and the bookings table is searched by number only
    /// when both are absent. A stay given as non-numeric text makes Whole refuse instead of falling
    /// back to number.
    /// </summary>
    private static async Task<Booking> StayOfAsync(IPluginContext ctx, JsonObject o, CancellationToken ct)
        => (Whole(o, "stay") ?? Whole(o, "id")) is { } id
                ? await BookingFlow.GetAsync(ctx.Data, id, ct) ?? throw new Refused($"Anfrage/Buchung {id} nicht gefunden.")
                : Str(o, "number")?.Trim() is { Length: > 0 } number
                    ? BookingFlow.Map(await ctx.Data.Table("bookings").FindAsync(
                        DataQuery.Everything.Eq("number", number), ct) ?? throw new Refused($"Buchung {number} nicht gefunden."))
                    : throw new Refused("Bitte die Anfrage/Buchung angeben (stay: id oder number).");

    /// <summary>
    /// The compact row shared by stay.list and stay.read. A booking whose unit is not in the
    /// dictionary gets an empty unit_name, one without payments gets paid_cents 0 through
    /// GetValueOrDefault, and created is null when Created is null.
    /// </summary>
    private static JsonObject StayShort(Booking b, IReadOnlyDictionary<long, Unit> units, IReadOnlyDictionary<long, long> paid)
    {
        var o = new JsonObject
        {
            ["id"] = b.Id, ["number"] = b.Number, ["status"] = b.Status,
            ["unit"] = b.UnitId, ["unit_name"] = units.TryGetValue(b.UnitId, out var u) ? u.Name : "",
            ["arrival"] = B.Iso(b.Arrival), ["departure"] = B.Iso(b.Departure), ["nights"] = b.Nights,
            ["adults"] = b.Adults, ["children"] = b.Children,
            ["total_cents"] = b.Total, ["paid_cents"] = paid.GetValueOrDefault(b.Id),
            ["name"] = b.Name, ["email"] = b.Email,
            ["source"] = b.Source, ["created"] = b.Created?.ToString("o", CultureInfo.InvariantCulture),
        };
        return o;
    }

    private static Task<JsonNode> StayListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            // status may be a single value or an array of values. Every entry must pass
            // BookingStatus.Known, or the whole call fails naming the first unknown entry.
            List<string>? statuses = o["status"] switch
            {
                null => null,
                JsonArray many => many.Select(x => x?.ToString() ?? "").ToList(),
                var one => [one.ToString()],
            };
            if (statuses?.FirstOrDefault(s => !BookingStatus.Known(s)) is { } unknown)
                return Answer("failed", $"Unbekannter Status „{unknown}“: request, offer, confirmed, declined, expired oder cancelled.");
            // open: true replaces any status filter with request and offer, even when status was
            // also given.
            if (Flag(o, "open") == true) statuses = ["request", "offer"];
            // Both bounds are validated through Day, which refuses a bad date with the key name,
            // and then passed to B.Day for the comparisons below.
            var from = o.ContainsKey("from") ? B.Day(Day(o, "from")) : null;
            var to = o.ContainsKey("to") ? B.Day(Day(o, "to")) : null;
            var all = new BookingStore(ctx.Data);
            var units = (await all.UnitsAsync(ct)).ToDictionary(u => u.Id);
            // A unit filter that names no known unit is refused by UnitOf inside Guard, rather
            // than returning an empty list.
            var unit = Str(o, "unit") is { Length: > 0 } us ? UnitOf(units.Values.ToList(), us).Id : (long?)null;
            var search = (Str(o, "search") ?? "").Trim();
            // limit is clamped into 1–500 and defaults to 50 when absent.
            var limit = IntIn(o, "limit", 1, 500) ?? 50;
            // Paid totals are loaded once for all bookings and looked up per row by StayShort.
            var paid = await BookingPayments.PaidAsync(ctx.Data, ct);
            // A stay touches the window when it departs after from and arrives on or before to,
            // because the departure day is not a night. With from 2027-07-01, a stay 06-25 → 07-01
            // is left out and 06-25 → 07-02 is kept. With to 2027-08-31, a stay arriving on 08-31
            // is kept.
            var list = (await BookingFlow.ListAsync(ctx.Data, statuses, ct)).Where(b =>
                    (unit is null || b.UnitId == unit) &&
                    (from is null || b.Departure > from) && (to is null || b.Arrival <= to) &&
                    (search.Length == 0 || (b.Number + " " + b.Name + " " + b.Email).Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
            var cur = BookingPlugin.Currency(ctx);
            // The count in the message is the full filtered total, and only the returned array is
            // cut to limit, so the caller can tell when the results were truncated.
            return Answer("applied", $"{list.Count} Anfrage(n)/Buchung(en), Beträge in Cent {cur}" + (list.Count > limit ? $", die ersten {limit}." : "."),
                new JsonArray(list.Take(limit).Select(b => StayShort(b, units, paid)).ToArray<JsonNode?>()));
        });

    /// <summary>
    /// Eine Anfrage oder Buchung vollständig: Rechnung, Gast, Fristen,
    /// Zahlungen, Zahlungsplan und Verlauf.
    /// </summary>
    private static Task<JsonNode> StayReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var b = await StayOfAsync(ctx, Args(args), ct);
            var store = new BookingStore(ctx.Data);
            var units = (await store.UnitsAsync(ct)).ToDictionary(u => u.Id);
            var data = StayShort(b, units, await BookingPayments.PaidAsync(ctx.Data, ct));
            // house stays null and house_name empty when the booking's unit no longer exists.
            var house = units.TryGetValue(b.UnitId, out var unit) ? await store.PropertyAsync(unit.PropertyId, ct) : null;
            data["house"] = house?.Id;
            data["house_name"] = house?.Name ?? "";
            data["phone"] = b.Phone;
            data["message"] = b.Message;
            data["host_note"] = b.HostNote;
            data["locale"] = b.Locale;
            data["guest_card"] = b.GuestId;
            // Each deadline is reported only for the status it belongs to: hold_until for a
            // request and offer_until for an offer. Otherwise the key is null, even if a value is
            // stored.
            data["hold_until"] = b.Status == "request" ? Stamp(b.HoldUntil) : null;
            data["offer_until"] = b.Status == "offer" ? Stamp(b.OfferUntil) : null;
            data["confirmed_at"] = Stamp(b.ConfirmedAt);
            data["extras"] = new JsonArray(b.Extras.Select<long, JsonNode?>(x => JsonValue.Create(x)).ToArray());
            data["lines"] = new JsonArray(b.Lines.Select<QuoteLine, JsonNode?>(l => new JsonObject
            {
                ["kind"] = l.Kind, ["text"] = l.Text, ["quantity"] = l.Quantity,
                ["unit_cents"] = l.Unit, ["amount_cents"] = l.Amount, ["detail"] = l.Detail,
            }).ToArray());
            var payments = await BookingPayments.ListAsync(ctx.Data, b.Id, ct);
            data["payments"] = new JsonArray(payments.Select<Payment, JsonNode?>(p => new JsonObject
            {
                ["id"] = p.Id, ["day"] = B.Iso(p.Day), ["amount_cents"] = p.Amount, ["method"] = p.Method, ["note"] = p.Note,
            }).ToArray());
            // The payment plan is computed only for confirmed bookings; other statuses get no plan
            // key at all.
            if (b.Status == "confirmed")
            {
                var plan = await BookingPayments.PlanAsync(ctx, b, ct);
                data["plan"] = new JsonObject
                {
                    ["deposit_cents"] = plan.Deposit, ["deposit_due"] = B.Iso(plan.DepositDue),
                    ["rest_cents"] = plan.Rest, ["rest_due"] = B.Iso(plan.RestDue),
                    ["paid_cents"] = plan.Paid, ["open_cents"] = plan.Open,
                };
            }
            // Each history entry is a timestamp and text pair, with the timestamp in round-trip
            // format.
            data["history"] = new JsonArray(b.History.Select(h => (JsonNode?)new JsonObject
            {
                ["at"] = h.At.ToString("o", CultureInfo.InvariantCulture), ["text"] = h.Status,
            }).ToArray());
            data["currency"] = BookingPlugin.Currency(ctx);
            return Answer("applied", $"{b.Number}: {BookingStatus.Label(b.Status)}, {b.Name}", data);
        });

    /// <summary>
    /// Preis und Verfügbarkeit eines Aufenthalts, wie ein Gast sie bekäme; schreibt nichts.
    /// </summary>
    private static Task<JsonNode> PriceCheckAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            var unit = UnitOf(await store.UnitsAsync(ct), KeyOf(o, "unit"));
            var (from, to) = (B.Day(Day(o, "arrival"))!.Value, B.Day(Day(o, "departure"))!.Value);
            // Die gewählten Zusatzleistungen als Liste von Gebühren-Ids; was keine Id ist, fällt weg.
            var extras = (o["extras"] as JsonArray ?? []).Select(x => long.TryParse(x?.ToString(), out var id) ? id : 0)
                .Where(x => x > 0).ToList();
            var cur = BookingPlugin.Currency(ctx);
            // Der Preis wie für den Gast: die Regeln der Saison stehen als Probleme im Angebot.
            var q = await store.QuoteAsync(unit.Id,
                    new Stay(from, to, IntIn(o, "adults", 0, 50) ?? 2, IntIn(o, "children", 0, 50) ?? 0, extras), cur, ct)
                ?? throw new Refused($"„{unit.Name}“ ist nicht buchbar (inaktiv).");
            // Frei heißt: keine Nacht im Fenster samt Pufferzeit belegt, wie beim Anfragen.
            var free = to > from && await store.IsFreeAsync(unit, from, to, ct);
            return Answer("applied",
                $"{unit.Name}, {B.Date(from)} – {B.Date(to)}: {B.Money(q.Total, cur)}, {(free ? "frei" : "belegt")}"
                    + (q.Ok ? "." : " – " + string.Join(" ", q.Problems)),
                new JsonObject
                {
                    ["unit"] = unit.Id, ["free"] = free, ["ok"] = q.Ok && free, ["nights"] = to.DayNumber - from.DayNumber,
                    ["total_cents"] = q.Total, ["currency"] = cur,
                    ["problems"] = new JsonArray([.. q.Problems.Select(p => (JsonNode)p)]),
                    ["lines"] = new JsonArray([.. q.Lines.Select(l => new JsonObject
                    {
                        ["kind"] = l.Kind, ["text"] = l.Text, ["quantity"] = l.Quantity,
                        ["unit_cents"] = l.Unit, ["amount_cents"] = l.Amount, ["detail"] = l.Detail,
                    })]),
                });
        });

    /// <summary>
    /// Schaltet eine Anfrage oder Buchung weiter wie die Knöpfe im Admin. Das Angebot geht immer an
    /// den Gast, die übrigen Mails nur mit notify. Eine Rentlio-Buchung wird in Rentlio geändert.
    /// </summary>
    private static Task<JsonNode> StayMoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var b = await StayOfAsync(ctx, o, ct);
            var to = Str(o, "to")?.Trim() ?? "";
            if (to is not ("offer" or "confirmed" or "declined" or "cancelled"))
                throw new Refused("to: offer, confirmed, declined oder cancelled.");
            if (BookingRentlio.IsExternal(b)) throw new Refused(German("booking.rl.err.changeThere"));
            var store = new BookingStore(ctx.Data);
            try
            {
                string sent;
                // Das Angebot geht mit einem neuen Schlüssel für den Link an den Gast.
                if (to == "offer")
                {
                    b = await BookingFlow.OfferAsync(ctx.Data, b, Whole(o, "adjust_cents") ?? 0,
                        Text(o, "adjust_text", 120) ?? "", IntIn(o, "valid_days", 1, 30) ?? BookingPlugin.OfferDays(ctx), ct);
                    sent = await BookingAdminBookings.SendAsync(ctx, store, b, BookingMail.Offer,
                        await BookingFlow.NewKeyAsync(ctx.Data, b.Id, ct), null, ct);
                }
                // Bestätigen, Ablehnen, Stornieren: die Mail nur mit notify; nur die Bestätigung
                // bekommt einen neuen Schlüssel, Absage und Storno den Grund.
                else
                {
                    b = await BookingFlow.MoveAsync(ctx.Data, b.Id, to, BookingStatus.Label(to) + " über eine Operation", ct: ct);
                    sent = Flag(o, "notify") != true ? ""
                        : await BookingAdminBookings.SendAsync(ctx, store, b,
                            to switch
                            {
                                "confirmed" => BookingMail.Confirmed, "declined" => BookingMail.Declined, _ => BookingMail.Cancelled,
                            },
                            to == "confirmed" ? await BookingFlow.NewKeyAsync(ctx.Data, b.Id, ct) : null,
                            Text(o, "reason", 2000), ct);
                }
                if (sent.Length > 0) await BookingFlow.NoteAsync(ctx.Data, b.Id, "Mail an den Gast: " + sent, ct);
                ctx.Log($"Buchung {b.Number} → {to} über eine Operation");
                return Answer("applied",
                    $"{b.Number}: {BookingStatus.Label(b.Status)}" + (sent.Length > 0 ? $", Mail {sent}." : "."),
                    new JsonObject { ["id"] = b.Id, ["number"] = b.Number, ["status"] = b.Status, ["total_cents"] = b.Total });
            }
            catch (BookingException e) { throw new Refused(e.Message); }
        });

    /// <summary>
    /// Ein Objekt als Zeile, mit der Zahl seiner Einheiten.
    /// </summary>
    private static async Task<JsonNode> HouseListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Not wrapped in Guard and ignores its arguments. Units are loaded once and counted per
        // house, inactive ones included.
        var store = new BookingStore(ctx.Data);
        var all = await store.UnitsAsync(ct);
        var arr = new JsonArray();
        foreach (var h in await store.PropertiesAsync(ct))
            arr.Add(new JsonObject
            {
                ["id"] = h.Id, ["name"] = h.Name, ["slug"] = h.Slug, ["address"] = h.Address,
                ["country"] = h.Country, ["check_in"] = h.CheckIn, ["check_out"] = h.CheckOut,
                ["units"] = all.Count(u => u.PropertyId == h.Id),
            });
        return Answer("applied", arr.Count + " Objekt(e).", arr);
    }

    private static Task<JsonNode> HouseReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var store = new BookingStore(ctx.Data);
            var o = Args(args);
            // The key is house if present, otherwise id. When neither is given, HouseAsync falls
            // back to the only house, so {} reads the single house.
            var key = o.ContainsKey("house") ? "house" : "id";
            var h = await HouseAsync(store, o, ct, key);
            var data = HouseJson(h);
            var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == h.Id).ToList();
            data["units"] = new JsonArray(units.Select<Unit, JsonNode>(UnitShort).ToArray());
            // Seasons are built from this house's unit list, so each season's rates name only this
            // house's units.
            data["seasons"] = await SeasonsJsonAsync(store, h, units, ct);
            var fees = await store.FeesAsync(h.Id, ct);
            data["fees"] = new JsonArray(fees.Select<Fee, JsonNode>(FeeJson).ToArray());
            data["currency"] = BookingPlugin.Currency(ctx);
            return Answer("applied", h.Name, data);
        });

    /// <summary>
    /// `undo`: das Objekt wieder entfernen.
    /// </summary>
    private static Task<JsonNode> HouseCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            // HouseValues validates every field first, so a bad country or time is refused before
            // the duplicate check or any write.
            var v = HouseValues(Args(args));
            if (v.GetValueOrDefault("name") is not string name) return Answer("failed", "Bitte einen Namen angeben (name).");
            var store = new BookingStore(ctx.Data);
            // Names are unique per site, ignoring case. A second create with the same name returns
            // skipped-exists with the existing id and no undo, so repeating the call writes
            // nothing.
            if ((await store.PropertiesAsync(ct)).FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)) is { } same)
                return Answer("skipped-exists", "Das Objekt „" + name + "“ gibt es schon.",
                    new JsonObject { ["id"] = same.Id });
            // TryAdd keeps the values the caller gave and fills only the gaps, for example country
            // HR and check-in 15:00 when they are omitted.
            v.TryAdd("country", "HR");
            v.TryAdd("check_in", "15:00");
            v.TryAdd("check_out", "10:00");
            v.TryAdd("sort", 0);
            // The slug is always derived from the name; the caller cannot choose it, and
            // house.update never changes it later. FreeSlugAsync gets id 0 because no row exists
            // yet.
            v["slug"] = await store.FreeSlugAsync("properties", name, 0, ct);
            var id = await store.Properties.InsertAsync(v, ct);
            ctx.Log($"Objekt #{id} „{name}“ angelegt über eine Operation");
            // The undo removes by id, and HouseRemoveAsync refuses if units were added to the
            // house in the meantime.
            return Answer("applied", "Objekt „" + name + "“ angelegt.",
                new JsonObject { ["id"] = id, ["slug"] = (string)v["slug"]! },
                Undo(HouseRemove.Name, new JsonObject { ["id"] = id }));
        });

    /// <summary>
    /// `undo`: das Objekt, wie es vor der Änderung stand.
    /// </summary>
    private static Task<JsonNode> HouseUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            // The house is resolved before HouseValues runs, so an unknown house is refused before
            // any field is checked.
            var h = await HouseAsync(store, o, ct, o.ContainsKey("house") ? "house" : "id");
            var v = HouseValues(o);
            // v holds only the fields the caller named; with none there is no write and no undo.
            if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.");
            await store.Properties.UpdateAsync(h.Id, v, ct);
            // The undo snapshot is HouseJson of the row loaded before the update, so house.restore
            // writes back every text field and sort as they were.
            return Answer("applied", "Objekt „" + (v.GetValueOrDefault("name") as string ?? h.Name) + "“ geändert.",
                new JsonObject { ["id"] = h.Id }, Undo(HouseRestore.Name, HouseJson(h)));
        });

    /// <summary>
    /// Entfernt ein Objekt samt Saisons und Gebühren, solange es keine Einheiten hat.
    /// </summary>
    private static async Task<JsonNode> HouseRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        // Not wrapped in Guard; it serves as house.create's undo and reads id from those args. A
        // missing id is looked up as 0.
        var p = await store.PropertyAsync(Whole(Args(args), "id") ?? 0, ct);
        if (p is null) return Answer("skipped", "Das Objekt gibt es nicht mehr.");
        // A house that has gained units since creation is kept, and the undo answers failed.
        // Otherwise its seasons and fees are deleted first, then the house row.
        if ((await store.UnitsAsync(ct)).Any(u => u.PropertyId == p.Id))
            return Answer("failed", "„" + p.Name + "“ hat inzwischen Einheiten und bleibt.");
        foreach (var s in await store.SeasonsAsync(p.Id, ct))
            await store.DeleteSeasonAsync(s.Id, ct);
        foreach (var f in await store.FeesAsync(p.Id, ct))
            await store.Fees.DeleteAsync(f.Id, ct);
        await store.Properties.DeleteAsync(p.Id, ct);
        return Answer("applied", "Objekt „" + p.Name + "“ entfernt.");
    }

    /// <summary>
    /// Writes a HouseJson snapshot back onto an existing house and never recreates a deleted one.
    /// The snapshot's slug is ignored, and only the listed keys holding scalar values are written,
    /// so a missing field leaves its column as it is.
    /// </summary>
    private static async Task<JsonNode> HouseRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        var p = await store.PropertyAsync(Whole(o, "id") ?? 0, ct);
        if (p is null) return Answer("skipped", "Das Objekt gibt es nicht mehr.");
        var v = new Dictionary<string, object?>();
        foreach (var key in new[] { "name", "address", "country", "check_in", "check_out", "description", "directions", "house_rules", "checkout_info" })
            if (Str(o, key) is { } s) v[key] = s;
        if (Whole(o, "sort") is { } sort) v["sort"] = sort;
        await store.Properties.UpdateAsync(p.Id, v, ct);
        return Answer("applied", "Objekt „" + (Str(o, "name") ?? p.Name) + "“ wiederhergestellt.");
    }

    /// <summary>
    /// The exception whose message is meant for the caller. Guard returns it as a failed answer,
    /// and the unwrapped list handlers catch it around HouseAsync.
    /// </summary>
    private sealed class Refused(string message) : Exception(message);

    /// <summary>
    /// One resolved rate for a unit in a season. A null Price asks SetRateAsync to drop the rate,
    /// an empty Days list means any arrival day, and Week 0 means no weekly price.
    /// </summary>
    private sealed record RateChange(Unit Unit, long? Price, int MinNights, IReadOnlyList<int> Days, long Week, long Extra);

    /// <summary>
    /// Its keys are exactly the ones house.restore reads back, plus slug, which restore skips. A
    /// field added here without reading it in HouseRestoreAsync would be ignored by undo.
    /// </summary>
    private static JsonObject HouseJson(Property p)
        => new()
        {
            ["id"] = p.Id, ["name"] = p.Name, ["slug"] = p.Slug, ["address"] = p.Address,
            ["country"] = p.Country, ["check_in"] = p.CheckIn, ["check_out"] = p.CheckOut,
            ["description"] = p.Description, ["sort"] = p.Sort,
            ["directions"] = p.Directions, ["house_rules"] = p.HouseRules, ["checkout_info"] = p.CheckoutInfo,
        };

    /// <summary>
    /// Die Felder aus der Operation, geprüft und so geordnet, wie die Tabelle sie
    /// trägt; was nicht genannt wird, bleibt.
    /// </summary>
    private static Dictionary<string, object?> HouseValues(JsonObject o)
    {
        // Each field goes into v only when it is present. That lets update leave unnamed fields
        // alone and lets create notice that a name is missing.
        var v = new Dictionary<string, object?>();
        var name = Str(o, "name");
        // A name that is empty after B.Clip is refused rather than stored.
        if (name is not null) v["name"] = B.Clip(name, 120) is { Length: > 0 } n ? n : throw new Refused("Der Name darf nicht leer sein.");
        var address = Text(o, "address", 300);
        if (address is not null) v["address"] = address;
        var country = Str(o, "country");
        // The country is trimmed and upper-cased before the check, so " hr " is stored as "HR".
        if (country is not null)
            v["country"] = CountryCodes.Contains(country.Trim().ToUpperInvariant())
                ? country.Trim().ToUpperInvariant()
                : throw new Refused("country: einer von " + string.Join(", ", CountryCodes) + ".");
        foreach (var key in new[] { "check_in", "check_out" })
        {
            var t = Str(o, key);
            // A blank time is allowed and stored as "", which clears it; anything else must match
            // TimeOfDay after trimming.
            if (t is not null)
                v[key] = t.Trim().Length == 0 || TimeOfDay.IsMatch(t.Trim()) ? t.Trim() : throw new Refused(key + ": Uhrzeit wie 15:00.");
        }
        var description = Text(o, "description", 4000);
        if (description is not null) v["description"] = description;
        var directions = Text(o, "directions", 4000);
        if (directions is not null) v["directions"] = directions;
        var rules = Text(o, "house_rules", 4000);
        if (rules is not null) v["house_rules"] = rules;
        var note = Text(o, "checkout_info", 2000);
        if (note is not null) v["checkout_info"] = note;
        if (IntIn(o, "sort", -999, 999) is { } s) v["sort"] = s;
        return v;
    }

    private static JsonObject UnitShort(Unit u)
        => new()
        {
            ["id"] = u.Id, ["house"] = u.PropertyId, ["name"] = u.Name, ["slug"] = u.Slug,
            ["guests_std"] = u.GuestsStd, ["guests_max"] = u.GuestsMax, ["bedrooms"] = u.Bedrooms,
            ["base_price_cents"] = u.BasePrice, ["base_min_nights"] = u.BaseMinNights,
            ["active"] = u.Active, ["contains"] = new JsonArray(u.Contains.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
        };

    private static JsonObject UnitJson(Unit u)
    {
        var o = UnitShort(u);
        o["description"] = u.Description;
        o["image"] = u.Image;
        o["extra_person_cents"] = u.ExtraPerson;
        o["buffer_days"] = u.BufferDays;
        o["checklist"] = u.Checklist;
        o["sort"] = u.Sort;
        return o;
    }

    /// <summary>
    /// Die Felder aus der Operation, geprüft und so geordnet, wie die Tabelle sie
    /// trägt: nur die genannten ändern sich.
    /// </summary>
    private static async Task<Dictionary<string, object?>> UnitValuesAsync(
        BookingStore store, JsonObject o, List<Unit> all, Unit? u, Property house, CancellationToken ct)
    {
        var v = new Dictionary<string, object?>();
        // property_id is written for a new unit and when the unit moves to another house.
        // Otherwise the column is left out, so an update without house does not touch it.
        if (u is null || u.PropertyId != house.Id) v["property_id"] = house.Id;
        var name = Str(o, "name");
        if (name is not null) v["name"] = B.Clip(name, 120) is { Length: > 0 } n ? n : throw new Refused("Der Name darf nicht leer sein.");
        // A blank slug is ignored rather than clearing the slug; unit.create derives a slug from
        // the name instead.
        if (Str(o, "slug") is { Length: > 0 } slug)
            v["slug"] = await store.FreeSlugAsync("units", slug, u?.Id ?? 0, ct);
        var description = Text(o, "description", 4000);
        if (description is not null) v["description"] = description;
        // What counts is that the key is present: image: null or "" goes through Image as empty
        // and clears the picture.
        if (o.ContainsKey("image")) v["image"] = Image(Str(o, "image"));
        if (IntIn(o, "bedrooms", 0, 50) is { } br) v["bedrooms"] = br;
        var std = IntIn(o, "guests_std", 1, 50);
        var max = IntIn(o, "guests_max", 1, 50);
        // Guest counts are written as a pair whenever either is given or the unit is new, keeping
        // guests_max at least guests_std. A unit with 2/4 updated with guests_std 6 gets 6/6; a
        // new unit given neither gets 2/2.
        if (std is not null || max is not null || u is null)
        {
            var stay = std ?? u?.GuestsStd ?? 2;
            v["guests_std"] = stay;
            v["guests_max"] = Math.Max(stay, max ?? u?.GuestsMax ?? stay);
        }
        if (IntIn(o, "buffer_days", 0, 14) is { } bu) v["buffer_days"] = bu;
        if (Cents(o, "base_price_cents") is { } bp) v["base_price"] = bp;
        if (IntIn(o, "base_min_nights", 1, 60) is { } bm) v["base_min_nights"] = bm;
        if (Cents(o, "extra_person_cents") is { } ep) v["extra_person"] = ep;
        if (IntIn(o, "sort", -999, 999) is { } so) v["sort"] = so;
        var checklist = Text(o, "checklist", 4000);
        if (checklist is not null) v["checklist"] = checklist;
        // active must be a JSON boolean; the text "false" is refused rather than read as false.
        if (o.ContainsKey("active")) v["active"] = Flag(o, "active") ?? throw new Refused("active ist true oder false.");
        // An array replaces the list, and any other non-null value is refused. With null or no key
        // the list stays as it is, except that a new unit, or a unit moved to another house, gets
        // an empty list.
        if (o["contains"] is JsonArray arr)
        {
            // A unit that already sits inside a whole house cannot contain units itself, so
            // nesting stays one level deep. An empty list is still allowed, which clears the list.
            if (u is not null && arr.Count > 0 && all.Any(x => x.Contains.Contains(u.Id)))
                throw new Refused($"„{u.Name}“ ist selbst Teil eines ganzen Hauses und kann keine Einheiten enthalten.");
            // The candidates are the other units of the target house that contain nothing
            // themselves. Units of other houses, or other whole houses, are refused with the list
            // of possible ones.
            var own = all.Where(x => x.Id != u?.Id && x.PropertyId == house.Id && x.Contains.Count == 0).ToList();
            var ids = new List<long>();
            foreach (var item in arr)
            {
                var key = item is JsonValue jv ? jv.TryGetValue<string>(out var s) ? s : jv.ToString() : "";
                // Each entry is matched by id text first, then through B.Slug against the slugs.
                // Duplicates are dropped, so [2, 2, "apt-b"], where apt-b has id 3, stores "2,3".
                Unit she = own.FirstOrDefault(x => B.Num(x.Id) == key.Trim()) ?? own.FirstOrDefault(x => x.Slug == B.Slug(key))
                    ?? throw new Refused($"contains: „{key}“ ist keine Einheit dieses Objekts, die ein ganzes Haus enthalten kann. Möglich: " + Names(own, x => x.Id + " " + x.Slug) + ".");
                if (!ids.Contains(she.Id)) ids.Add(she.Id);
            }
            // Stored as a comma-separated id string; an empty array stores "".
            v["contains"] = string.Join(",", ids.Select(B.Num));
        }
        else if (o.ContainsKey("contains") && o["contains"] is not null)
            throw new Refused("contains ist eine Liste von Einheiten-ids.");
        else if (u is not null && u.PropertyId != house.Id)
            // ein ganzes Haus, um das Objekt gewechselt, kennt sein eigenes nicht mehr
            v["contains"] = "";
        else if (u is null)
            v["contains"] = "";
        return v;
    }

    /// <summary>
    /// Not wrapped in Guard, so a Refused from HouseAsync is caught here. Only a non-empty house
    /// filters the list. Inactive units are included unless includeInactive is false.
    /// </summary>
    private static async Task<JsonNode> UnitListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        long? house = null;
        var key = Str(o, "house");
        if (key is not null && key.Length > 0)
        {
            try { house = (await HouseAsync(store, o, ct)).Id; }
            catch (Refused r) { return Answer("failed", r.Message); }
        }
        var inactive = Flag(o, "includeInactive") ?? true;
        var list = (await store.UnitsAsync(ct))
            .Where(u => (house is null || u.PropertyId == house) && (inactive || u.Active)).ToList();
        return Answer("applied", list.Count + " Einheit(en), Beträge in Cent " + BookingPlugin.Currency(ctx) + ".",
            new JsonArray(list.Select<Unit, JsonNode>(UnitShort).ToArray()));
    }

    /// <summary>
    /// Eine Einheit vollständig, mit ihren Saisonpreisen.
    /// </summary>
    private static Task<JsonNode> UnitReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var store = new BookingStore(ctx.Data);
            var all = await store.UnitsAsync(ct);
            var u = UnitOf(all, KeyOf(Args(args), "unit"));
            var data = UnitJson(u);
            var seasons = await store.SeasonsAsync(u.PropertyId, ct);
            var rates = await store.RatesAsync([u.Id], ct);
            // Rates come out in the house's season order, one for each season that has a rate for
            // this unit. Seasons without a rate are skipped, and there the unit's base price
            // applies.
            data["rates"] = new JsonArray(
                seasons.Select(s => rates.FirstOrDefault(r => r.SeasonId == s.Id) is { } r ? RateJson(r, u, s) : (JsonNode?)null).OfType<JsonNode>().ToArray());
            data["currency"] = BookingPlugin.Currency(ctx);
            return Answer("applied", u.Name, data);
        });

    /// <summary>
    /// `undo`: die Einheit wieder entfernen.
    /// </summary>
    private static Task<JsonNode> UnitCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var name = Str(o, "name");
            // The name is checked before the house is resolved, so a missing name is reported even
            // when the house is missing too.
            if (name is null || name.Trim().Length == 0) return Answer("failed", "Bitte einen Namen angeben (name).");
            var store = new BookingStore(ctx.Data);
            var house = await HouseAsync(store, o, ct);
            var all = await store.UnitsAsync(ct);
            // Duplicate names are checked per house, ignoring case and surrounding spaces; the
            // same name in another house is allowed.
            if (all.FirstOrDefault(u => u.PropertyId == house.Id && string.Equals(u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } same)
                return Answer("skipped-exists", $"Die Einheit „{same.Name}“ gibt es in „{house.Name}“ schon.",
                    new JsonObject { ["id"] = same.Id, ["slug"] = same.Slug });
            // With no existing unit, UnitValuesAsync always sets property_id, the guest counts and
            // contains, so only the defaults added below are missing.
            var v = await UnitValuesAsync(store, o, all, null, house, ct);
            // TryAdd keeps a slug the caller gave; otherwise a free slug is derived from the
            // stored name.
            v.TryAdd("slug", await store.FreeSlugAsync("units", (string)v["name"]!, 0, ct));
            v.TryAdd("active", true);
            v.TryAdd("base_min_nights", 1);
            v.TryAdd("bedrooms", 1);
            var id = await store.Units.InsertAsync(v, ct);
            ctx.Log($"Einheit #{id} „{v["name"]}“ angelegt über eine Operation");
            return Answer("applied", $"Einheit „{v["name"]}“ in „{house.Name}“ angelegt.",
                new JsonObject { ["id"] = id, ["slug"] = (string)v["slug"]! },
                Undo(UnitRemove.Name, new JsonObject { ["id"] = id }));
        });

    /// <summary>
    /// `undo`: die Einheit, wie sie vor der Änderung stand.
    /// </summary>
    private static Task<JsonNode> UnitUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            var all = await store.UnitsAsync(ct);
            var u = UnitOf(all, KeyOf(o, "unit"));
            // An explicit house moves the unit. Otherwise the unit's own house is used, and only
            // if that row is gone does HouseAsync fall back to the only house.
            var house = Str(o, "house") is { Length: > 0 }
                ? await HouseAsync(store, o, ct)
                : await store.PropertyAsync(u.PropertyId, ct) ?? await HouseAsync(store, o, ct);
            var v = await UnitValuesAsync(store, o, all, u, house, ct);
            // v can also be non-empty without any caller field: when the unit's own house row is
            // gone and a different house is chosen, property_id is written.
            if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.");
            await store.Units.UpdateAsync(u.Id, v, ct);
            // The extra note is added only when this call turns an active unit off, not when the
            // unit was already inactive.
            var switchedOff = v.GetValueOrDefault("active") is false && u.Active;
            // The undo snapshot is UnitJson of the unit loaded before the write. unit.restore maps
            // its house, contains and *_cents keys back to their columns.
            return Answer("applied", "Einheit „" + (v.GetValueOrDefault("name") as string ?? u.Name) + "“ geändert" + (switchedOff ? " (nicht mehr buchbar)." : "."),
                new JsonObject { ["id"] = u.Id, ["slug"] = v.GetValueOrDefault("slug") as string ?? u.Slug },
                Undo(UnitRestore.Name, UnitJson(u)));
        });

    /// <summary>
    /// Entfernt eine Einheit, solange sie keine belegten Nächte hat, und nimmt sie
    /// aus jedem ganzen Haus, das sie enthielt.
    /// </summary>
    private static async Task<JsonNode> UnitRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Not wrapped in Guard; it serves as unit.create's undo and reads id from those args.
        var store = new BookingStore(ctx.Data);
        var all = await store.UnitsAsync(ct);
        var id = Whole(Args(args), "id") ?? 0;
        var u = all.FirstOrDefault(x => x.Id == id);
        if (u is null) return Answer("skipped", "Die Einheit gibt es nicht mehr.");
        // Any occupied night in the whole date range keeps the unit. Once a stay exists, undo
        // answers failed and the unit can only be switched off.
        if ((await store.NightsAsync([u.Id], DateOnly.MinValue, DateOnly.MaxValue, ct)).Count > 0)
            return Answer("failed", "„" + u.Name + "“ hat inzwischen belegte Nächte und bleibt (stattdessen mit active: false abschalten).");
        await store.Units.DeleteAsync(u.Id, ct);
        // Uses the unit list loaded before the delete to remove the id from every whole house that
        // listed it. For example, contains "2,3,5" becomes "2,5" when unit 3 goes.
        foreach (var h in all.Where(x => x.Contains.Contains(u.Id)))
            await store.Units.UpdateAsync(h.Id, new Dictionary<string, object?>
            {
                ["contains"] = string.Join(",", h.Contains.Where(c => c != u.Id)),
            }, ct);
        return Answer("applied", "Einheit „" + u.Name + "“ entfernt.");
    }

    /// <summary>
    /// Writes a UnitJson snapshot back onto an existing unit; a unit deleted since then is not
    /// recreated.
    /// </summary>
    private static async Task<JsonNode> UnitRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        var u = await store.UnitAsync(Whole(o, "id") ?? 0, ct);
        if (u is null) return Answer("skipped", "Die Einheit gibt es nicht mehr.");
        var v = new Dictionary<string, object?>();
        foreach (var key in new[] { "name", "slug", "description", "image", "checklist" })
            if (Str(o, key) is { } s) v[key] = s;
        // The snapshot's keys differ from the column names for the house and cent fields, so each
        // pair maps the JSON key to its column. The values are written as read, without the
        // clamping of UnitValuesAsync.
        foreach (var (key, column) in new[]
        {
            ("house", "property_id"), ("bedrooms", "bedrooms"), ("guests_std", "guests_std"), ("guests_max", "guests_max"),
            ("buffer_days", "buffer_days"), ("base_price_cents", "base_price"), ("base_min_nights", "base_min_nights"),
            ("extra_person_cents", "extra_person"), ("sort", "sort"),
        })
            if (Whole(o, key) is { } n) v[column] = n;
        if (Flag(o, "active") is { } active) v["active"] = active;
        // contains goes back to a comma-separated id string. Empty entries are dropped, and an
        // empty array stores "".
        if (o["contains"] is JsonArray contains)
            v["contains"] = string.Join(",", contains.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0));
        await store.Units.UpdateAsync(u.Id, v, ct);
        return Answer("applied", "Einheit „" + (Str(o, "name") ?? u.Name) + "“ wiederhergestellt.");
    }

    /// <summary>
    /// The field names match what SeasonRestoreAsync reads for each recorded rate.
    /// </summary>
    private static JsonObject RateJson(Rate r, Unit u, Season s)
        => new JsonObject
        {
            ["season"] = s.Id,
            ["season_name"] = s.Name,
            ["unit"] = u.Id,
            ["unit_name"] = u.Name,
            ["price_cents"] = r.Price,
            ["min_nights"] = r.MinNights,
            ["arrival_days"] = new JsonArray(r.ArrivalDays.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray()),
            ["week_price_cents"] = r.WeekPrice,
            ["extra_person_cents"] = r.ExtraPerson,
        };

    /// <summary>
    /// Also serves as the undo snapshot for season.update and season.delete, whose keys house,
    /// name, from, to, rank, color and rates SeasonRestoreAsync reads. Rates of other seasons, and
    /// rates whose unit is not in units, are left out.
    /// </summary>
    private static JsonObject SeasonJson(Season s, IReadOnlyList<Unit> units, IReadOnlyList<Rate> rates)
        => new()
        {
            ["id"] = s.Id, ["house"] = s.PropertyId, ["name"] = s.Name,
            ["from"] = B.Iso(s.From), ["to"] = B.Iso(s.To), ["rank"] = s.Rank, ["color"] = s.Color,
            ["rates"] = new JsonArray(rates.Where(r => r.SeasonId == s.Id)
                .Select(r => units.FirstOrDefault(u => u.Id == r.UnitId) is { } u ? RateJson(r, u, s) : null)
                .OfType<JsonNode>().ToArray()),
        };

    /// <summary>
    /// The rates of all given units are fetched once and shared by every season of the house.
    /// </summary>
    private static async Task<JsonArray> SeasonsJsonAsync(BookingStore store, Property h, List<Unit> units, CancellationToken ct)
    {
        var rates = await store.RatesAsync(units.Select(u => u.Id), ct);
        return new JsonArray((await store.SeasonsAsync(h.Id, ct))
            .Select<Season, JsonNode>(s => SeasonJson(s, units, rates)).ToArray());
    }

    /// <summary>
    /// Anreisetage als Liste oder als Text „6,7“: 1 = Montag … 7 = Sonntag.
    /// </summary>
    private static IReadOnlyList<int> ArrivalDays(JsonNode? n)
    {
        // Accepts null for no restriction, an array, comma-separated text such as "6,7", or a
        // single scalar such as the number 6. Each entry is trimmed and must be a plain whole
        // number 1–7; signs and decimals are refused.
        IEnumerable<string> items = n switch
        {
            null => [],
            JsonArray a => a.Select(x => x?.ToString() ?? ""),
            JsonValue v when v.TryGetValue<string>(out var s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries),
            _ => [n.ToString()],
        };
        var days = new List<int>();
        foreach (var item in items.Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            if (!int.TryParse(item, NumberStyles.None, CultureInfo.InvariantCulture, out var day) || day < 1 || day > 7)
                throw new Refused("arrival_days: Wochentage 1 (Montag) bis 7 (Sonntag), nicht „" + item + "“.");
            days.Add(day);
        }
        // Duplicates are dropped and the days sorted, so "7, 6, 6" becomes [6, 7].
        return days.Distinct().OrderBy(d => d).ToList();
    }

    /// <summary>
    /// Die Raten aus der Operation; nicht genannte Felder einer Rate kommen aus der
    /// bestehenden Rate, sonst aus der Einheit.
    /// </summary>
    private static List<RateChange> RateChanges(JsonObject o, List<Unit> houseUnits, IReadOnlyList<Rate> existing, long seasonId)
    {
        // Runs before any write, so a bad rate refuses the whole call. Absent or null rates yield
        // no changes.
        var list = new List<RateChange>();
        if (o["rates"] is null) return list;
        if (o["rates"] is not JsonArray rates) throw new Refused("rates ist eine Liste.");
        foreach (var item in rates)
        {
            if (item is not JsonObject r) throw new Refused("Jede Rate ist ein Objekt mit unit und price_cents.");
            // Units are resolved only among the house's own units, so a rate naming another
            // house's unit is refused.
            var unit = UnitOf(houseUnits, Str(r, "unit"));
            var old = existing.FirstOrDefault(x => x.UnitId == unit.Id && x.SeasonId == seasonId);
            // An explicit price_cents: null removes the rate. An absent price falls back to the
            // existing rate's price and is refused if there is none. For example, {"unit": 3,
            // "min_nights": 7} on a season where unit 3 costs 20000 keeps 20000 and changes only
            // the minimum.
            long? price = r.TryGetPropertyValue("price_cents", out var p) && p is null
                ? null
                : Cents(r, "price_cents") ?? old?.Price ?? throw new Refused("Rate für „" + unit.Name + "“: price_cents fehlt.");
            // The other fields fall back the same way: first the existing rate, then the unit's
            // base minimum nights and extra-person charge, an empty day list and week price 0. For
            // season.create, existing is empty and seasonId 0, so every value comes from the input
            // or the unit.
            list.Add(new RateChange(unit, price,
                IntIn(r, "min_nights", 1, 60) ?? old?.MinNights ?? unit.BaseMinNights,
                r.ContainsKey("arrival_days") ? ArrivalDays(r["arrival_days"]) : old?.ArrivalDays ?? Array.Empty<int>(),
                Cents(r, "week_price_cents") ?? old?.WeekPrice ?? 0,
                Cents(r, "extra_person_cents") ?? old?.ExtraPerson ?? unit.ExtraPerson));
        }
        return list;
    }

    /// <summary>
    /// Rates are written one by one, after the season row exists, because they need its id.
    /// </summary>
    private static async Task ApplyRatesAsync(BookingStore store, long seasonId, IEnumerable<RateChange> changes, CancellationToken ct)
    {
        foreach (var c in changes)
            await store.SetRateAsync(c.Unit.Id, seasonId, c.Price, c.MinNights, c.Days, c.Week, c.Extra, ct);
    }

    /// <summary>
    /// Die Felder einer Saison; ein vertauschter Zeitraum wird umgedreht.
    /// </summary>
    private static Dictionary<string, object?> SeasonValues(JsonObject o, Season? s)
    {
        var v = new Dictionary<string, object?>();
        var name = Str(o, "name");
        if (name is not null) v["name"] = B.Clip(name, 80) is { Length: > 0 } n ? n : throw new Refused("Der Name darf nicht leer sein.");
        // from and to are handled as a pair whenever either is given or the season is new, and the
        // missing side comes from the stored season. A new season needs both, because Day refuses
        // a missing date.
        if (o.ContainsKey("from") || o.ContainsKey("to") || s is null)
        {
            var from = o.ContainsKey("from") || s is null ? Day(o, "from") : B.Iso(s.From);
            var to = o.ContainsKey("to") || s is null ? Day(o, "to") : B.Iso(s.To);
            // Ordinal comparison of the fixed-width ISO texts orders them by date, so from
            // 2027-08-31 with to 2027-07-01 is stored as 07-01 to 08-31.
            if (string.CompareOrdinal(to, from) < 0) (from, to) = (to, from);
            v["from_day"] = from;
            v["to_day"] = to;
        }
        // rank is clamped into 0–99, and SeasonCreateAsync defaults it to 1.
        if (IntIn(o, "rank", 0, 99) is { } rank) v["rank"] = rank;
        var color = Str(o, "color");
        if (color is not null)
            v["color"] = HexColor.IsMatch(color.Trim()) ? color.Trim() : throw new Refused("color: eine Farbe wie #2563eb.");
        return v;
    }

    /// <summary>
    /// Not wrapped in Guard; a house filter is resolved with HouseAsync and its Refused is caught
    /// here.
    /// </summary>
    private static async Task<JsonNode> SeasonListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        var houses = (await store.PropertiesAsync(ct)).ToList();
        if (Str(o, "house") is { Length: > 0 })
        {
            try { houses = [await HouseAsync(store, o, ct)]; }
            catch (Refused r) { return Answer("failed", r.Message); }
        }
        var all = await store.UnitsAsync(ct);
        var arr = new JsonArray();
        foreach (var h in houses)
            foreach (var n in await SeasonsJsonAsync(store, h, all.Where(u => u.PropertyId == h.Id).ToList(), ct))
                arr.Add(n.DeepClone());
        return Answer("applied", arr.Count + " Saison(s), Beträge in Cent " + BookingPlugin.Currency(ctx) + ".", arr);
    }

    private static Task<JsonNode> SeasonCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            var house = await HouseAsync(store, o, ct);
            var name = Str(o, "name");
            // The name is checked before SeasonValues, so v["name"] is always set when it is cast
            // below.
            if (name is null || name.Trim().Length == 0) return Answer("failed", "Bitte einen Namen angeben (name).");
            var v = SeasonValues(o, null);
            var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == house.Id).ToList();
            // Rates are validated before the duplicate check and before any write, so a bad rate
            // leaves no season behind.
            var changes = RateChanges(o, units, [], 0);
            // A season counts as a duplicate only with the same name, ignoring case, and the same
            // from and to. The same name with other dates creates a second season.
            if ((await store.SeasonsAsync(house.Id, ct)).FirstOrDefault(s => string.Equals(s.Name, (string)v["name"]!, StringComparison.OrdinalIgnoreCase)
                && B.Iso(s.From) == (string)v["from_day"]! && B.Iso(s.To) == (string)v["to_day"]!) is { } same)
                return Answer("skipped-exists", "Die Saison „" + same.Name + "“ gibt es in diesem Zeitraum schon (season.update ändert ihre Preise).",
                    new JsonObject { ["id"] = same.Id });
            v["property_id"] = house.Id;
            v.TryAdd("rank", 1);
            v.TryAdd("color", "#2563eb");
            // The season row is inserted first, and its rates are written afterwards with the new
            // id.
            var id = await store.Seasons.InsertAsync(v, ct);
            await ApplyRatesAsync(store, id, changes, ct);
            ctx.Log($"Saison #{id} „{v["name"]}“ angelegt über eine Operation");
            return Answer("applied", $"Saison „{v["name"]}“ ({B.Date((string)v["from_day"]!)} – {B.Date((string)v["to_day"]!)}) angelegt"
                + (changes.Count > 0 ? $", {changes.Count} Preis(e)." : "."),
                new JsonObject { ["id"] = id },
                Undo(SeasonRemove.Name, new JsonObject { ["id"] = id }));
        });

    private static async Task<(Season Season, List<Unit> Units, List<Rate> Rates)> SeasonOfAsync(BookingStore store, JsonObject o, CancellationToken ct)
    {
        // season wins over id. The unit list and rates are limited to the season's own house,
        // which RateChanges and SeasonJson rely on.
        var id = Whole(o, "season") ?? Whole(o, "id") ?? throw new Refused("Bitte die Saison angeben (season: id).");
        var s = await store.SeasonAsync(id, ct) ?? throw new Refused($"Saison {id} nicht gefunden.");
        var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == s.PropertyId).ToList();
        return (s, units, await store.RatesAsync(units.Select(u => u.Id), ct));
    }

    /// <summary>
    /// `undo`: die Saison mit ihren Preisen, wie sie vor der Änderung stand.
    /// </summary>
    private static Task<JsonNode> SeasonUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            var (s, units, rates) = await SeasonOfAsync(store, o, ct);
            var v = SeasonValues(o, s);
            // The existing rates are passed in so that a partly given rate keeps its other fields.
            var changes = RateChanges(o, units, rates, s.Id);
            if (v.Count == 0 && changes.Count == 0) return Answer("skipped", "Nichts zu ändern.");
            // The snapshot is taken before any write, so the undo brings back the previous rates,
            // not the new ones.
            var before = SeasonJson(s, units, rates);
            // The season row is updated only when one of its own fields changed; updates that
            // touch only rates skip it.
            if (v.Count > 0) await store.Seasons.UpdateAsync(s.Id, v, ct);
            await ApplyRatesAsync(store, s.Id, changes, ct);
            return Answer("applied", "Saison „" + (v.GetValueOrDefault("name") as string ?? s.Name) + "“ geändert"
                + (changes.Count > 0 ? $", {changes.Count} Preis(e)." : "."),
                new JsonObject { ["id"] = s.Id }, Undo(SeasonRestore.Name, before));
        });

    private static Task<JsonNode> SeasonDeleteAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var store = new BookingStore(ctx.Data);
            var (s, units, rates) = await SeasonOfAsync(store, Args(args), ct);
            // The snapshot is built from data read before the delete. Restoring it inserts a new
            // season with a new id, since the old id no longer exists.
            await store.DeleteSeasonAsync(s.Id, ct);
            return Answer("applied", "Saison „" + s.Name + "“ gelöscht.",
                new JsonObject { ["id"] = s.Id }, Undo(SeasonRestore.Name, SeasonJson(s, units, rates)));
        });

    /// <summary>
    /// Not wrapped in Guard; it serves as season.create's undo and deletes through
    /// DeleteSeasonAsync, as season.delete does. A season already gone gives skipped.
    /// </summary>
    private static async Task<JsonNode> SeasonRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var s = await store.SeasonAsync(Whole(Args(args), "id") ?? 0, ct);
        if (s is null) return Answer("skipped", "Die Saison gibt es nicht mehr.");
        await store.DeleteSeasonAsync(s.Id, ct);
        return Answer("applied", "Saison „" + s.Name + "“ entfernt.");
    }

    /// <summary>
    /// Stellt eine Saison mit ihren Preisen wieder her; Einheiten ohne
    /// aufgezeichnete Rate verlieren ihre Rate in dieser Saison.
    /// </summary>
    private static async Task<JsonNode> SeasonRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        // The snapshot's house must still exist; otherwise nothing is written and the answer is
        // skipped.
        long houseId = Whole(o, "house") ?? 0L;
        if (await store.PropertyAsync(houseId, ct) is null) return Answer("skipped", "Das Objekt der Saison gibt es nicht mehr.");
        // Values are taken from the snapshot as they are, without the SeasonValues checks. Absent
        // texts become "", and rank defaults to 1.
        var v = new Dictionary<string, object?>
        {
            ["property_id"] = houseId, ["name"] = Str(o, "name") ?? "", ["from_day"] = Str(o, "from") ?? "",
            ["to_day"] = Str(o, "to") ?? "", ["rank"] = Whole(o, "rank") ?? 1L, ["color"] = Str(o, "color") ?? "",
        };
        long id;
        // An existing season is overwritten in place; a deleted one is inserted again and gets a
        // new id.
        if (await store.SeasonAsync(Whole(o, "id") ?? 0, ct) is { } s)
        {
            id = s.Id;
            await store.Seasons.UpdateAsync(id, v, ct);
        }
        else
            id = await store.Seasons.InsertAsync(v, ct);
        var recorded = o["rates"] as JsonArray ?? new JsonArray();
        var recordedOn = recorded.OfType<JsonObject>().ToList();
        // Every unit of the house is reset. Units without a recorded rate get a null price, which
        // drops any rate added since. For example, a snapshot with rates for units 3 and 4, taken
        // before an update that added unit 5, restores 3 and 4 and clears 5.
        foreach (var u in (await store.UnitsAsync(ct)).Where(u => u.PropertyId == houseId))
        {
            // A recorded rate without price_cents is written with price 0 rather than removed, and
            // without min_nights it gets 1.
            if (recordedOn.FirstOrDefault(x => Whole(x, "unit") == u.Id) is not { } r)
                await store.SetRateAsync(u.Id, id, null, 1, [], 0, 0, ct);
            else
                await store.SetRateAsync(u.Id, id, Whole(r, "price_cents") ?? 0, (int)(Whole(r, "min_nights") ?? 1),
                    ArrivalDays(r["arrival_days"]), Whole(r, "week_price_cents") ?? 0, Whole(r, "extra_person_cents") ?? 0, ct);
        }
        return Answer("applied", $"Saison „{v["name"]}“ wiederhergestellt.");
    }

    /// <summary>
    /// Serves as the undo snapshot for fee.update and fee.delete, and FeeRestoreAsync reads these
    /// keys. unit 0 means every unit of the house.
    /// </summary>
    private static JsonObject FeeJson(Fee f)
        => new()
        {
            ["id"] = f.Id, ["house"] = f.PropertyId, ["unit"] = f.UnitId, ["name"] = f.Name,
            ["amount_cents"] = f.Amount, ["per"] = f.Per, ["optional"] = f.Optional,
            ["tourist_tax"] = f.TouristTax, ["children"] = f.Children, ["sort"] = f.Sort,
        };

    /// <summary>
    /// Die Felder einer Gebühr aus der Operation; nicht genannte bleiben.
    /// </summary>
    private static Dictionary<string, object?> FeeValues(JsonObject o, List<Unit> houseUnits)
    {
        var v = new Dictionary<string, object?>();
        var name = Str(o, "name");
        if (name is not null) v["name"] = B.Clip(name, 120) is { Length: > 0 } n ? n : throw new Refused("Der Name darf nicht leer sein.");
        if (Cents(o, "amount_cents") is { } a) v["amount"] = a;
        var per = Str(o, "per");
        // per must be one of the FeePer keys after trimming.
        if (per is not null)
            v["per"] = FeePer.Keys.Contains(per.Trim()) ? per.Trim() : throw new Refused("per: einer von " + string.Join(", ", FeePer.Keys) + ".");
        var unit = Str(o, "unit");
        // unit may be given as a number or as text. "" or "0" mean all units; anything else must
        // be an id or slug among this house's units.
        if (unit is not null)
            v["unit_id"] = unit.Trim() is "" or "0" ? 0L : UnitOf(houseUnits, unit).Id;
        // optional and tourist_tax must be JSON booleans when they are present.
        foreach (var key in new[] { "optional", "tourist_tax" })
            if (o.ContainsKey(key))
                v[key] = Flag(o, key) is { } b ? b : throw new Refused(key + " ist true oder false.");
        var children = Str(o, "children");
        if (children is not null)
            v["children"] = children.Trim() is "full" or "half" or "free" ? children.Trim()
                : throw new Refused("children: full, half oder free.");
        if (IntIn(o, "sort", -999, 999) is { } s) v["sort"] = s;
        return v;
    }

    /// <summary>
    /// Not wrapped in Guard, like the other list handlers. Without house, the fees of every house
    /// are listed, grouped by house.
    /// </summary>
    private static async Task<JsonNode> FeeListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        var all = (await store.PropertiesAsync(ct)).ToList();
        if (Str(o, "house") is { Length: > 0 })
        {
            try { all = [await HouseAsync(store, o, ct)]; }
            catch (Refused r) { return Answer("failed", r.Message); }
        }
        var arr = new JsonArray();
        foreach (var h in all)
            foreach (var f in await store.FeesAsync(h.Id, ct)) arr.Add(FeeJson(f));
        return Answer("applied", arr.Count + " Gebühr(en), Beträge in Cent " + BookingPlugin.Currency(ctx) + ".", arr);
    }

    /// <summary>
    /// `undo`: die Gebühr wieder entfernen.
    /// </summary>
    private static Task<JsonNode> FeeCreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            var house = await HouseAsync(store, o, ct);
            var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == house.Id).ToList();
            // Fields are validated before the name and amount checks, so an invalid per or unit is
            // reported first.
            var fee = FeeValues(o, units);
            if (fee.GetValueOrDefault("name") is not string name) return Answer("failed", "Bitte einen Namen angeben (name).");
            if (!fee.ContainsKey("amount")) return Answer("failed", "Bitte den Betrag angeben (amount_cents, ganze Cent).");
            fee["property_id"] = house.Id;
            fee.TryAdd("per", "stay");
            fee.TryAdd("unit_id", 0L);
            fee.TryAdd("optional", false);
            fee.TryAdd("tourist_tax", false);
            fee.TryAdd("children", "full");
            fee.TryAdd("sort", 0);
            var existing = await store.FeesAsync(house.Id, ct);
            // A fee is a duplicate only with the same name and the same unit_id, so the same fee
            // for all units and for unit 3 can exist side by side. unit_id is always a long here,
            // set either by FeeValues or by the default above.
            if (existing.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)
                && f.UnitId == (long)fee["unit_id"]!) is { } same)
                return Answer("skipped-exists", "Die Gebühr „" + same.Name + "“ gibt es schon (fee.update ändert sie).",
                    new JsonObject { ["id"] = same.Id });
            var id = await store.Fees.InsertAsync(fee, ct);
            ctx.Log($"Gebühr #{id} „{name}“ angelegt über eine Operation");
            return Answer("applied", "Gebühr „" + name + "“ angelegt.",
                new JsonObject { ["id"] = id },
                Undo(FeeRemove.Name, new JsonObject { ["id"] = id }));
        });

    /// <summary>
    /// fee wins over id, and unknown ids are refused.
    /// </summary>
    private static async Task<Fee> FeeOfAsync(BookingStore store, JsonObject o, CancellationToken ct)
        => (Whole(o, "fee") ?? Whole(o, "id")) is { } id
            ? await FeeAsync(store, id, ct) ?? throw new Refused($"Gebühr {id} nicht gefunden.")
            : throw new Refused("Bitte die Gebühr angeben (fee: id).");

    /// <summary>
    /// `undo`: die Gebühr, wie sie vor der Änderung stand.
    /// </summary>
    private static Task<JsonNode> FeeUpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var store = new BookingStore(ctx.Data);
            var f = await FeeOfAsync(store, o, ct);
            // A unit named in the update is resolved among the units of the fee's own house.
            var v = FeeValues(o, (await store.UnitsAsync(ct)).Where(u => u.PropertyId == f.PropertyId).ToList());
            if (v.Count == 0) return Answer("skipped", "Nichts zu ändern.");
            await store.Fees.UpdateAsync(f.Id, v, ct);
            // The undo snapshot is the fee as loaded before the write.
            return Answer("applied", "Gebühr „" + (v.GetValueOrDefault("name") as string ?? f.Name) + "“ geändert.",
                new JsonObject { ["id"] = f.Id }, Undo(FeeRestore.Name, FeeJson(f)));
        });

    private static Task<JsonNode> FeeDeleteAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var store = new BookingStore(ctx.Data);
            var f = await FeeOfAsync(store, Args(args), ct);
            // Restoring this snapshot inserts the fee again with a new id, because the old row is
            // gone.
            await store.Fees.DeleteAsync(f.Id, ct);
            return Answer("applied", "Gebühr „" + f.Name + "“ gelöscht.", new JsonObject { ["id"] = f.Id }, Undo(FeeRestore.Name, FeeJson(f)));
        });

    /// <summary>
    /// Not wrapped in Guard; it serves as fee.create's undo, and a fee already deleted gives
    /// skipped.
    /// </summary>
    private static async Task<JsonNode> FeeRemoveAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var f = await FeeAsync(store, Whole(Args(args), "id") ?? 0, ct);
        if (f is null) return Answer("skipped", "Die Gebühr gibt es nicht mehr.");
        await store.Fees.DeleteAsync(f.Id, ct);
        return Answer("applied", "Gebühr „" + f.Name + "“ entfernt.");
    }

    /// <summary>
    /// Requires the snapshot's house to exist. The fee is then updated in place if its id still
    /// exists, or inserted anew with a new id. Missing snapshot fields fall back to the same
    /// defaults as fee.create.
    /// </summary>
    private static async Task<JsonNode> FeeRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = Args(args);
        var store = new BookingStore(ctx.Data);
        var house = Whole(o, "house") ?? 0L;
        if (await store.PropertyAsync(house, ct) is null)
            return Answer("skipped", "Das Objekt der Gebühr gibt es nicht mehr.");
        var v = new Dictionary<string, object?>
        {
            ["property_id"] = house, ["unit_id"] = Whole(o, "unit") ?? 0L,
            ["name"] = Str(o, "name") ?? "", ["amount"] = Whole(o, "amount_cents") ?? 0L,
            ["per"] = Str(o, "per") ?? "stay", ["optional"] = Flag(o, "optional") ?? false,
            ["tourist_tax"] = Flag(o, "tourist_tax") ?? false, ["children"] = Str(o, "children") ?? "full",
            ["sort"] = Whole(o, "sort") ?? 0L,
        };
        if (await FeeAsync(store, Whole(o, "id") ?? 0, ct) is { } f)
            await store.Fees.UpdateAsync(f.Id, v, ct);
        else
            await store.Fees.InsertAsync(v, ct);
        return Answer("applied", $"Gebühr „{v["name"]}“ wiederhergestellt.");
    }

    // ------------------------- Kanäle ------------------------------------

    /// <summary>
    /// Der Kanalabgleich unter den Betriebsoperationen: Portal-Kalender (iCal)
    /// und die Anbindung an Rentlio — auflisten, anstoßen, Unit-Types lesen und
    /// Einheiten zuordnen (mit Rückgängig).
    /// </summary>
    private static void RegisterChannels(IPluginBuilder b)
    {
        b.Operation(ChannelList, ChannelListAsync);
        b.Operation(ChannelSync, ChannelSyncAsync);
        b.Operation(ChannelTypes, ChannelTypesAsync);
        b.Operation(ChannelMap, ChannelMapAsync);
        b.Operation(ChannelRestore, ChannelRestoreAsync);
    }

    /// <summary>
    /// Uses the round-trip ("o") format; null stays null and becomes JSON null.
    /// </summary>
    private static string? Stamp(DateTime? t)
        => t?.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the host of an address is shown. An empty url reads as "eingefügt", and text that is
    /// not an absolute URI reads as "?".
    /// </summary>
    private static string Host(string url)
        => url.Length == 0 ? "eingefügt" : Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "?";

    /// <summary>
    /// Passes a stored message through BookingStrings.Shown with BookingStrings.German. Used for
    /// feed errors, pull errors and mapping warnings.
    /// </summary>
    private static string German(string packed)
        => BookingStrings.Shown(BookingStrings.German, packed);

    /// <summary>
    /// Die Portal-Kalender je Einheit mit ihrem Stand und die Rentlio-Anbindung mit der Zuordnung;
    /// Adressen nur als Hostname.
    /// </summary>
    private static async Task<JsonNode> ChannelListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var units = (await new BookingStore(ctx.Data).UnitsAsync(ct)).ToDictionary(u => u.Id);
        // Je Portal-Kalender: Einheit, Name, nur der Host der Adresse (sie trägt oft ein Token),
        // wann zuletzt gelesen und geändert, der Fehler und die Konflikte als deutscher Text.
        var feeds = new JsonArray([.. (await BookingIcal.FeedsAsync(ctx.Data, ct)).Select(f => new JsonObject
        {
            ["id"] = f.Id, ["unit"] = f.UnitId, ["unit_name"] = units.GetValueOrDefault(f.UnitId)?.Name ?? "",
            ["name"] = f.Name, ["host"] = Host(f.Url), ["last_read"] = Stamp(f.LastOk), ["last_change"] = Stamp(f.LastChange),
            ["error"] = f.LastError.Length > 0 ? German(f.LastError) : null, ["events"] = f.Events,
            ["conflicts"] = new JsonArray([.. f.Conflicts.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => (JsonNode)German(c))]),
            ["empty_kept"] = f.EmptySince is not null,
        })]);
        // Rentlio: verbunden, der letzte Abgleich (ein Fehler, wenn er nicht „OK“ war) und je
        // zugeordneter Einheit ihr Unit-Type und der Stand des Schließens.
        var (last, result) = await new BookingRentlio(ctx.Data).TaskRunAsync("pull", ct);
        var connected = BookingRentlio.Connected(ctx);
        var rentlio = new JsonObject
        {
            ["connected"] = connected, ["last_sync"] = Stamp(last),
            ["error"] = last is not null && !result.StartsWith("OK", StringComparison.Ordinal) ? German(result) : null,
            ["map"] = new JsonArray([.. (await BookingRentlio.MapAsync(ctx.Data, ct)).Select(m => new JsonObject
            {
                ["unit"] = m.UnitId, ["unit_name"] = units.GetValueOrDefault(m.UnitId)?.Name ?? "",
                ["type"] = m.TypeId, ["type_name"] = m.TypeName, ["property_name"] = m.PropertyName,
                ["closed_days"] = m.Closed.Count, ["pushed_at"] = Stamp(m.PushedAt),
                ["push_error"] = m.PushError.Length > 0 ? German(m.PushError) : null,
            })]),
        };
        return Answer("applied", $"{feeds.Count} Portal-Kalender; Rentlio {(connected ? "verbunden" : "nicht verbunden")}.",
            new JsonObject { ["feeds"] = feeds, ["rentlio"] = rentlio });
    }

    private static Task<JsonNode> ChannelSyncAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            var o = Args(args);
            var feedId = Whole(o, "feed");
            var all = Flag(o, "all") ?? false;
            var rentlio = Flag(o, "rentlio") ?? false;
            // When none of feed, all or rentlio is given, everything is synced: all feeds, then
            // the BookingRentlio pull and push.
            if (feedId is null && !all && !rentlio) all = rentlio = true;
            var lines = new List<string>();
            // Feeds without a url cannot be fetched and are skipped; when one feed is asked for,
            // only that one passes.
            var feeds = (await BookingIcal.FeedsAsync(ctx.Data, ct))
                .Where(f => f.Url.Length > 0 && (all || f.Id == feedId)).ToList();
            // A requested feed that is unknown or has no url is refused before any feed runs.
            if (feedId is { } fid && feeds.All(f => f.Id != fid))
                throw new Refused($"Portal-Kalender {fid} nicht gefunden (oder eingefügt, ohne Adresse).");
            foreach (var f in feeds)
            {
                // Feeds run one after another. Each is read again afterwards, so its line reports
                // the stored state: the last error, an empty read that keeps the old bookings, or
                // the event count.
                await BookingIcal.RunAsync(ctx, f, ct, null, true);
                var after = await BookingIcal.FeedAsync(ctx.Data, f.Id, ct);
                lines.Add(after is null ? f.Name
                    : after.LastError.Length > 0 ? f.Name + ": Fehler – " + German(after.LastError)
                    : after.EmptySince is not null ? f.Name + ": leer gelesen, Belegungen bleiben bis zum nächsten Lesen"
                    : $"{f.Name}: {after.Events} Belegungen");
            }
            if (rentlio)
            {
                // Not being connected is an error only when rentlio alone was asked for. When all
                // feeds or a feed were requested too, the BookingRentlio step is skipped without a
                // message.
                if (!BookingRentlio.Connected(ctx))
                {
                    if (feedId is null && !all)
                        throw new Refused("Rentlio ist nicht verbunden (API-Schlüssel unter Einstellungen → Kanäle).");
                }
                else
                {
                    // Pull runs before push. A pull error is reported in the line but does not
                    // stop the push.
                    var pull = await BookingRentlio.PullAsync(ctx, ct);
                    await BookingRentlio.PushAsync(ctx, ct);
                    lines.Add(pull.Error.Length > 0
                        ? "Rentlio: Fehler – " + German(pull.Error)
                        : $"Rentlio: {pull.Created} neu, {pull.Updated} geändert, {pull.Cancelled} storniert");
                }
            }
            // The per-feed and BookingRentlio lines are joined with "; " into one message.
            return Answer("applied", lines.Count == 0 ? "Nichts abzugleichen." : string.Join("; ", lines));
        });

    private static Task<JsonNode> ChannelTypesAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => Guard(async () => {
            if (!BookingRentlio.Connected(ctx))
                throw new Refused("Rentlio ist nicht verbunden (API-Schlüssel unter Einstellungen → Kanäle).");
            var list = new JsonArray();
            foreach (var t in await BookingRentlio.TypesAsync(ctx, ct))
                list.Add(new JsonObject
                {
                    ["property"] = t.PropertyId, ["property_name"] = t.PropertyName,
                    ["type"] = t.TypeId, ["name"] = t.TypeName, ["max_persons"] = t.MaxOccupancy,
                });
            // Answers with status ok rather than applied, since it only reads.
            return Answer("ok", $"{list.Count} Unit-Types in Rentlio.", list);
        });

    /// <summary>
    /// channel.map and channel.restore share one core. Only channel.map passes undoable, so running
    /// the restore produces no further undo record.
    /// </summary>
    private static Task<JsonNode> ChannelMapAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => ChannelMapCoreAsync(ctx, args, ct, true);

    private static Task<JsonNode> ChannelRestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
        => ChannelMapCoreAsync(ctx, args, ct, false);

    /// <summary>
    /// Ordnet eine Einheit einem Rentlio-Unit-Type zu oder löst die Zuordnung;
    /// `undo` (nur bei channel.map): die vorige Zuordnung.
    /// </summary>
    private static Task<JsonNode> ChannelMapCoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct, bool undoable)
        => Guard(async () => {
            // Checked before any argument is read, so an unconnected site is refused even when the
            // input is also invalid.
            if (!BookingRentlio.Connected(ctx))
                throw new Refused("Rentlio ist nicht verbunden (API-Schlüssel unter Einstellungen → Kanäle).");
            var o = Args(args);
            // The unit is resolved across all houses by unit or id.
            var unit = UnitOf(await new BookingStore(ctx.Data).UnitsAsync(ct), KeyOf(o, "unit"));
            // type must be present but may be JSON null, which unmaps. A missing key is refused,
            // so an unmap is never implied.
            if (!o.ContainsKey("type"))
                throw new Refused("type fehlt: die id eines Unit-Types aus channel.types, oder null zum Lösen.");
            var type = Whole(o, "type");
            // A null type makes the lifted comparison false, so only zero and negative ids are
            // refused here: type 0 is refused, while null passes.
            if (type <= 0)
                throw new Refused("type muss eine id aus channel.types sein (oder null).");
            var before = (await BookingRentlio.MapAsync(ctx.Data, ct)).FirstOrDefault(m => m.UnitId == unit.Id);
            // Nothing is written when nothing changes, that is, when the unit is unmapped and type
            // is null, or already mapped to the same type. The answer is then unchanged, with no
            // undo.
            if (before is null ? type is null : before.TypeId == type)
                return Answer("unchanged", "„" + unit.Name + "“ ist schon so zugeordnet.");
            // SetMapAsync may return a warning text. The mapping is read again to check that the
            // change took effect; if it did not, the warning, or "Nicht zugeordnet.", becomes the
            // refusal.
            var warning = await BookingRentlio.SetMapAsync(ctx, unit.Id, type, ct);
            var after = (await BookingRentlio.MapAsync(ctx.Data, ct)).FirstOrDefault(m => m.UnitId == unit.Id);
            if (after is null ? type is not null : after.TypeId != type)
                throw new Refused(warning is null ? "Nicht zugeordnet." : German(warning));
            // When type is non-null and the check above passed, after is non-null, which the !
            // below relies on.
            var message = type is null
                ? "„" + unit.Name + "“ ist nicht mehr mit Rentlio verbunden."
                : $"„{unit.Name}“ ist jetzt Rentlio-Unit-Type „{after!.TypeName}“.";
            if (warning is not null) message += " Hinweis: " + German(warning);
            // The undo carries the previous type id, or null if the unit was unmapped, so
            // channel.restore either maps back or unmaps.
            return Answer("applied", message,
                new JsonObject { ["unit"] = unit.Id, ["type"] = type },
                undoable ? Undo(ChannelRestore.Name, new JsonObject { ["unit"] = unit.Id, ["type"] = before?.TypeId }) : null);
        });
}
