/*
 * Stand-in for the NorreRo CMS's admin renderer (the CMS is not available): draws a Ui tree as plain
 * HTML, one case per node kind. Null children are skipped; forms post back to the page they are on
 * (a form with its own Action is a GET filter to that address) and carry the antiforgery token;
 * a submit with a confirm text asks first. The stylesheet defines the CMS theme's colour variables
 * that the plug-in's own styles read.
 */
using System.Net;
using System.Text;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Runtime;

internal static class Html
{
    private const string Css = ":root{--line:#e5e7eb;--border-strong:#9ca3af;--surface:#fff;--surface-2:#f3f4f6;--hover:#e5e7eb;--bg:#fff;--accent:#2563eb;"
        + "--text-2:#4b5563;--text-muted:#6b7280;--muted:#6b7280;--ok:#16a34a;--ok-bg:#dcfce7;--ok-fg:#166534;--ok-line:#86efac;--warn-bg:#fef3c7;"
        + "--warn-fg:#92400e;--warn-line:#fcd34d;--info-bg:#dbeafe;--info-fg:#1e40af;--info-line:#93c5fd;--err:#dc2626;--err-bg:#fee2e2;--err-fg:#991b1b;"
        + "--err-line:#fca5a5;--err-text:#b91c1c}"
        + "body{font:15px/1.45 system-ui,sans-serif;margin:0;display:flex;color:#1f2937}nav{width:220px;padding:16px;background:#f3f4f6;display:flex;flex-direction:column;gap:4px}"
        + "nav small{margin-top:10px;color:#6b7280}main{flex:1;padding:20px 28px;max-width:1200px}.stack,.inline,.grid{display:flex;flex-direction:column;gap:12px}.inline{flex-direction:row;flex-wrap:wrap;align-items:center}"
        + ".grid{display:grid}.columns{display:grid;grid-template-columns:2fr 1fr;gap:16px}.card{border:1px solid #e5e7eb;border-radius:10px;padding:14px 18px}table{border-collapse:collapse;width:100%}"
        + "td,th{border-bottom:1px solid #e5e7eb;padding:6px 8px;text-align:left;vertical-align:top}.right{text-align:right}.badge{border-radius:9px;padding:1px 8px;background:#e5e7eb;font-size:.85em}"
        + ".tone-success,.tone-ok,.tone-mint{background:#dcfce7}.tone-warning,.tone-tangerine{background:#fef3c7}.tone-danger{background:#fee2e2}.tone-info,.tone-clay{background:#dbeafe}p.tone-muted,p.tone-subtle{color:#6b7280;background:none}"
        + ".btn{display:inline-block;padding:6px 14px;border-radius:8px;border:1px solid #2563eb;background:#2563eb;color:#fff;text-decoration:none;cursor:pointer}.btn-secondary,.btn-subtle,.btn-ghost{background:#fff;color:#2563eb}.btn-danger{background:#dc2626;border-color:#dc2626}"
        + "label{display:flex;flex-direction:column;gap:2px}.tabs{display:flex;gap:12px}.tab.active{font-weight:700}.stat{display:flex;flex-direction:column;border:1px solid #e5e7eb;border-radius:10px;padding:10px;text-decoration:none;color:inherit}"
        + ".flash{background:#dcfce7;padding:8px 12px;border-radius:8px}.flash.error{background:#fee2e2}.help{color:#6b7280;font-size:.85em}@media(max-width:700px){.nophone{display:none}body{display:block}nav{width:auto}}";

    public static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static string Layout(string title, string body, IEnumerable<KeyValuePair<string, string>>? meta = null)
        => "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
           + string.Concat((meta ?? []).Select(m => $"<meta name=\"{E(m.Key)}\" content=\"{E(m.Value)}\">"))
           + $"<title>{E(title)}</title><style>{Css}</style></head><body>{body}</body></html>";

    public static string Render(UiNode? node, string token)
    {
        var sb = new StringBuilder();
        Write(sb, node, token);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, UiNode? n, string token)
    {
        if (n is null) return;
        void Kids(IEnumerable<UiNode?> list) { foreach (var c in list) Write(sb, c, token); }
        string Tone() => n.Tone is { } t ? " tone-" + t.ToString().ToLowerInvariant() : "";
        string Kind() => "btn btn-" + n.Button.ToString().ToLowerInvariant();
        string Help() => n.Help.Length > 0 ? $"<span class=\"help\">{E(n.Help)}</span>" : "";
        switch (n.Kind)
        {
            case "stack" or "inline" or "grid" or "columns":
                sb.Append($"<div class=\"{n.Kind}\"{(n.Size > 0 ? $" style=\"grid-template-columns:repeat(auto-fill,minmax({n.Size}px,1fr))\"" : "")}>");
                Kids(n.Children);
                sb.Append("</div>");
                break;
            case "card":
                sb.Append("<section class=\"card\">").Append(n.Text.Length > 0 ? $"<h2>{E(n.Text)}</h2>" : "");
                Kids(n.Children);
                sb.Append("</section>");
                break;
            case "head":
                sb.Append("<header class=\"inline\">").Append(n.Note.Length > 0 ? $"<small>{E(n.Note)}</small>" : "").Append($"<h1>{E(n.Text)}</h1>");
                Kids(n.Children);
                sb.Append("</header>");
                break;
            case "heading": sb.Append($"<h{n.Size}>{E(n.Text)}</h{n.Size}>"); break;
            case "text": sb.Append($"<p class=\"{Tone()}{(n.Flag ? " right" : "")}\" style=\"white-space:pre-line;margin:0\">{E(n.Text)}</p>"); break;
            case "empty": sb.Append($"<p class=\"tone-muted\">{E(n.Text)}</p>"); break;
            case "badge": sb.Append($"<span class=\"badge{Tone()}\">{E(n.Text)}</span>"); break;
            case "link": sb.Append($"<a href=\"{E(n.Href)}\"{(n.Flag ? " target=\"_blank\" rel=\"noopener\"" : "")}>{E(n.Text)}</a>"); break;
            case "button": sb.Append($"<a class=\"{Kind()}\" href=\"{E(n.Href)}\">{E(n.Text)}</a>"); break;
            case "submit":
                sb.Append($"<button type=\"submit\" class=\"{Kind()}\"").Append(n.Name.Length > 0 ? $" name=\"{E(n.Name)}\" value=\"{E(n.Value)}\"" : "")
                  .Append(n.Note.Length > 0 ? $" onclick=\"return confirm(this.dataset.confirm)\" data-confirm=\"{E(n.Note)}\"" : "").Append($">{E(n.Text)}</button>");
                break;
            case "tabs": sb.Append("<nav class=\"tabs\">"); Kids(n.Children); sb.Append("</nav>"); break;
            case "tab": sb.Append($"<a class=\"tab{(n.Flag ? " active" : "")}\" href=\"{E(n.Href)}\">{E(n.Text)}</a>"); break;
            case "stat":
                sb.Append($"<a class=\"stat{Tone()}\" href=\"{E(n.Href)}\"><small>{E(n.Text)}</small><strong>{E(n.Value)}</strong><small>{E(n.Note)}</small></a>");
                break;
            case "form":
                sb.Append(n.Action.Length > 0 ? $"<form method=\"get\" action=\"{E(n.Action)}\">" : $"<form method=\"post\"><input type=\"hidden\" name=\"{PluginHost.TokenField}\" value=\"{token}\">");
                Kids(n.Children);
                sb.Append("</form>");
                break;
            case "input":
                sb.Append($"<label>{E(n.Text)}<input name=\"{E(n.Name)}\" type=\"{(n.Note == "phone" ? "tel" : n.Note)}\" value=\"{E(n.Value)}\">{Help()}</label>");
                break;
            case "textarea": sb.Append($"<label>{E(n.Text)}<textarea name=\"{E(n.Name)}\" rows=\"{n.Size}\">{E(n.Value)}</textarea>{Help()}</label>"); break;
            case "select":
                sb.Append($"<label>{E(n.Text)}<select name=\"{E(n.Name)}\">");
                foreach (var o in n.Options) sb.Append($"<option value=\"{E(o.Value)}\"{(o.Value == n.Value ? " selected" : "")}>{E(o.Label)}</option>");
                sb.Append($"</select>{Help()}</label>");
                break;
            case "checkbox": sb.Append($"<label style=\"flex-direction:row;gap:6px\"><input type=\"checkbox\" name=\"{E(n.Name)}\" value=\"true\"{(n.Flag ? " checked" : "")}>{E(n.Text)}</label>"); break;
            case "hidden": sb.Append($"<input type=\"hidden\" name=\"{E(n.Name)}\" value=\"{E(n.Value)}\">"); break;
            case "copy": sb.Append($"<label>{E(n.Text)}<input readonly value=\"{E(n.Value)}\" onclick=\"this.select()\"></label>"); break;
            case "table":
                var phone = n.Columns.Select(c => c.Phone ? "" : " nophone").ToList();
                sb.Append("<div class=\"stack\">").Append(n.Value.Length > 0 ? $"<input type=\"search\" placeholder=\"{E(n.Value)}\" oninput=\"for(const r of this.nextElementSibling.tBodies[0].rows)r.hidden=!r.textContent.toLowerCase().includes(this.value.toLowerCase())\">" : "")
                  .Append("<table><thead><tr>");
                for (var i = 0; i < n.Columns.Count; i++) sb.Append($"<th class=\"{(n.Columns[i].Right ? "right" : "")}{phone[i]}\">{E(n.Columns[i].Label)}</th>");
                sb.Append("</tr></thead><tbody>");
                foreach (var row in n.Children.OfType<UiRow>())
                {
                    sb.Append("<tr>");
                    for (var i = 0; i < row.Cells.Count; i++)
                    {
                        sb.Append($"<td class=\"{(i < n.Columns.Count && n.Columns[i].Right ? "right" : "")}{(i < phone.Count ? phone[i] : "")}\">");
                        Write(sb, row.Cells[i], token);
                        sb.Append("</td>");
                    }
                    sb.Append("</tr>");
                }
                if (n.Children.Count == 0) sb.Append($"<tr><td colspan=\"{Math.Max(1, n.Columns.Count)}\" class=\"tone-muted\">{E(n.Text)}</td></tr>");
                sb.Append("</tbody></table>");
                Kids(n.Below);
                sb.Append("</div>");
                break;
            default: throw new InvalidOperationException("unknown Ui node " + n.Kind);
        }
    }
}
