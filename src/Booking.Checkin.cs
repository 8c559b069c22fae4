/*
 * Collects, checks, stores and exports the registration data of every traveller on a booking. A
 * profile, taken from the setting or from the property's country, decides which Fields keys each
 * person must fill in. Form renders those inputs under names like "t{i}_{key}", Read validates the
 * posted values under the same names, and SaveAsync replaces the booking's traveller rows in one
 * transaction and can copy them as JSON onto the guest card. RememberedAsync turns that JSON back
 * into prefill, Csv and Pdf export the stored travellers, and PurgeAsync deletes them after the
 * retention period. Columns, derived from Fields, is the one column list shared by the table rows,
 * the guest-card JSON and the CSV.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Online-Check-in: der Gast trägt die Meldedaten seiner Mitreisenden selbst ein. Der Vermieter bekommt
/// sie fertig, als PDF-Meldeformular zum Ausdrucken oder als CSV-Spalten beim Export. Die Eingabemaske
/// richtet sich nach dem Land der Unterkunft: Kroatien mit Geschlecht, Wohnort und Ausweis,
/// Deutschland/Österreich mit der Anschrift der Hauptperson, Italien mit Geburtsort und Ausweis. Sonst
/// reicht ein Standardsatz.
/// </summary>
public static class BookingCheckin
{
    /// <summary>Einstellungen.</summary>
    public static void Declare(ISettingsBuilder s)
    {
        // The options start with "auto" followed by every key of Profiles, so a new profile
        // becomes selectable without changing this method.
        var setProfile = s.Add(new SettingSpec(ProfileKey, "booking.checkin.set.profile", SettingKind.Segmented)
        {
            Group = "booking.checkin.group",
            Default = "auto",
            Options = new[] { new FieldOption("auto", "booking.checkin.set.auto") }.Concat(Profiles.Select(p => new FieldOption(p.Key, p.Value.Name))).ToArray(),
            Help = "booking.checkin.set.profileHelp",
        });
        // Each further setting is added on the spec returned by the previous Add. Min and Max
        // bound the inputs, but PurgeAsync still checks the retention value itself and falls back
        // to 12.
        var setDays = setProfile.Add(new SettingSpec(DaysKey, "booking.checkin.set.days", SettingKind.Number) { Default = "7", Min = 1, Max = 60 });
        setDays.Add(new SettingSpec(RetentionKey, "booking.checkin.set.retention", SettingKind.Number) { Default = "12", Min = 1, Max = 120, Help = "booking.checkin.set.retentionHelp" });
    }

    /// <summary>
    /// ProfileKey is read by ProfileFor and RetentionKey by PurgeAsync; both read their values as
    /// strings from ctx.Settings.
    /// </summary>
    public const string ProfileKey = "checkinProfile", DaysKey = "checkinDays", RetentionKey = "checkinRetentionMonths";

    /// <summary>Welches Formular wird NACH DEM RECHT DES UNTERKUNFTSLANDES verlangt – nicht nach der
    /// Anrede des Gastes.</summary>
    public static string ProfileFor(IPluginContext ctx, Property? house)
    {
        // A stored value that is a Profiles key wins over the country. "auto", a missing setting
        // or any unknown value falls through to the country mapping.
        var forced = ctx.Settings.Get(ProfileKey) ?? "auto";
        if (Profiles.ContainsKey(forced)) return forced;
        // A null house or an unmapped country gives "simple". For example, Country "AT" gives
        // "de", the same as "DE".
        return house?.Country switch
        {
            "HR" => "hr",
            "DE" or "AT" => "de",
            "IT" => "it",
            _ => "simple",
        };
    }

    /// <summary>Profil + gemeinsame Felder, in dieser Reihenfolge.</summary>
    public static IEnumerable<string> FieldsOf(string profile, int idx) => [.. Profiles[profile].Fields, .. idx == 0 ? Profiles[profile].Extra : []];

    /// <summary>
    /// For an unknown key, FirstOrDefault yields a default tuple whose Label is null, so the key
    /// itself is returned.
    /// </summary>
    public static string Label(string key) => Fields.FirstOrDefault(f => f.Key == key).Label ?? key;
    /// <summary>Die Anzeigebeschriftung im Formular, in der CSV und in der PDF, in der gewählten Sprache.
    /// Schlüssel außerhalb der Feldliste behalten die Rohkennung.</summary>
    public static string Label(Tr t, string key) => Fields.Any(f => f.Key == key) ? t($"booking.checkin.f.{key}") : key;

    /// <summary>Die Anzeigeform eines WÄHLBAREN Wertes. Gespeichert wird allein der deutsche Wert;
    /// dargestellt wird der Text der gewählten Sprache. Unbekannter Wert: unverändert durchreichen.</summary>
    internal static string OptionText(Tr t, string value) => !OptionKeys.TryGetValue(value, out var key) ? value : t(key);

    /// <summary>
    /// The lookup goes by position in ArrivalTimes. Index 0 (the empty entry) and -1 (an unknown
    /// value) return the value unchanged. "16–18 Uhr" sits at index 3 and maps to
    /// "booking.checkin.arr.3", so reordering ArrivalTimes changes which text each stored value
    /// shows.
    /// </summary>
    internal static string ArrivalText(Tr t, string value)
    {
        var i = Array.IndexOf(ArrivalTimes, value);
        return i <= 0 ? value : t("booking.checkin.arr." + i.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Every key of Columns is read as text for each row, whatever profile was used when saving,
    /// and idx becomes the Traveller's position.
    /// </summary>
    public static async Task<List<Traveller>> TravellersAsync(IPluginData data, long bookingId, CancellationToken ct = default) =>
        (await data.Table("travellers").QueryAsync(DataQuery.Everything.Eq("booking_id", bookingId).OrderBy("idx"), ct))
        .Select(r => new Traveller((int)r.Int("idx"), Columns.ToDictionary(c => c, c => r.Text(c)))).ToList();

    /// <summary>Ersetzt die Reisenden der Buchung und stempelt sie ab. <paramref name="remember"/> legt
    /// die Meldedaten unter dem Gast ab, damit der NÄCHSTE Aufenthalt nur anzupassen ist.</summary>
    public static async Task SaveAsync(IPluginData data, Booking b, IReadOnlyList<Traveller> people, string arrivalTime, string travel, bool remember, CancellationToken ct = default, bool touchCard = true)
    {
        // Deleting, inserting, stamping the booking and updating the guest card run in one
        // transaction, so a failure leaves the earlier check-in intact. The note is written only
        // after the transaction.
        await data.InTransactionAsync(async tx =>
        {
            // Removing the booking's old rows first lets a repeated submission replace the
            // travellers instead of adding duplicates.
            await tx.Table("travellers").DeleteWhereAsync(DataQuery.Everything.Eq("booking_id", b.Id), ct);
            // Each row stores every column of Columns, clipped to 120 characters to match the
            // form's maxlength.
            foreach (var t in people)
                await tx.Table("travellers").InsertAsync(new Dictionary<string, object?>
                {
                    ["booking_id"] = b.Id, ["idx"] = t.Idx, ["created"] = DateTime.UtcNow,
                }.Concat(Columns.Select(c => new KeyValuePair<string, object?>(c, B.Clip(t.Get(c), 120)))).ToDictionary(x => x.Key, x => x.Value), ct);

            // The check-in timestamp is set on every save. The travel text is clipped to 200
            // characters, like its input field, and the arrival time to 40.
            await tx.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object?>
            {
                ["checkin_at"] = DateTime.UtcNow, ["arrival_time"] = B.Clip(arrivalTime, 40), ["travel"] = B.Clip(travel, 200),
            }, ct);

            // When remember is false, keep stays null and "checkin" is written as an empty string.
            // Saving without ticking the box therefore clears data remembered from an earlier
            // stay.
            if (b.GuestId > 0 && touchCard)
            {
                JsonArray? keep = null;
                if (remember)
                {
                    keep = [];
                    foreach (var t in people)
                    {
                        var o = new JsonObject();
                        foreach (var c in Columns) o[c] = t.Get(c);
                        keep.Add(o);
                    }
                }
                // If the guest card no longer exists, the update is skipped without error.
                if (await tx.Table("guests").GetAsync(b.GuestId, ct) is { } card)
                    await tx.Table("guests").UpdateAsync(b.GuestId, BookingFederation.StampLocal(card, new Dictionary<string, object?>
                    {
                        ["checkin"] = keep?.ToJsonString() ?? "",
                        ["updated"] = DateTime.UtcNow,
                    }, DateTime.UtcNow), ct);
            }
        }, ct);
        // The note mentions remembering only when the card was actually touched. With one
        // traveller it reads "1 Person", otherwise "Personen".
        await BookingFlow.NoteAsync(data, b.Id, "Online-Check-in ausgefüllt (" + people.Count + (people.Count == 1 ? " Person" : " Personen") + ")" + (remember && touchCard ? ", für den nächsten Aufenthalt gemerkt" : ""), ct);
    }

    /// <summary>Die unter dem Gast gemerkten Meldedaten für den nächsten Aufenthalt.</summary>
    public static async Task<List<Traveller>> RememberedAsync(IPluginData data, long guestId, CancellationToken ct = default)
    {
        // Returns an empty list when there is no guest, no card, or "checkin" is not a JSON array,
        // such as the empty string SaveAsync writes when remember is off.
        if (guestId <= 0 || await data.Table("guests").GetAsync(guestId, ct) is not { } g
            || g.Json("checkin") is not JsonArray a) return [];
        // A traveller's Idx is its position in the array. A missing or non-string value becomes
        // "", so a JSON object with missing keys still yields every column.
        return [.. a.Select((n, i) => new Traveller(i, Columns.ToDictionary(c => c, c => n?[c] is JsonValue v && v.TryGetValue<string>(out var x) ? x : "")))];
    }

    /// <summary>Löscht die Meldedaten aller Buchungen, deren Abreise länger als die eingestellte Frist
    /// (sonst 12 Monate) zurückliegt.</summary>
    public static async Task<int> PurgeAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A setting that cannot be parsed, or is below 1, gives 12. Fractions are truncated, so
        // "6.9" keeps 6 months.
        var months = double.TryParse(ctx.Settings.Get(RetentionKey), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) && m >= 1 ? (int)m : 12;
        var limit = B.Today.AddMonths(-months);
        // Booking ids are gathered from the traveller rows, so only bookings that still hold
        // registration data are visited.
        var ids = (await ctx.Data.Table("travellers").QueryAsync(DataQuery.Everything, ct)).Select(r => r.Int("booking_id")).Distinct().ToList();
        var n = 0;
        foreach (var id in ids)
        {
            var x = await BookingFlow.GetAsync(ctx.Data, id, ct);
            // Data is kept only while the booking exists and its departure is on or after the
            // limit. Rows of a booking that can no longer be found are deleted as well.
            if (x != null && x.Departure >= limit) continue;
            await ctx.Data.Table("travellers").DeleteWhereAsync(DataQuery.Everything.Eq("booking_id", id), ct);
            // The free-text travel field is cleared together with the traveller rows. n counts
            // bookings purged, not rows.
            await ctx.Data.Table("bookings").UpdateAsync(id, new Dictionary<string, object?> { ["travel"] = "" }, ct);
            await BookingFlow.NoteAsync(ctx.Data, id, "Meldedaten nach Ablauf der Frist (" + months + " Monate) gelöscht.", ct);
            n++;
        }
        return n;
    }

    /// <summary>Eingabe prüfen: je Person die Felder des Profils, kein Datum in der Zukunft, bei der Wahl
    /// nur einer der angebotenen Werte. Liefert die Reisenden und eine Fehlermeldung (sonst null).</summary>
    public static (List<Traveller> Travellers, string? Problem) Read(RequestData f, string profile, int count, Tr? tr = null)
    {
        // The posted names must match those Form writes. The second person's birth date, for
        // example, arrives as "t1_born".
        var t = tr ?? BookingStrings.German;
        var list = new List<Traveller>();
        for (var i = 0; i < count; i++)
        {
            var cols = new Dictionary<string, string>();
            foreach (var key in FieldsOf(profile, i))
            {
                var v = B.Clip(f.F("t" + i + "_" + key), 120);
                // First throws if a profile lists a key that is missing from Fields, so every key
                // in Profiles must also appear in Fields.
                var fd = Fields.First(x => x.Key == key);
                // The first problem ends the check and returns the travellers read so far with a
                // message. Person numbers in messages are 1-based.
                if (v.Length == 0) return (list, t("booking.checkin.errMissing", i + 1, Label(t, key)));
                // A date is accepted only if B.Day parses it and it is neither in the future nor
                // more than 120 years ago.
                if (fd.Kind == "date" && ((B.Day(v) is not { } d) || d > B.Today || d < B.Today.AddYears(-120)))
                    return (list, t("booking.checkin.errBorn", i + 1));
                // Select values must exactly match one of the stored German choices, never the
                // translated display text.
                if (fd.Kind == "select" && !fd.Choices.Contains(v)) return (list, t("booking.checkin.errChoose", i + 1, Label(t, key)));
                cols[key] = v;
            }
            list.Add(new Traveller(i, cols));
        }
        return (list, null);
    }

    public static string Form(string profile, int count, IReadOnlyList<Traveller> prefill, string arrivalTime, string travel,
        string antiforgery, string? problem, Tr? tr = null, bool network = false, bool canRemember = true)
    {
        // problem is HTML-escaped, while antiforgery is appended as it is and must already be
        // markup.
        var t = tr ?? BookingStrings.German;
        var sb = new StringBuilder();
        if (problem != null) sb.Append("<p class=\"bk-alert\">").Append(B.H(problem)).Append("</p>");
        sb.Append("<form method=\"post\" class=\"bk-form\">").Append(antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"checkin\">");
        for (var i = 0; i < count; i++)
        {
            // Prefill is matched by Idx. A person without a match gets empty fields.
            var pre = prefill.FirstOrDefault(x => x.Idx == i);
            // Only the first person is marked as the main guest, matching FieldsOf, which adds the
            // Extra fields only at index 0.
            sb.Append("<fieldset class=\"bk-card\"><legend><strong>").Append(t("booking.checkin.person", i + 1)).Append(i == 0 ? " " + t("booking.checkin.mainGuest") : "").Append("</strong></legend><div class=\"bk-row\">");
            foreach (var key in FieldsOf(profile, i))
            {
                var fd = Fields.First(x => x.Key == key);
                var name = "t" + i + "_" + key;
                var val = pre?.Get(key) ?? "";
                sb.Append("<label>").Append(B.H(Label(t, key)));
                if (fd.Kind == "select")
                {
                    // The empty first option together with required forces a real choice. Option
                    // values stay German, and only their text is translated.
                    sb.Append("<select name=\"").Append(name).Append("\" required><option value=\"\">").Append(t("booking.checkin.choose")).Append("</option>");
                    foreach (var c in fd.Choices) sb.Append("<option value=\"").Append(B.H(c)).Append('"').Append(c == val ? " selected" : "").Append('>').Append(B.H(OptionText(t, c))).Append("</option>");
                    sb.Append("</select>");
                }
                else
                    sb.Append("<input name=\"").Append(name).Append("\" type=\"").Append(fd.Kind == "date" ? "date" : "text").Append("\" value=\"").Append(B.H(val)).Append("\" required maxlength=\"120\">");
                sb.Append("</label>");
            }
            sb.Append("</div></fieldset>");
        }
        sb.Append("<div class=\"bk-row\"><label>").Append(t("booking.checkin.expectedArrival")).Append("<select name=\"arrival_time\">");
        // The stored arrival value is compared as it stands to choose the selected entry. The
        // empty entry is shown as "unclear".
        foreach (var a in ArrivalTimes) sb.Append("<option").Append(a == arrivalTime ? " selected" : "").Append(" value=\"").Append(B.H(a)).Append("\">").Append(a.Length == 0 ? t("booking.checkin.unclear") : B.H(ArrivalText(t, a))).Append("</option>");
        sb.Append("</select></label><label>").Append(t("booking.checkin.travel")).Append("<input name=\"travel\" maxlength=\"200\" value=\"").Append(B.H(travel)).Append("\"></label></div>");
        // The remember box is never pre-checked, so the guest has to tick it again on each
        // submission.
        if (canRemember)
            sb.Append("<label class=\"bk-check\"><input type=\"checkbox\" name=\"remember\" value=\"1\"> <span>").Append(t("booking.checkin.remember")).Append(network ? " " + t("booking.checkin.rememberNetwork") : "").Append("</span></label>");
        sb.Append("<p><button class=\"btn bk-btn\" type=\"submit\">").Append(t("booking.checkin.submit")).Append("</button></p></form>");
        return sb.ToString();
    }

    /// <summary>CSV mit einer Zeile je Person und den für die Meldung geforderten Spalten. Semikolon
    /// (deutsches Excel), BOM; Text, der mit = + - @ beginnt, bekommt ein Anführungszeichen davor,
    /// sonst liest Excel eine Formel mit.</summary>
    public static string Csv(IEnumerable<(Booking B, string Unit, IReadOnlyList<Traveller> People)> stays, Tr? tr = null)
    {
        var t = tr ?? BookingStrings.German;
        // The five booking columns come first, followed by one column per Fields entry in every
        // profile. Every export therefore has the same header, and fields a profile does not use
        // stay empty.
        string[] pre = [t("booking.public.arrival"), t("booking.public.departure"), t("booking.checkin.unit"), t("booking.checkin.booking"), t("booking.checkin.personCol")];
        var sb = new StringBuilder("\uFEFF" + string.Join(";", pre.Concat(Fields.Select(f => Label(t, f.Key))).Select(C)) + "\r\n");
        // Every cell is quoted, with inner quotes doubled. A leading = + - @, tab or CR gets an
        // apostrophe in front, so "-5" is written as "'-5" inside quotes.
        static string C(string? s) { s ??= ""; if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s; return "\"" + s.Replace("\"", "\"\"") + "\""; }
        // One line per person, numbered from Idx + 1. Date fields are reformatted with B.Date and
        // all other fields are written as stored.
        foreach (var (b, u, ppl) in stays)
            foreach (var p in ppl)
                sb.Append(string.Join(";", new[] { B.Date(b.Arrival), B.Date(b.Departure), u, b.Number, B.Num(p.Idx + 1) }
                    .Concat(Fields.Select(f => f.Kind == "date" ? B.Date(p.Get(f.Key)) : p.Get(f.Key))).Select(C))).Append("\r\n");
        return sb.ToString();
    }

    internal static byte[] Pdf(BookingPrint.Letterhead lh, Booking b, Unit? unit, Property? house, string profile, IReadOnlyList<Traveller> people, Tr? tr = null)
    {
        var t = tr ?? BookingStrings.German;
        var d = new PrintLayout(lh, t("booking.checkin.form", b.Number));
        d.Kicker(t("booking.checkin.formKicker", b.Number));
        d.Title(unit?.Name ?? t("booking.checkin.unit"));
        // Line breaks in the address are replaced by commas so the address fits on one fact line.
        d.Facts((t("booking.checkin.property"), house == null ? "" : house.Name + (house.Address.Length > 0 ? ", " + house.Address.Replace("\n", ", ") : "")),
                (t("booking.public.arrival"), B.Date(t, b.Arrival)), (t("booking.public.departure"), B.Date(t, b.Departure)), (t("booking.checkin.persons"), B.Num(people.Count)));
        // First and last name are left out here because they appear together in the name column.
        var cols = Profiles[profile].Fields.Where(k => k != "first" && k != "last").ToList();
        // The name column takes 0.3 of the width and the rest is shared equally. "hr" has 7
        // remaining columns, each at 0.1; Max guards against a profile with only the name fields.
        var share = 0.7 / Math.Max(1, cols.Count);
        d.Table([t("booking.checkin.name"), ..cols.Select(k => Label(t, k))], [0.3, ..cols.Select(_ => share)],
            people.Select(p => (string[])[p.Name, .. cols.Select(k => k == "born" ? B.Date(t, p.Get(k)) : p.Get(k))]).ToList());
        var main = people.FirstOrDefault();
        // The address block appears only for profiles with Extra fields, and it is filled from the
        // first traveller.
        if (main != null && Profiles[profile].Extra.Length > 0)
        {
            d.Heading(t("booking.checkin.mainAddress"));
            // Parts that are empty are left out, and zip and city share a line. If only a city is
            // given, the Trim removes the leading space.
            d.Body(string.Join("\n", new[] { main.Name, main.Get("street"), (main.Get("zip") + " " + main.Get("city")).Trim(), main.Get("res_country") }.Where(x => x.Length > 0)));
        }
        d.Signatures(t("booking.checkin.placeDate"), t("booking.checkin.signature"));
        return d.ToBytes();
    }

    /// <summary>Alle Meldefelder: Schlüssel, deutsche Beschriftung, Art und bei der Wahl die Werte.</summary>
    public static readonly (string Key, string Label, string Kind, string[] Choices)[] Fields =
    [
        ("first", "Vorname", "text", []),
        ("last", "Nachname", "text", []),
        ("gender", "Geschlecht", "select", ["weiblich", "männlich", "divers"]),
        ("born", "Geburtsdatum", "date", []),
        ("birthplace", "Geburtsort", "text", []),
        ("nationality", "Staatsangehörigkeit", "text", []),
        ("doc_type", "Ausweisart", "select", ["Personalausweis", "Reisepass"]),
        ("doc_no", "Ausweisnummer", "text", []),
        ("street", "Straße und Hausnummer", "text", []),
        ("zip", "PLZ", "text", []),
        ("city", "Wohnort", "text", []),
        ("res_country", "Wohnland", "text", []),
    ];

    /// <summary>Profile: Name, Felder für jede Person, zusätzliche Felder nur für die Hauptperson.</summary>
    public static readonly Dictionary<string, (string Name, string[] Fields, string[] Extra)> Profiles = new()
    {
        ["simple"] = ("booking.checkin.profile.simple", ["first", "last", "born", "nationality"], []),
        ["hr"] = ("booking.checkin.profile.hr", ["first", "last", "gender", "born", "nationality", "res_country", "city", "doc_type", "doc_no"], []),
        ["de"] = ("booking.checkin.profile.de", ["first", "last", "born", "nationality"], ["street", "zip", "city", "res_country"]),
        ["it"] = ("booking.checkin.profile.it", ["first", "last", "gender", "born", "birthplace", "nationality", "doc_type", "doc_no"], []),
    };

    /// <summary>
    /// Maps each stored German choice to a translation key. A choice added to Fields without an
    /// entry here is displayed in its German form.
    /// </summary>
    private static readonly Dictionary<string, string> OptionKeys = new()
    {
        ["weiblich"] = "booking.checkin.opt.female",
        ["männlich"] = "booking.checkin.opt.male",
        ["divers"] = "booking.checkin.opt.diverse",
        ["Personalausweis"] = "booking.checkin.opt.idcard",
        ["Reisepass"] = "booking.checkin.opt.passport",
    };

    /// <summary>
    /// Follows the order of Fields and defines the table columns, the guest-card JSON keys and
    /// which values a Traveller carries.
    /// </summary>
    public static readonly string[] Columns = Fields.Select(f => f.Key).ToArray();

    /// <summary>
    /// The empty first entry means "unclear". The other entries are the stored values, and their
    /// positions select the translation keys used by ArrivalText.
    /// </summary>
    public static readonly string[] ArrivalTimes = ["", "vor 14 Uhr (nach Absprache)", "14–16 Uhr", "16–18 Uhr", "18–20 Uhr", "20–22 Uhr", "nach 22 Uhr"];
}
