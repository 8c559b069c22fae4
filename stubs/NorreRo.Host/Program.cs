/*
 * Stand-in for the NorreRo CMS (the CMS is not available): the program a person starts. It reads its
 * options, loads the plug-in's own IPlugin class from the plug-in assembly into the runtime, runs
 * the jobs on their intervals and serves every request through the runtime over HTTP (https with
 * --cert). The CMS's own assets that the plug-in's pages load (the shared date picker) are in
 * wwwroot. With --guide-url it also stands in for the CMS's guide module: it answers
 * lodging.guide_link with a link into the guide at that address.
 * Options: --urls, --site-name, --origin, --setting key=value, --api-key NAME=SECRET[:personal],
 * --mail-dir DIR, --cert file.pfx, --guide-url URL.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using NorreRo.Plugin;
using NorreRo.Plugin.Runtime;

var options = new SiteOptions();
string? urls = null, cert = null, guide = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var (name, value) = (args[i], args[i + 1]);
    switch (name)
    {
        case "--urls": urls = value; break;
        case "--site-name": options.SiteName = value; break;
        case "--origin": options.Origin = value; break;
        case "--mail-dir": options.MailDir = value; break;
        case "--cert": cert = value; break;
        case "--guide-url": guide = value; break;
        case "--setting": options.Settings[value.Split('=', 2)[0]] = value.Split('=', 2).ElementAtOrDefault(1) ?? ""; break;
        case "--api-key":
            var (key, secret) = (value.Split('=', 2)[0], value.Split('=', 2).ElementAtOrDefault(1) ?? "");
            options.ApiKeys[key] = (secret.Replace(":personal", ""), secret.EndsWith(":personal", StringComparison.Ordinal));
            break;
        default: Console.Error.WriteLine("unknown option " + name); return 2;
    }
}
urls ??= "http://127.0.0.1:5080";
if (options.Origin.Length == 0) options.Origin = urls.Split(';')[0];

var host = new PluginHost(options);
// The guide module: yes to a probe (mint false), else the guide's address for the booking's ref.
if (guide is not null)
    host.On("lodging.guide_link", (ctx, p, ct) => Task.FromResult<JsonNode?>(p?["mint"]?.GetValue<bool>() == true
        ? new JsonObject { ["url"] = guide + "?ref=" + p["ref"] } : new JsonObject { ["available"] = true }));
var type = Assembly.Load("NorreRo.Plugin.Booking").GetTypes().FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
if (type is null) Console.WriteLine("No plug-in found in NorreRo.Plugin.Booking.");
else
{
    await host.LoadAsync((IPlugin)Activator.CreateInstance(type)!);
    Console.WriteLine($"Loaded plug-in '{host.Id}' ({type.FullName}); admin at {options.Origin}/admin, mail to {Path.GetFullPath(options.MailDir)}");
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot") });
builder.WebHost.UseUrls(urls);
if (cert is not null)
    builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(cert, null)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
_ = host.RunScheduleAsync(app.Lifetime.ApplicationStopping);
app.UseStaticFiles();
app.Run(async http =>
{
    var rq = http.Request;
    rq.EnableBuffering();
    var body = await new StreamReader(rq.Body, leaveOpen: true).ReadToEndAsync();
    rq.Body.Position = 0;
    var form = rq.HasFormContentType ? (await rq.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString()) : new();
    var res = await host.HandleAsync(new RequestData
    {
        Method = rq.Method,
        Path = rq.Path.Value ?? "/",
        Query = rq.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
        Form = form,
        Headers = rq.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
        Cookies = rq.Cookies.ToDictionary(c => c.Key, c => c.Value),
        Body = body,
        Client = http.Connection.RemoteIpAddress?.ToString() ?? "",
    }, http.RequestAborted);
    http.Response.StatusCode = res.Status;
    http.Response.ContentType = res.ContentType;
    foreach (var (name, value) in res.Headers) http.Response.Headers.Append(name, value);
    await http.Response.Body.WriteAsync(res.Body);
});
Console.WriteLine("Listening on " + urls);
await app.RunAsync();
return 0;
