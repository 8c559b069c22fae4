/*
 * Stand-in for the NorreRo CMS's plug-in API (the CMS is not available): the contracts a plug-in is
 * written against, in the namespaces the booking plug-in imports, with only the members it calls.
 * The runtime behind them (data, routing, mail, jobs, events, operations) is in Runtime.cs.
 */
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;
using NorreRo.Plugin.Data;
using NorreRo.Plugin.Http;
using NorreRo.Plugin.Jobs;
using NorreRo.Plugin.Mail;
using NorreRo.Plugin.Runtime;
using NorreRo.Plugin.Settings;
using NorreRo.Plugin.Types;

namespace NorreRo.Plugin
{
    public interface IPlugin { void Configure(IPluginBuilder b); }

    public interface IPluginBuilder
    {
        IDataBuilder Data { get; }
        ISettingsBuilder Settings { get; }
        AdminBuilder Admin { get; }
        Lifecycle Lifecycle { get; }
        void Strings(string locale, IReadOnlyDictionary<string, string> texts);
        void MailTemplate(MailTemplateSpec spec);
        void Job(string name, JobSchedule schedule, Func<IPluginContext, CancellationToken, Task> run);
        void Route(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options);
        void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);
        void OptionsSource(string name, Func<IPluginContext, CancellationToken, Task<List<FieldOption>>> source);
        void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<string>> render);
        void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> handler);
    }

    public interface IAdminSection
    {
        IAdminSection Page(string path, string? title, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler);
        IAdminSection Link(string labelKey, string path, string icon, string? groupKey = null, bool badge = false, string[]? aliases = null);
        IAdminSection Badge(Func<IPluginContext, CancellationToken, Task<string?>> count);
    }

    public enum AdminGroup { Commerce }

    public sealed record AttentionNote(string Key, int Count, string TextKey, string Href);

    public enum FieldKind { Text, Html, Select }

    public sealed record FieldSpec(string Key, string LabelKey, FieldKind Kind)
    {
        public string? OptionsSource { get; init; }
        public string? Help { get; init; }
        public string? Default { get; init; }
        public FieldOption[]? Options { get; init; }
    }

    public sealed record BlockSpec(string Key, string TitleKey, string DescriptionKey)
    {
        public string Category { get; init; } = "";
        public string IconSvg { get; init; } = "";
        public FieldSpec[] Fields { get; init; } = [];
    }

    /// <summary>An operation of the operations API: PersonalData needs a key with that right; Hidden
    /// ones are undo targets.</summary>
    public sealed record PluginOperationSpec(string Name, string Description, string ArgsExample, bool Writes, bool PersonalData, bool Hidden);

    public interface IPluginSite
    {
        string? Origin { get; }
        string Name { get; }
        string? LogoUrl { get; }
    }

    public interface IPluginContext
    {
        string T(string key, params object[] args);
        IPluginData Data { get; }
        PluginSettings Settings { get; }
        RequestData Request { get; }
        IReadOnlyDictionary<string, string> Route { get; }
        IPluginSite Site { get; }
        PluginMail Mail { get; }
        PluginEvents Events { get; }
        BlockContext? Block { get; }
        PluginIdentity Identity { get; }
        void Log(string message);
        string Format(string currency, long cents);
        Task<VerifyResult> Verify();
        string AdminRoute(string path, params (string Key, string Value)[] query);
    }

    /// <summary>One request: route values, query, form, headers and cookies.</summary>
    public sealed class RequestData
    {
        public string Method { get; init; } = "GET";
        public string Path { get; init; } = "/";
        public Dictionary<string, string> Query { get; init; } = new();
        public Dictionary<string, string> Form { get; init; } = new();
        public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Cookies { get; init; } = new();
        public string Body { get; init; } = "";
        public string Client { get; init; } = "127.0.0.1";
        internal Dictionary<string, string> RouteValues { get; set; } = new();
        internal string? NewToken { get; set; }

        public string R(string name) => RouteValues.GetValueOrDefault(name) ?? "";
        public string Q(string name) => Query.GetValueOrDefault(name) ?? "";
        public string F(string name) => Form.GetValueOrDefault(name) ?? "";
        public string? Post(string name) => IsPost ? Form.GetValueOrDefault(name) : null;
        public bool IsPost => Method == "POST";
        public string Action => F("action");
        public string Header(string name) => Headers.GetValueOrDefault(name) ?? "";

        /// <summary>The hidden field that carries this client's antiforgery token.</summary>
        public string Antiforgery => $"<input type=\"hidden\" name=\"{PluginHost.TokenField}\" value=\"{Token}\">";

        internal string Token => Cookies.GetValueOrDefault(PluginHost.TokenField) ?? (NewToken ??= Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));
    }

    public sealed class PluginResult
    {
        public int Status { get; init; } = 200;
        public string ContentType { get; init; } = "text/html; charset=utf-8";
        public byte[]? Body { get; init; }
        public string? Html { get; init; }
        public UiNode? Ui { get; init; }
        public string Title { get; init; } = "";
        public string? Location { get; init; }
        public string? Message { get; init; }
        public bool Error { get; init; }
        public IEnumerable<KeyValuePair<string, string>> Meta { get; init; } = [];
        public List<(string Name, string Value)> Headers { get; init; } = [];

        public static PluginResult Page(UiNode body, string title) => new() { Ui = body, Title = title };
        public static PluginResult Page(string html, string title, object? layout, IEnumerable<KeyValuePair<string, string>> meta)
            => new() { Html = html, Title = title, Meta = meta };
        public static PluginResult Admin(string sectionKey, UiNode page) => new() { Ui = page };
        public static PluginResult Redirect(string url, string? message = null, bool error = false)
            => new() { Status = 303, Location = url, Message = message, Error = error };
        public static PluginResult RedirectExternal(string absoluteUrl) => new() { Status = 302, Location = absoluteUrl };
        public static PluginResult NotFound() => Text("Not found", "text/plain; charset=utf-8", Code.NotFound);
        public static PluginResult File(byte[] data, string contentType, string? downloadName = null) => new PluginResult { Body = data, ContentType = contentType }
            .WithHeader("Content-Disposition", downloadName is null ? "" : "attachment; filename=\"" + downloadName + "\"");
        public static PluginResult Json(JsonNode body, int status)
            => new() { Status = status, ContentType = "application/json; charset=utf-8", Body = System.Text.Encoding.UTF8.GetBytes(body.ToJsonString()) };
        public static PluginResult Text(string body, string contentType, Code status)
            => new() { Status = (int)status, ContentType = contentType, Body = System.Text.Encoding.UTF8.GetBytes(body) };

        /// <summary>Adds a response header; an empty value adds nothing.</summary>
        public PluginResult WithHeader(string name, string value)
        {
            if (value.Length > 0) Headers.Add((name, value));
            return this;
        }
    }
}

namespace NorreRo.Plugin.Types
{
    public enum Code { NotFound = 404 }

    /// <summary>An image of the media library.</summary>
    public sealed record PluginImage(string Url);
}

namespace NorreRo.Plugin.Http
{
    [Flags] public enum PluginMethod { Get = 1, Post = 2 }

    public sealed class PublicRouteOptions
    {
        public PluginMethod Methods { get; init; } = PluginMethod.Get | PluginMethod.Post;
        public int PostsPerMinute { get; init; }
        public bool Antiforgery { get; init; }
    }
}

namespace NorreRo.Plugin.Jobs
{
    public sealed record JobSchedule(TimeSpan Interval)
    {
        public static JobSchedule EveryInterval(TimeSpan interval) => new(interval);
    }
}

namespace NorreRo.Plugin.Mail
{
    public sealed record MailPlaceholder(string Token, string Description);

    public sealed record MailTemplateSpec(string Id, string AdminTitle, string AdminDescription, string DefaultSubject, string DefaultBody)
    {
        public MailPlaceholder[] Placeholders { get; init; } = [];
    }
}

namespace NorreRo.Plugin.Settings
{
    public enum SettingKind { Select, Segmented, Number, Integer, Check, Toggle, Text, Textarea, TextList, Image, Color }

    public sealed record FieldOption(string Value, string Label);

    public sealed record SettingSpec(string Key, string LabelKey, SettingKind Kind)
    {
        public string? Group { get; init; }
        public string? Default { get; init; }
        public string? Help { get; init; }
        public FieldOption[]? Options { get; init; }
        public double? Min { get; init; }
        public double? Max { get; init; }
        public string? AddLabel { get; init; }
    }

    public interface ISettingsBuilder
    {
        ISettingsBuilder Add(SettingSpec spec);
        ISettingsBuilder Text(string key, string labelKey, string @default = "", string? help = null);
        ISettingsBuilder Number(string key, string labelKey, double @default, double? min = null, double? max = null, string? help = null);
        ISettingsBuilder TextArea(string key, string labelKey, string @default = "", string? help = null);
    }
}
