/*
 * Registers the "rentlio" admin page on a section, with PageAsync handling its requests: without an
 * API key the way to the settings; with one the connection (last run, webhook, sync, probe, new
 * token) and one mapping row per active unit.
 */
namespace NorreRo.Plugin.Booking;

// Admin "Mapa por Rentlio" (página 'rentlio' dentro de Reservas): vincula cada unidad del CMS con su type de Rentlio.
public static partial class BookingAdminRentlio
{
    private static string R => "/admin/p/booking/"; // prefijo de las rutas de este plugin

    /// <summary>
    /// Returns the result of Page directly, so callers can chain further registrations on it.
    /// </summary>
    public static IAdminSection Register(IAdminSection s) => s.Page("rentlio", null, PageAsync);

    /// <summary>
    /// Without an API key the page only points to the settings. With one it takes the actions
    /// (sync, probe, new webhook token, mapping a unit) and shows the connection and one mapping
    /// row per active unit.
    /// </summary>
    private static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var page = R + "rentlio";
        string T(string key, params object[] args) => ctx.T("booking.rl." + key, args);
        string Shown(string packed) => BookingStrings.Shown(ctx.T, packed);
        // Sin clave no hay conexión: solo el camino a los ajustes.
        if (!BookingRentlio.Connected(ctx))
            return ctx.Request.IsPost ? PluginResult.Redirect(page, T("err.noKeyShort"), true)
                : PluginResult.Page(Ui.Stack(Ui.PageHead(title: T("nav")),
                    Ui.Card(T("notConnected"), Ui.Text(T("intro")), Ui.Button(T("enterKey"), R + "_settings"))),
                    T("nav"));
        var units = (await new BookingStore(ctx.Data).UnitsAsync(ct)).Where(u => u.Active).ToList();
        try
        {
            switch (ctx.Request.IsPost ? ctx.Request.Action : "")
            {
                case "sync":
                    var pull = await BookingRentlio.SyncAsync(ctx, ct);
                    return pull.Error.Length > 0
                        ? PluginResult.Redirect(page, T("syncFailed", Shown(pull.Error)), true)
                        : PluginResult.Redirect(page, T("synced", pull.Created, pull.Updated, pull.Cancelled));
                // La prueba lee los tipos y cuenta los objetos de la cuenta.
                case "probe":
                    return PluginResult.Redirect(page,
                        T("probeOk", (await BookingRentlio.TypesAsync(ctx, ct))
                            .Select(t => t.PropertyId).Distinct().Count()));
                case "renew":
                    await BookingRentlio.WebhookTokenAsync(ctx.Data, true, ct);
                    return PluginResult.Redirect(page, T("tokenRenewed"));
                // Un tipo vacío desvincula la unidad. Si la vinculación no quedó como se pidió, se
                // muestra el aviso como error; si quedó, el aviso va detrás del mensaje.
                case "map" when units.FirstOrDefault(u => B.Num(u.Id) == ctx.Request.F("unit")) is { } unit:
                    long? type = long.TryParse(ctx.Request.F("type"), out var t) ? t : null;
                    var warning = await BookingRentlio.SetMapAsync(ctx, unit.Id, type, ct);
                    var mapped = (await BookingRentlio.MapAsync(ctx.Data, ct))
                        .FirstOrDefault(m => m.UnitId == unit.Id)?.TypeId;
                    return mapped != type ? PluginResult.Redirect(page, Shown(warning ?? ""), true)
                        : PluginResult.Redirect(page,
                            T(type is null ? "unmapped" : "mapped", unit.Name)
                                + (warning is null ? "" : " " + Shown(warning)),
                            warning is not null);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return PluginResult.Redirect(page, Shown(BookingRentlio.Error(e)), true);
        }

        var (last, result) = await new BookingRentlio(ctx.Data).TaskRunAsync("pull", ct);
        var token = await BookingRentlio.WebhookTokenAsync(ctx.Data, false, ct);
        var maps = await BookingRentlio.MapAsync(ctx.Data, ct);
        // Si Rentlio no entrega los tipos, la página se muestra igual, con el error.
        List<RentlioType> types = [];
        var failed = "";
        try { types = await BookingRentlio.TypesAsync(ctx, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            failed = Shown(BookingRentlio.Error(e));
        }
        string When(DateTime? at) => at is null ? T("never") : BookingMail.Local(ctx.T, at);
        // El estado de una unidad: sin vincular, error del último envío, aún no enviado, o cuándo
        // y cuántos días cerró.
        string State(RentlioMap? m) => m is null ? T("notMapped")
            : m.PushError.Length > 0 ? "⚠ " + Shown(m.PushError)
            : m.PushedAt is null ? T("notPushed")
            : T("pushedAt", When(m.PushedAt)) + " · " + T("closedDays", m.Closed.Count);
        // Las opciones: los tipos de la cuenta y, aunque ya no vengan, los ya vinculados.
        var options = types.Select(x => (x.TypeId, x.PropertyName, x.TypeName))
            .Concat(maps.Select(m => (m.TypeId, m.PropertyName, m.TypeName)))
            .DistinctBy(x => x.TypeId)
            .Select(x => Ui.Option(B.Num(x.TypeId), x.PropertyName + " · " + x.TypeName));
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: T("nav")),
            Ui.Card(T("connection"),
                Ui.Text(T("lastRun") + ": " + When(last)),
                last is not null && !result.StartsWith("OK", StringComparison.Ordinal)
                    ? Ui.Text(T("lastError", Shown(result)), UiTone.Danger) : null,
                B.Checked(ctx.Settings.Get(BookingRentlio.ReadOnlyKey)) ? Ui.Text(T("readOnlyOn"), UiTone.Warning) : null,
                Ui.CopyField((ctx.Site.Origin ?? "").TrimEnd('/') + BookingRentlio.WebhookPath + token, T("webhookUrl"),
                    UiTone.Subtle),
                Ui.CopyField(token, T("webhookToken"), UiTone.Subtle),
                Ui.Muted(T("webhookHelp")),
                Ui.Form(Ui.FormActions(Ui.Submit(T("syncNow"), UiButtonKind.Primary, "action", "sync"),
                    Ui.Submit(T("probe"), UiButtonKind.Secondary, "action", "probe"),
                    Ui.Submit(T("renewToken"), UiButtonKind.Subtle, "action", "renew",
                        T("renewTokenConfirm"))))),
            Ui.Card(T("mapping"), Ui.Muted(T("mappingHelp")),
                failed.Length > 0 ? Ui.Text(T("typesFailed", failed), UiTone.Danger) : null,
                Ui.Table(
                    [Ui.Column(ctx.T("booking.admin.unit")), Ui.Column(T("colType")), Ui.Column(ctx.T("booking.admin.colState"))],
                    units.Select(u => Ui.Row(u.Name,
                        Ui.Form(Ui.Hidden("unit", B.Num(u.Id)), Ui.Inline(
                            Ui.Select("type", T("colType"),
                                maps.FirstOrDefault(m => m.UnitId == u.Id)?.TypeId is { } id ? B.Num(id) : "",
                                [Ui.Option("", T("none")), .. options]),
                            Ui.Submit(T("map"), UiButtonKind.Ghost, "action", "map"))),
                        State(maps.FirstOrDefault(m => m.UnitId == u.Id)))),
                    empty: T("noUnits")))), T("nav"));
    }
}
