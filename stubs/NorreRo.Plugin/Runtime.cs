/*
 * Stand-in for the NorreRo CMS's in-process plug-in runtime (the CMS is not available). PluginHost
 * takes a plug-in's registrations through Configure and answers requests the way the CMS routes them:
 * public routes (methods, posts per minute, antiforgery), admin pages with the section's nav and the
 * settings form, page blocks (several on one page, comma-separated keys), jobs and events run on
 * request, and the operations API with its keys.
 * Mail goes to one file per mail in the outbox folder. Nothing here knows about bookings.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin.Abstractions;
using NorreRo.Plugin.Data;
using NorreRo.Plugin.Http;
using NorreRo.Plugin.Jobs;
using NorreRo.Plugin.Mail;
using NorreRo.Plugin.Settings;

namespace NorreRo.Plugin.Runtime;

public sealed class SiteOptions
{
    public string SiteName { get; set; } = "NorreRo";
    public string Origin { get; set; } = "";
    public Dictionary<string, string> Settings { get; } = new();
    /// <summary>API keys by name: the secret and whether it carries the personal-data right.</summary>
    public Dictionary<string, (string Secret, bool Personal)> ApiKeys { get; } = new();
    public string MailDir { get; set; } = "mail-out";
}

public sealed record HostResponse(int Status, string ContentType, byte[] Body, List<(string Name, string Value)> Headers)
{
    public string Text => Encoding.UTF8.GetString(Body);
    public string? Header(string name) => Headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
}

public sealed class AdminBuilder(PluginHost host)
{
    public IAdminSection Section(string labelKey, string icon, AdminGroup group, int order) { host.SectionLabel = labelKey; return host; }
    public void Attention(Func<IPluginContext, CancellationToken, Task<List<AttentionNote>>> check) => host.AttentionCheck = check;
}

public sealed class Lifecycle(PluginHost host)
{
    public void OnLoad(Func<IPluginContext, Task> handler) => host.OnLoad.Add(handler);
}

public sealed class PluginSettings(PluginHost host)
{
    public string? Get(string key) => host.Options.Settings.TryGetValue(key, out var v) ? v : host.SettingSpecs.FirstOrDefault(s => s.Key == key)?.Default;
}

public sealed record MailResult(bool Ok, string? Error);

public sealed class PluginMail(PluginHost host)
{
    /// <summary>Fills {{placeholders}} of the template's subject and body and writes the mail to the outbox.</summary>
    public async Task<MailResult> SendAsync(string templateId, IReadOnlyList<string> to, IReadOnlyDictionary<string, string> values,
        string? replyTo, string? locale, CancellationToken ct)
    {
        if (host.Templates.FirstOrDefault(t => t.Id == templateId) is not { } spec) return new(false, "unknown template " + templateId);
        string Fill(string s) => Regex.Replace(s, @"\{\{(\w+)\}\}", m => values.GetValueOrDefault(m.Groups[1].Value) ?? "");
        var mail = (To: string.Join(", ", to), Subject: Fill(spec.DefaultSubject), Body: Fill(spec.DefaultBody));
        lock (host.Sent) host.Sent.Add(mail);
        Directory.CreateDirectory(host.Options.MailDir);
        var file = Path.Combine(host.Options.MailDir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{host.Sent.Count:0000}-{templateId}.eml");
        await File.WriteAllTextAsync(file, $"To: {mail.To}\r\nSubject: {mail.Subject}\r\n\r\n{mail.Body}", ct);
        return new(true, null);
    }
}

public sealed class PluginEvents(PluginHost host, IPluginContext ctx)
{
    public async Task<IEnumerable<JsonNode?>> CollectAsync(string eventName, JsonNode payload, CancellationToken ct)
    {
        var answers = new List<JsonNode?>();
        foreach (var h in host.Events.GetValueOrDefault(eventName) ?? []) answers.Add(await h(ctx, payload, ct));
        return answers;
    }
}

public sealed class BlockContext(IReadOnlyDictionary<string, string> fields)
{
    public string? Get(string key) => fields.GetValueOrDefault(key);
}

public sealed record PluginIdentity(string User);

public sealed record VerifyResult(bool Ok);

internal sealed class PluginContext(PluginHost host, RequestData request, string locale, string user, BlockContext? block = null) : IPluginContext
{
    public string T(string key, params object[] args) => host.Text(locale, key, args);
    public IPluginData Data => host.Store;
    public PluginSettings Settings => new(host);
    public RequestData Request => request;
    public IReadOnlyDictionary<string, string> Route => request.RouteValues;
    public IPluginSite Site => host;
    public PluginMail Mail => new(host);
    public PluginEvents Events => new(host, this);
    public BlockContext? Block => block;
    public PluginIdentity Identity => new(user);
    public void Log(string message) => Console.Error.WriteLine($"[{host.Id}] {message}");
    public string Format(string currency, long cents) => (cents / 100m).ToString("#,0.00", CultureInfo.InvariantCulture).Replace(',', ' ').Replace('.', ',') + " " + currency;
    public Task<VerifyResult> Verify() => Task.FromResult(new VerifyResult(request.Cookies.TryGetValue(PluginHost.TokenField, out var t) && request.F(PluginHost.TokenField) == t));
    public string AdminRoute(string path, params (string Key, string Value)[] query)
        => "/admin/p/" + host.Id + "/" + path + (query.Length == 0 ? "" : "?" + string.Join("&", query.Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value))));
}

public sealed class PluginHost(SiteOptions? options = null) : IPluginBuilder, IAdminSection, ISettingsBuilder, IPluginSite
{
    public const string TokenField = "__af";
    private const string Flash = "nr_flash";
    private sealed record Entry(Regex Pattern, int Holes, Func<IPluginContext, CancellationToken, Task<PluginResult>> Handler, PublicRouteOptions Options);

    public SiteOptions Options { get; } = options ?? new SiteOptions();
    public DataStore Store { get; } = new();
    public string Id { get; private set; } = "";
    public List<(string To, string Subject, string Body)> Sent { get; } = [];
    internal string SectionLabel { get; set; } = "";
    internal Func<IPluginContext, CancellationToken, Task<List<AttentionNote>>>? AttentionCheck { get; set; }
    internal List<Func<IPluginContext, Task>> OnLoad { get; } = [];
    internal List<SettingSpec> SettingSpecs { get; } = [];
    internal List<MailTemplateSpec> Templates { get; } = [];
    internal Dictionary<string, List<Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>>>> Events { get; } = new();
    private readonly Dictionary<string, Dictionary<string, string>> strings = new();
    private readonly Dictionary<string, (TimeSpan Every, Func<IPluginContext, CancellationToken, Task> Run)> jobs = new();
    private readonly List<Entry> routes = [], pages = [];
    private readonly List<(string Label, string Path, string? Group, bool Badge)> links = [];
    private readonly Dictionary<string, (PluginOperationSpec Spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> Run)> ops = new();
    private readonly Dictionary<string, Func<IPluginContext, CancellationToken, Task<string>>> blocks = new();
    private readonly Dictionary<(string, string), Queue<DateTime>> posts = new();
    private Func<IPluginContext, CancellationToken, Task<string?>>? badge;

    /// <summary>Configures the plug-in, named after its assembly ("NorreRo.Plugin.Booking" is "booking"), and runs its load hooks.</summary>
    public async Task LoadAsync(IPlugin plugin)
    {
        Id = plugin.GetType().Assembly.GetName().Name!.Split('.')[^1].ToLowerInvariant();
        plugin.Configure(this);
        foreach (var h in OnLoad) await h(Context(new RequestData(), "system"));
    }

    // ---- the builder ----
    public IDataBuilder Data => Store;
    public ISettingsBuilder Settings => this;
    public AdminBuilder Admin => new(this);
    public Lifecycle Lifecycle => new(this);
    public void Strings(string locale, IReadOnlyDictionary<string, string> texts) => strings[locale] = new(texts);
    public void MailTemplate(MailTemplateSpec spec) => Templates.Add(spec);
    public void Job(string name, JobSchedule schedule, Func<IPluginContext, CancellationToken, Task> run) => jobs[name] = (schedule.Interval, run);
    public void Route(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options) => routes.Add(Compile(path, handler, options));
    public void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler)
        => (Events.TryGetValue(eventName, out var l) ? l : Events[eventName] = []).Add(handler);
    public void OptionsSource(string name, Func<IPluginContext, CancellationToken, Task<List<FieldOption>>> source) { }
    public void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<string>> render) => blocks[spec.Key] = render;
    public void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> handler) => ops[spec.Name] = (spec, handler);

    public IAdminSection Page(string path, string? title, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler)
    {
        pages.Add(Compile("/" + path, handler, new PublicRouteOptions()));
        return this;
    }

    public IAdminSection Link(string labelKey, string path, string icon, string? groupKey = null, bool badge = false, string[]? aliases = null)
    {
        links.Add((labelKey, path, groupKey, badge));
        return this;
    }

    public IAdminSection Badge(Func<IPluginContext, CancellationToken, Task<string?>> count) { badge = count; return this; }

    public ISettingsBuilder Add(SettingSpec spec) { SettingSpecs.Add(spec); return this; }
    public ISettingsBuilder Text(string key, string labelKey, string @default = "", string? help = null)
        => Add(new SettingSpec(key, labelKey, SettingKind.Text) { Default = @default, Help = help });
    public ISettingsBuilder Number(string key, string labelKey, double @default, double? min = null, double? max = null, string? help = null)
        => Add(new SettingSpec(key, labelKey, SettingKind.Number) { Default = @default.ToString(CultureInfo.InvariantCulture), Min = min, Max = max, Help = help });
    public ISettingsBuilder TextArea(string key, string labelKey, string @default = "", string? help = null)
        => Add(new SettingSpec(key, labelKey, SettingKind.Textarea) { Default = @default, Help = help });

    // ---- the site ----
    public string? Origin => Options.Origin;
    public string Name => Options.SiteName;
    public string? LogoUrl => null;

    internal string Text(string locale, string key, object[] args)
    {
        var text = strings.GetValueOrDefault(locale)?.GetValueOrDefault(key) ?? key;
        try { return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException) { return text; }
    }

    private static Entry Compile(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options)
        => new(new Regex("^" + Regex.Replace(Regex.Escape(path), @"\\\{(\w+)}", "(?<$1>[^/]+)") + "$"), path.Count(c => c == '{'), handler, options);

    private static (Entry Route, Match Match)? Find(List<Entry> list, string path)
        => list.Select(r => (Route: r, Match: r.Pattern.Match(path))).Where(x => x.Match.Success).OrderBy(x => x.Route.Holes).FirstOrDefault() is { Route: not null } hit ? hit : null;

    private PluginContext Context(RequestData req, string user, BlockContext? block = null)
    {
        var lang = req.Q("lang") is { Length: > 0 } q ? q : req.Header("Accept-Language") is { Length: >= 2 } a ? a[..2] : "de";
        return new PluginContext(this, req, strings.ContainsKey(lang) ? lang : "de", user, block);
    }

    // ---- jobs and events ----
    public async Task RunJobAsync(string name, CancellationToken ct = default) => await jobs[name].Run(Context(new RequestData(), "system"), ct);

    public async Task<JsonArray> RaiseAsync(string name, JsonNode? payload, CancellationToken ct = default)
        => new((await new PluginEvents(this, Context(new RequestData(), "system")).CollectAsync(name, payload!, ct)).ToArray());

    /// <summary>Runs every job on its interval, the first time one interval after the start.</summary>
    public async Task RunScheduleAsync(CancellationToken ct)
    {
        var due = jobs.ToDictionary(j => j.Key, j => DateTime.UtcNow + j.Value.Every);
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            foreach (var (name, at) in due.Where(d => d.Value <= DateTime.UtcNow).ToList())
            {
                due[name] = DateTime.UtcNow + jobs[name].Every;
                try { await RunJobAsync(name, ct); }
                catch (Exception e) when (e is not OperationCanceledException) { Console.Error.WriteLine($"job {name}: {e.Message}"); }
            }
        }
    }

    // ---- requests ----
    public async Task<HostResponse> HandleAsync(RequestData req, CancellationToken ct = default)
    {
        var path = req.Path.Length > 1 ? req.Path.TrimEnd('/') : req.Path;
        var ctx = Context(req, "admin");
        Match m;
        PluginResult result;
        if (path == "/admin")
            result = await HomeAsync(ctx, ct);
        else if ((m = Regex.Match(path, "^/admin/p/([^/]+)/(.+)$")).Success)
            result = m.Groups[1].Value != Id ? PluginResult.NotFound()
                : m.Groups[2].Value == "_settings" ? SettingsPage(ctx)
                : Find(pages, "/" + m.Groups[2].Value) is { } page ? await Run(page, ctx, ct) : PluginResult.NotFound();
        else if (req.IsPost && (m = Regex.Match(path, "^/admin/jobs/(.+)$")).Success && jobs.ContainsKey(m.Groups[1].Value))
        {
            await RunJobAsync(m.Groups[1].Value, ct);
            result = PluginResult.Json(new JsonObject { ["status"] = "done" }, 200);
        }
        else if (req.IsPost && (m = Regex.Match(path, "^/admin/events/(.+)$")).Success)
            result = PluginResult.Json(await RaiseAsync(m.Groups[1].Value, req.Body.Length > 0 ? JsonNode.Parse(req.Body) : null, ct), 200);
        else if ((m = Regex.Match(path, "^/api/plugins/([^/]+)/ops(?:/(.+))?$")).Success)
            result = await OperationAsync(req, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null, ct);
        else if ((m = Regex.Match(path, "^/blocks/([^/]+)$")).Success && m.Groups[1].Value.Split(',') is var keys && keys.All(blocks.ContainsKey))
        {
            // One page holding the blocks in the order given, each with the same field values.
            var html = new StringBuilder();
            foreach (var key in keys) html.Append(await blocks[key](Context(req, "guest", new BlockContext(req.Query)), ct));
            result = PluginResult.Page(html.ToString(), m.Groups[1].Value, null, []);
        }
        else if (Find(routes, path) is { } route)
            result = RouteCheck(route.Route, req) ?? await Run(route, Context(req, "guest"), ct);
        else
            result = PluginResult.NotFound();
        return await RespondAsync(result, req, path.StartsWith("/admin", StringComparison.Ordinal), ctx, ct);
    }

    /// <summary>The admin home: the section with its links and badge, and the attention notes.</summary>
    private async Task<PluginResult> HomeAsync(PluginContext ctx, CancellationToken ct)
    {
        var notes = AttentionCheck is null ? [] : await AttentionCheck(ctx, ct);
        return PluginResult.Page(Ui.Stack(Ui.PageHead(title: "Admin"),
            Ui.Card(ctx.T(SectionLabel), [.. links.Select(l => Ui.Link(ctx.T(l.Label), ctx.AdminRoute(l.Path)))]),
            Ui.Card("!", [.. notes.Select(n => Ui.Link(ctx.T(n.TextKey, n.Count), Regex.Replace(n.Href, "^#plugin/", "/admin/p/")))])), "Admin");
    }

    /// <summary>The settings form the host draws from the declared settings.</summary>
    private PluginResult SettingsPage(PluginContext ctx)
    {
        if (ctx.Request.IsPost)
        {
            foreach (var s in SettingSpecs)
                Options.Settings[s.Key] = s.Kind is SettingKind.Check or SettingKind.Toggle ? (ctx.Request.F(s.Key) is "true" or "on" or "1" ? "1" : "0") : ctx.Request.F(s.Key);
            return PluginResult.Redirect(ctx.AdminRoute("_settings"), "OK");
        }
        UiNode?[] Field(SettingSpec s)
        {
            var (v, label) = (ctx.Settings.Get(s.Key) ?? "", ctx.T(s.LabelKey));
            var field = s.Kind switch
            {
                SettingKind.Select or SettingKind.Segmented => Ui.Select(s.Key, label, v, [.. (s.Options ?? []).Select(o => Ui.Option(o.Value, ctx.T(o.Label)))]),
                SettingKind.Check or SettingKind.Toggle => Ui.Checkbox(s.Key, label, v is "1" or "true"),
                SettingKind.Textarea or SettingKind.TextList => Ui.TextArea(s.Key, label, v),
                SettingKind.Number or SettingKind.Integer => Ui.Input(s.Key, label, v, UiInputType.Number),
                _ => Ui.Input(s.Key, label, v),
            };
            return [s.Group is null ? null : Ui.Heading(ctx.T(s.Group), 3), field with { Help = s.Help is null ? "" : ctx.T(s.Help) }];
        }
        var title = ctx.T(links.FirstOrDefault(l => l.Path == "_settings").Label ?? "Settings");
        return PluginResult.Page(Ui.Stack(Ui.PageHead(title: title), Ui.Card(Ui.Form([.. SettingSpecs.SelectMany(Field), Ui.FormActions(Ui.Submit("OK"))]))), title);
    }

    private static async Task<PluginResult> Run((Entry Route, Match Match) hit, PluginContext ctx, CancellationToken ct)
    {
        ctx.Request.RouteValues = hit.Route.Pattern.GetGroupNames().Where(g => !int.TryParse(g, out _))
            .ToDictionary(g => g, g => Uri.UnescapeDataString(hit.Match.Groups[g].Value));
        return await hit.Route.Handler(ctx, ct);
    }

    /// <summary>The route's method, its posts per minute per client and, on a POST, its antiforgery token.</summary>
    private PluginResult? RouteCheck(Entry route, RequestData req)
    {
        if (!route.Options.Methods.HasFlag(req.IsPost ? PluginMethod.Post : PluginMethod.Get))
            return PluginResult.Text("Method not allowed", "text/plain", (Types.Code)405);
        if (req.IsPost && route.Options.PostsPerMinute > 0)
            lock (posts)
            {
                var q = posts.TryGetValue((route.Pattern.ToString(), req.Client), out var x) ? x : posts[(route.Pattern.ToString(), req.Client)] = new();
                while (q.Count > 0 && q.Peek() < DateTime.UtcNow.AddMinutes(-1)) q.Dequeue();
                if (q.Count >= route.Options.PostsPerMinute) return PluginResult.Text("Too many requests", "text/plain", (Types.Code)429);
                q.Enqueue(DateTime.UtcNow);
            }
        if (req.IsPost && route.Options.Antiforgery && !(req.Cookies.TryGetValue(TokenField, out var t) && req.F(TokenField) == t))
            return PluginResult.Text("Antiforgery token missing or wrong", "text/plain", (Types.Code)400);
        return null;
    }

    private async Task<PluginResult> OperationAsync(RequestData req, string plugin, string? name, CancellationToken ct)
    {
        var key = Options.ApiKeys.FirstOrDefault(k => req.Header("Authorization") == "Bearer " + k.Value.Secret);
        if (key.Key is null) return PluginResult.Json(new JsonObject { ["error"] = "unauthorized" }, 401);
        if (plugin != Id) return PluginResult.Json(new JsonObject { ["error"] = "unknown plug-in" }, 404);
        if (name is null)
            return PluginResult.Json(new JsonArray(ops.Values.Select(o => (JsonNode)new JsonObject
            {
                ["name"] = o.Spec.Name, ["description"] = o.Spec.Description, ["args"] = o.Spec.ArgsExample,
                ["writes"] = o.Spec.Writes, ["personal"] = o.Spec.PersonalData, ["hidden"] = o.Spec.Hidden,
            }).ToArray()), 200);
        if (!ops.TryGetValue(name, out var op)) return PluginResult.Json(new JsonObject { ["error"] = "unknown operation" }, 404);
        if (op.Spec.PersonalData && !key.Value.Personal) return PluginResult.Json(new JsonObject { ["error"] = "forbidden" }, 403);
        JsonNode answer;
        try { answer = await op.Run(Context(req, key.Key), req.Body.Length > 0 ? JsonNode.Parse(req.Body) : null, ct); }
        catch (Exception e) when (e is not OperationCanceledException) { answer = new JsonObject { ["status"] = "failed", ["message"] = e.Message }; }
        return PluginResult.Json(answer, 200);
    }

    private async Task<HostResponse> RespondAsync(PluginResult r, RequestData req, bool admin, PluginContext ctx, CancellationToken ct)
    {
        var headers = new List<(string, string)>(r.Headers);
        var flash = req.Cookies.GetValueOrDefault(Flash) is { } f ? Uri.UnescapeDataString(f) : null;
        if (r.Location is { } to)
        {
            headers.Add(("Location", to));
            if (r.Message is { } msg) headers.Add(("Set-Cookie", $"{Flash}={Uri.EscapeDataString((r.Error ? "!" : "") + msg)}; Path=/"));
        }
        else if (admin && flash is not null) headers.Add(("Set-Cookie", $"{Flash}=; Path=/; Max-Age=0"));
        var body = r.Ui is not null ? Html.Render(r.Ui, req.Token) : r.Html;
        var html = body is null ? null : Html.Layout(r.Title, admin ? await ChromeAsync(ctx, flash, ct) + body + "</main>" : body, r.Meta);
        if (req.NewToken is not null) headers.Add(("Set-Cookie", $"{TokenField}={req.NewToken}; Path=/; HttpOnly; SameSite=Lax"));
        return new HostResponse(r.Status, r.ContentType, html is null ? r.Body ?? [] : Encoding.UTF8.GetBytes(html), headers);
    }

    /// <summary>The section's nav (with the badge on its link) and the flash message of the last redirect.</summary>
    private async Task<string> ChromeAsync(PluginContext ctx, string? flash, CancellationToken ct)
    {
        var count = badge is null ? null : await badge(ctx, ct);
        var sb = new StringBuilder("<nav><a href=\"/admin\">Admin</a><strong>").Append(Html.E(ctx.T(SectionLabel))).Append("</strong>");
        foreach (var l in links)
            sb.Append(l.Group is null ? "" : "<small>" + Html.E(ctx.T(l.Group)) + "</small>")
              .Append($"<a href=\"{ctx.AdminRoute(l.Path)}\">{Html.E(ctx.T(l.Label))}</a>")
              .Append(l.Badge && count is not null ? $"<span class=\"badge tone-warning\">{Html.E(count)}</span>" : "");
        sb.Append("</nav><main>");
        if (flash is { Length: > 0 }) sb.Append($"<p class=\"flash{(flash[0] == '!' ? " error" : "")}\">{Html.E(flash.TrimStart('!'))}</p>");
        return sb.ToString();
    }
}
