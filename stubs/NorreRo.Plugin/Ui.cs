/*
 * Stand-in for the NorreRo CMS's admin Ui description (the CMS is not available): every node is one
 * record with a kind and the fields that kind uses, built by the Ui factories in each shape the
 * booking plug-in calls them. Html.cs draws the tree as plain HTML.
 */
namespace NorreRo.Plugin.Abstractions;

public enum UiTone { Neutral, Info, Success, Warning, Danger, Muted, Subtle, Ok, Mint, Clay, Tangerine }

public enum UiButtonKind { Primary, Secondary, Subtle, Ghost, Danger, Destructive = Danger }

public enum UiInputType { Text, Number, Date, Color, Phone }

public record UiNode(string Kind)
{
    public string Text { get; init; } = "";
    public string Href { get; init; } = "";
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public string Note { get; init; } = "";
    public string Help { get; init; } = "";
    public string Action { get; init; } = "";
    public UiTone? Tone { get; init; }
    public UiButtonKind Button { get; init; }
    public bool Flag { get; init; }
    public int Size { get; init; }
    public IReadOnlyList<UiNode?> Children { get; init; } = [];
    public IReadOnlyList<UiNode> Below { get; init; } = [];
    public IReadOnlyList<UiColumn> Columns { get; init; } = [];
    public IReadOnlyList<UiOption> Options { get; init; } = [];
}

/// <summary>A table row; Key names it for search.</summary>
public sealed record UiRow(IReadOnlyList<UiNode> Cells, string Key = "") : UiNode("row");

public sealed record UiColumn(string Label, bool Right, bool Actions)
{
    public bool Phone { get; init; } = true;
}

public sealed record UiOption(string Value, string Label);

public static class Ui
{
    private static UiNode N(string kind, string text = "", params UiNode?[] children) => new(kind) { Text = text, Children = children };
    private static UiNode Cell(object? c) => c as UiNode ?? Text(c?.ToString() ?? "");

    public static UiColumn Column(string label, bool numeric = false, bool actions = false, bool right = false, bool align = false)
        => new(label, numeric || right || align, actions);

    public static UiNode Table(IEnumerable<UiColumn> columns, IEnumerable<UiRow> rows, string? search = null, int pageSize = 0, string? empty = null, string? emptyMessage = null)
        => new("table") { Columns = columns.ToList(), Children = rows.ToList(), Value = search ?? "", Text = empty ?? emptyMessage ?? "", Size = pageSize };

    public static UiNode Table(IEnumerable<string> headers, IEnumerable<UiNode[]> rows)
        => Table(headers.Select(h => Column(h)), rows.Select(r => new UiRow(r)));

    public static UiRow Row(params object?[] cells) => new(cells.Select(Cell).ToList());
    public static UiRow Row(IReadOnlyList<UiNode> cells) => new(cells);
    public static UiRow RowFor(string key, params object?[] cells) => new(cells.Select(Cell).ToList(), key);
    public static UiRow TableRow(params UiNode[] cells) => new(cells);

    public static UiNode Stack(params UiNode?[] children) => N("stack", "", children);
    public static UiNode Inline(params UiNode?[] children) => N("inline", "", children);
    public static UiNode Grid(int minColumnWidth, params UiNode?[] children) => N("grid", "", children) with { Size = minColumnWidth };
    public static UiNode Columns(IReadOnlyList<UiNode> main, IReadOnlyList<UiNode?> side) => N("columns", "", Stack([.. main]), Stack([.. side]));
    public static UiNode Card(params UiNode?[] children) => N("card", "", children);
    public static UiNode Card(string title, params UiNode?[] children) => N("card", title, children);
    public static UiNode Card(UiNode body, string text) => N("card", "", body, Muted(text));
    public static UiNode Section(string title, params UiNode[] children) => N("card", title, children);
    public static UiNode Page(string title, params UiNode[] sections) => Stack([PageHead(title: title), .. sections]);
    public static UiNode PageHead(string? kicker = null, string? title = null, params UiNode[] actions) => N("head", title ?? "", actions) with { Note = kicker ?? "" };
    public static UiNode Heading(string text, int level) => N("heading", text) with { Size = level };
    public static UiNode Text(string text, UiTone? tone = null, bool right = false) => N("text", text) with { Tone = tone, Flag = right };
    public static UiNode Muted(string text) => Text(text, UiTone.Muted);
    public static UiNode Intro(IEnumerable<string> paragraphs, string separator) => N("text", string.Join(separator, paragraphs));
    public static UiNode Empty(string message) => N("empty", message);
    public static UiNode Empty(string message, object? a, object? b, object? c) => Empty(message);
    public static UiNode Badge(string text, UiTone tone) => N("badge", text) with { Tone = tone };
    public static UiNode Link(string text, string href, bool external = false, string? icon = null) => N("link", text) with { Href = href, Flag = external };
    public static UiNode Link(string text, string href, UiButtonKind kind) => Button(text, href, kind);
    public static UiNode Button(string label, string href, UiButtonKind kind = UiButtonKind.Primary, string? icon = null, bool back = false)
        => N("button", label) with { Href = href, Button = kind };
    public static UiNode Submit(string label, UiButtonKind kind = UiButtonKind.Primary, string? name = null, string? value = null, string? confirm = null, string? icon = null)
        => N("submit", label) with { Button = kind, Name = name ?? "", Value = value ?? "", Note = confirm ?? "" };
    public static UiNode Action(string label, IReadOnlyDictionary<string, string> hiddenFields, UiButtonKind kind, string? icon = null)
        => Form([.. hiddenFields.Select(f => Hidden(f.Key, f.Value)), Submit(label, kind)]);
    public static UiNode Tabs(params UiNode[] tabs) => N("tabs", "", tabs);
    public static UiNode Tab(string label, string href, bool active) => N("tab", label) with { Href = href, Flag = active };
    public static UiNode Stats(params UiNode[] stats) => N("grid", "", stats) with { Size = 160 };
    public static UiNode Stat(string label, string value, string? note = null, UiTone tone = UiTone.Neutral, string? href = null)
        => N("stat", label) with { Value = value, Note = note ?? "", Tone = tone, Href = href ?? "" };
    public static UiNode Form(params UiNode?[] children) => N("form", "", children);
    public static UiNode FormActions(params UiNode?[] buttons) => N("inline", "", buttons);
    public static UiNode Input(string name, string label, string value = "", UiInputType type = UiInputType.Text)
        => N("input", label) with { Name = name, Value = value, Note = type.ToString().ToLowerInvariant() };
    public static UiNode TextArea(string name, string label, string value = "", int rows = 3) => N("textarea", label) with { Name = name, Value = value, Size = rows };
    public static UiNode Select(string name, string label, string selectedValue, params UiOption[] options)
        => N("select", label) with { Name = name, Value = selectedValue, Options = options };
    public static UiOption Option(string value, string label) => new(value, label);
    public static UiNode Checkbox(string name, string label, bool isChecked) => N("checkbox", label) with { Name = name, Flag = isChecked };
    public static UiNode Hidden(string name, string value) => N("hidden") with { Name = name, Value = value };
    public static UiNode Image(string name, string label, string value) => Input(name, label, value);
    public static UiNode CopyField(string value, string? label, UiTone tone) => N("copy", label ?? "") with { Value = value };
    public static UiNode Copyable(string value, string label, string secret) => CopyField(value, label, UiTone.Subtle);
}
