/*
 * Holds the stylesheet for the booking forms, price box, availability calendar, bill, status
 * notices and unit cards as one constant string. Every rule sits under bk- class names, and the
 * .bk root sets --bk-* colors that take the host theme's --accent, --line, --muted, --bg, --ok,
 * --err and --err-text when defined and fixed fallbacks otherwise, while --bk-off is always a
 * fixed gray. Tinted backgrounds are color-mix blends of these colors with transparent, so they
 * follow the theme. Two breakpoints at 640px reflow the stay row and the paged calendar for narrow
 * screens.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// Buttons take the pill-shaped .bk-btn look only when they lack a .btn class, so a host button
/// style given through .btn is not overridden; the ghost variant follows the same rule. The unit
/// grid's minimum column of min(100%,230px) keeps a card from overflowing a container narrower than
/// 230px.
/// </summary>
public static class BookingCss
{
    /// <summary>
    /// Calendar cells default to a green tint meaning free; bk-taken, bk-past and bk-empty override
    /// it, and bk-sel is declared last among the cell states, so at equal specificity it wins over
    /// them. The nav overlay ignores pointer events while its buttons accept them, so clicks
    /// between the buttons reach the calendar. .bk-price:empty hides the price box until it has
    /// content, and unit cards push the from-price to their bottom with margin-top:auto, while a
    /// button right after it gets a small fixed margin. .bk-hp is moved off screen at 1px rather
    /// than hidden with display:none.
    /// </summary>
    public const string Css = """
        .bk{--bk-accent:var(--accent,#2563eb);--bk-line:var(--line,#e5e7eb);--bk-muted:var(--muted,#6b7280);--bk-bg:var(--bg,#fff);--bk-ok:var(--ok,#16a34a);--bk-err:var(--err,#dc2626);--bk-err-text:var(--err-text,#b91c1c);--bk-off:#9ca3af}
        .bk-narrow{max-width:760px}
        .bk h1{margin:.2em 0 .4em}.bk-kicker{color:var(--bk-muted);font-size:.9em;margin:0}
        .bk-card{border:1px solid var(--bk-line);border-radius:12px;padding:18px 20px;margin:16px 0;background:var(--bk-bg)}
        .bk-card h2{margin:0 0 10px;font-size:1.2em}
        .bk-facts{display:grid;grid-template-columns:max-content 1fr;gap:4px 16px;margin:0 0 14px}.bk-facts dt{color:var(--bk-muted)}.bk-facts dd{margin:0}
        .bk-bill{width:100%;border-collapse:collapse}.bk-bill td{padding:6px 0;border-top:1px solid var(--bk-line);vertical-align:top}.bk-bill td:last-child{text-align:right;white-space:nowrap;padding-left:12px}
        .bk-bill small{display:block;color:var(--bk-muted);font-size:.85em}.bk-bill tfoot td{font-weight:700;border-top:2px solid currentColor}
        .bk-status{padding:12px 16px;border-radius:10px;background:color-mix(in srgb,var(--bk-accent) 10%,transparent)}
        .bk-status-declined,.bk-status-expired,.bk-status-cancelled{background:color-mix(in srgb,var(--bk-off) 18%,transparent)}
        .bk-status-confirmed{background:color-mix(in srgb,var(--bk-ok) 14%,transparent)}
        .bk-alert{padding:12px 16px;border-radius:10px;background:color-mix(in srgb,var(--bk-err) 12%,transparent)}
        .bk-btn{cursor:pointer;text-align:center}button.bk-btn{font-family:inherit}
        .bk-btn:not(.btn){display:inline-block;border:0;border-radius:999px;padding:12px 22px;background:var(--bk-accent);color:#fff;font:inherit;font-weight:600;text-decoration:none}
        .bk-btn-ghost:not(.btn){background:transparent;color:var(--bk-accent);border:1px solid var(--bk-accent)}
        .bk-btn[disabled]{opacity:.5;cursor:not-allowed}
        .bk-muted{color:var(--bk-muted);font-size:.9em}.bk-pre{white-space:pre-line}
        .bk-accept{margin:18px 0}
        .bk-form{display:grid;gap:18px;max-width:880px;margin:0 auto}.bk-form .form-field{margin:0}
        .bk-row{display:grid;grid-template-columns:repeat(auto-fit,minmax(180px,1fr));gap:16px}
        .bk-row-stay{grid-template-columns:minmax(0,2fr) minmax(0,1fr) minmax(0,1fr)}
        @media(max-width:640px){.bk-row-stay{grid-template-columns:1fr 1fr}.bk-row-stay .bk-dates{grid-column:1/-1}.bk-form button.bk-btn{width:100%}}
        .bk-form .bk-check{display:flex;gap:10px;align-items:flex-start;font-size:.95em}.bk-form .bk-check input{width:auto;margin-top:4px;accent-color:var(--bk-accent)}

        .bk-hp{position:absolute!important;left:-9999px!important;width:1px;height:1px;overflow:hidden}
        .bk-price{border:1px solid var(--bk-line);border-radius:12px;padding:14px 16px}.bk-price:empty{display:none}
        .bk-price .bk-total{font-size:1.3em;font-weight:700}.bk-price .bk-no{color:var(--bk-err-text)}
        .bk-cal{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:20px}
        .bk-cal-wrap{position:relative;max-width:760px;margin:0 auto}.bk-cal.bk-cal-paged{grid-template-columns:1fr 1fr;gap:28px}.bk-month[hidden]{display:none}
        @media(max-width:640px){.bk-cal.bk-cal-paged{grid-template-columns:1fr}}
        .bk-cal-nav{position:absolute;inset:-4px 0 auto 0;display:flex;justify-content:space-between;pointer-events:none}
        .bk-cal-nav button{pointer-events:auto;width:34px;height:34px;border-radius:50%;border:1px solid var(--bk-line);background:var(--bk-bg);color:inherit;font-size:20px;line-height:1;cursor:pointer}
        .bk-cal-nav button:disabled{opacity:.3;cursor:default}
        .bk-month h3{margin:0 0 8px;font-size:1em;text-align:center}
        .bk-month table{width:100%;border-collapse:separate;border-spacing:3px;table-layout:fixed}
        .bk-month th{font-size:.75em;color:var(--bk-muted);font-weight:500}
        .bk-month td{text-align:center;padding:6px 0;border-radius:6px;font-size:.9em;background:color-mix(in srgb,var(--bk-ok) 12%,transparent)}
        .bk-month td.bk-taken{background:color-mix(in srgb,var(--bk-err) 16%,transparent);color:color-mix(in srgb,currentColor 55%,transparent);text-decoration:line-through}
        .bk-month td.bk-past{background:transparent;color:var(--bk-muted);opacity:.5}
        .bk-month td.bk-empty{background:transparent}
        .bk-month td.bk-free{cursor:pointer}.bk-month td.bk-sel{background:var(--bk-accent);color:#fff}
        .bk-legend{display:flex;gap:16px;flex-wrap:wrap;justify-content:center;font-size:.85em;color:var(--bk-muted);margin-top:14px}
        .bk-legend i{display:inline-block;width:12px;height:12px;border-radius:3px;margin-right:6px;vertical-align:-1px}
        .bk-legend i.bk-lg-free{background:color-mix(in srgb,var(--bk-ok) 25%,transparent)}.bk-legend i.bk-lg-taken{background:color-mix(in srgb,var(--bk-err) 30%,transparent)}
        .bk-units{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,230px),1fr));gap:22px}
        .bk-unit{border:1px solid var(--bk-line);border-radius:14px;overflow:hidden;display:flex;flex-direction:column;background:var(--bk-bg)}
        .bk-unit img{width:100%;aspect-ratio:4/3;object-fit:cover;display:block}
        .bk-unit-body{padding:16px 18px 18px;display:flex;flex-direction:column;gap:8px;flex:1}.bk-unit h3{margin:0;font-size:1.15em}.bk-unit-body p{margin:0}
        .bk-unit .bk-from{font-weight:700;margin-top:auto;padding-top:6px}.bk-unit .bk-btn{align-self:flex-start;flex:0 0 auto;margin-top:auto}.bk-unit .bk-from+.bk-btn{margin-top:4px}
        """;
}
