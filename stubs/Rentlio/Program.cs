/*
 * Stand-in for the Rentlio channel-manager web API (the real service can't be reached here): serves
 * RentlioApi over HTTP. Options: --urls URL, --key SECRET (the API key it accepts), --webhook URL
 * (where each reservation change is announced).
 */
using System.Text;
using System.Text.Json.Nodes;
using Rentlio;

string urls = "http://127.0.0.1:5090", key = "", webhook = "";
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--urls": urls = args[i + 1]; break;
        case "--key": key = args[i + 1]; break;
        case "--webhook": webhook = args[i + 1]; break;
    }

var api = new RentlioApi(key, JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsArray());
var http = new HttpClient();
if (webhook.Length > 0)
    api.Announce = async change =>
    {
        try { await http.PostAsync(webhook, new StringContent(change.ToJsonString(), Encoding.UTF8, "application/json")); }
        catch (HttpRequestException e) { Console.Error.WriteLine("webhook: " + e.Message); }
    };

var builder = WebApplication.CreateBuilder([]);
builder.WebHost.UseUrls(urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Run(async ctx =>
{
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    var query = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
    var (status, body) = await api.HandleAsync(ctx.Request.Method, ctx.Request.Path.Value ?? "/", query,
        ctx.Request.Headers["apiKey"].FirstOrDefault(), text.Length > 0 ? JsonNode.Parse(text) : null);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    await ctx.Response.WriteAsync(body.ToJsonString());
});
Console.WriteLine($"Rentlio stand-in on {urls}, webhook {(webhook.Length > 0 ? webhook : "none")}");
await app.RunAsync();
